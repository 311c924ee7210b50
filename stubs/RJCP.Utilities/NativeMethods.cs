// Stand-in for RJCP.Utilities' Win32 layer (UnsafeNativeMethods, NativeMethods, SafeNativeMethods,
// Win32) as DrariLioBridge's driver I/O (Driver/FileCommunication.cs, Common/AsyncReader.cs, AsyncWriter.cs)
// calls it. Instead of the virtual reader driver it talks to the driver stand-in folder
// DRARILIO_DRIVER_DIR/<interface name>/: each WriteFile / DeviceIoControl appends its bytes as a hex
// line to out.txt (DeviceIoControl lines prefixed "ioctl ") and completes synchronously; ReadFile
// stays pending (ERROR_IO_PENDING) and never completes. Handles are fake values mapped to the
// interface name in a static table.
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RJCP.Utilities
{
    public static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [Flags]
        public enum FileAttributes : uint
        {
            FILE_ATTRIBUTE_NORMAL = 0x00000080,
            FILE_FLAG_OVERLAPPED = 0x40000000
        }

        [Flags]
        public enum DuplicateOptions : uint
        {
            DUPLICATE_CLOSE_SOURCE = 0x1,
            DUPLICATE_SAME_ACCESS = 0x2
        }
    }

    public static class SafeNativeMethods
    {
        /// <summary>
        /// The pseudo handle of the current process, as Windows returns it.
        /// </summary>
        public static IntPtr GetCurrentProcess()
        {
            return new IntPtr(-1);
        }
    }

    public static class UnsafeNativeMethods
    {
        public const int ERROR_INVALID_HANDLE = 6;
        public const int ERROR_BROKEN_PIPE = 109;
        public const int ERROR_OPERATION_ABORTED = 995;
        public const int ERROR_IO_PENDING = 997;

        /// <summary>
        /// SCARD_CTL_CODE: CTL_CODE(FILE_DEVICE_SMARTCARD, code, METHOD_BUFFERED, FILE_ANY_ACCESS).
        /// </summary>
        public static uint Code(int code)
        {
            return (0x31u << 16) | ((uint)code << 2);
        }

        /// <summary>
        /// Posts a read on the driver interface: it stays pending, so the call fails with
        /// ERROR_IO_PENDING (ERROR_INVALID_HANDLE for a closed or unknown handle).
        /// </summary>
        public static unsafe bool ReadFile(SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToRead, IntPtr lpNumberOfBytesRead, NativeOverlapped* lpOverlapped)
        {
            Win32.SetLastError(Win32.InterfaceName(hFile) == null ? ERROR_INVALID_HANDLE : ERROR_IO_PENDING);
            return false;
        }

        public static unsafe bool WriteFile(SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToWrite, IntPtr lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped)
        {
            return Win32.Append(hFile, "", lpBuffer, nNumberOfBytesToWrite, lpOverlapped);
        }

        public static unsafe bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte* lpInBuffer, uint nInBufferSize, byte* lpOutBuffer, uint nOutBufferSize, IntPtr lpBytesReturned, NativeOverlapped* lpOverlapped)
        {
            return Win32.Append(hDevice, "ioctl ", lpInBuffer, nInBufferSize, lpOverlapped);
        }

        /// <summary>
        /// Nothing ever stays pending but reads, which never complete: there is nothing to abort.
        /// </summary>
        public static bool CancelIoEx(SafeFileHandle hFile, IntPtr lpOverlapped)
        {
            return Win32.InterfaceName(hFile) != null;
        }

        public static bool DuplicateHandle(IntPtr hSourceProcessHandle, SafeFileHandle hSourceHandle, IntPtr hTargetProcessHandle, out SafeFileHandle lpTargetHandle, uint dwDesiredAccess, bool bInheritHandle, NativeMethods.DuplicateOptions dwOptions)
        {
            string name = Win32.InterfaceName(hSourceHandle);
            if (name == null)
            {
                lpTargetHandle = new SafeFileHandle(IntPtr.Zero, false);
                Win32.SetLastError(ERROR_INVALID_HANDLE);
                return false;
            }
            lpTargetHandle = Win32.NewHandle(name);
            return true;
        }
    }

    public static class Win32
    {
        private static readonly Dictionary<long, string> s_Handles = new Dictionary<long, string>();
        private static long s_NextHandle = 0x7F000000;

        /// <summary>
        /// The driver stand-in folder: DRARILIO_DRIVER_DIR, else drarilio-driver in the temp folder.
        /// </summary>
        public static string DriverDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("DRARILIO_DRIVER_DIR");
                return String.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "drarilio-driver") : dir;
            }
        }

        /// <summary>
        /// Opens the driver interface of that name (its folder is created if needed).
        /// </summary>
        public static bool CreateInterfaceEx(string name, out SafeFileHandle handle, ref NativeMethods.SECURITY_ATTRIBUTES attributes, NativeMethods.FileAttributes flags)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(DriverDir, name));
                handle = NewHandle(name);
                return true;
            }
            catch (Exception)
            {
                handle = new SafeFileHandle(IntPtr.Zero, false);
                SetLastError(2);
                return false;
            }
        }

        /// <summary>
        /// HRESULT_FROM_WIN32.
        /// </summary>
        public static int HResultFromWin32(int error)
        {
            return error <= 0 ? error : unchecked((int)(((uint)error & 0xFFFF) | 0x80070000));
        }

        internal static SafeFileHandle NewHandle(string name)
        {
            lock (s_Handles)
            {
                long value = s_NextHandle++;
                s_Handles[value] = name;
                // Not owned: the value is no real handle and must never reach CloseHandle.
                return new SafeFileHandle(new IntPtr(value), false);
            }
        }

        internal static string InterfaceName(SafeFileHandle handle)
        {
            string name;
            lock (s_Handles)
            {
                if (handle == null || handle.IsClosed || !s_Handles.TryGetValue(handle.DangerousGetHandle().ToInt64(), out name))
                    return null;
            }
            return name;
        }

        /// <summary>
        /// Appends the bytes as one hex line to out.txt and completes at once: the overlapped is
        /// freed here, since its completion callback is never run (Mono's Overlapped.Unpack loses
        /// the AsyncResult it would need).
        /// </summary>
        internal static unsafe bool Append(SafeFileHandle handle, string prefix, byte* data, uint count, NativeOverlapped* overlapped)
        {
            string name = InterfaceName(handle);
            if (name == null)
            {
                SetLastError(UnsafeNativeMethods.ERROR_INVALID_HANDLE);
                return false;
            }
            StringBuilder line = new StringBuilder(prefix);
            for (uint i = 0; i < count; i++)
                line.Append(i == 0 ? "" : " ").Append(data[i].ToString("X2"));
            lock (s_Handles)
            {
                File.AppendAllText(Path.Combine(DriverDir, name, "out.txt"), line.Append('\n').ToString());
            }
            if (overlapped != null)
                Overlapped.Free(overlapped);
            return true;
        }

        /// <summary>
        /// Sets what Marshal.GetLastWin32Error returns next, as a failing Win32 call would.
        /// </summary>
        internal static void SetLastError(int error)
        {
            MethodInfo setter = typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.NonPublic | BindingFlags.Static);
            if (setter != null)
                setter.Invoke(null, new object[] { error });
        }
    }
}
