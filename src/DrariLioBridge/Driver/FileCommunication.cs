/*
 * Moves bytes between this process and a device interface that is opened in overlapped mode and
 * then held as a duplicated, non-inheritable file handle. DataPcscServer handles traffic in both
 * directions for one slot. Its constructor opens the handle, and Start attaches an asynchronous
 * reader and writer to it. Each block the reader receives is passed to
 * IAsyncCallbacks.OnAsyncDriverMessage with the slot number, and Write queues outgoing bytes.
 * ControlPcscServer opens the same kind of handle but only writes, and it builds its writer in the
 * constructor. Both classes release what they already hold before throwing on a failed open, and
 * both can be disposed more than once without harm.
 */
using RJCP.Utilities;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Linq;

namespace DrariLioBridge.Driver
{
    /// <summary>
    /// Abstract holder with a protected constructor; it groups the callback interface and the two
    /// server classes, which use nothing from an instance of it.
    /// </summary>
    public abstract class FileCommunication
    {
        protected FileCommunication() { }

        #region IAsyncCallbacks callback definition

        /// <summary>
        /// Definition of interface to implement from Device side.
        /// </summary>
        public interface IAsyncCallbacks
        {
            /// <summary>
            /// When device sent a disconnect order.
            /// </summary>
            /// <param name="pipe"></param> is FileIo sent.
            void OnAsyncDriverDisconnect(DataPcscServer pipe);

            /// <summary>
            /// When device sent a disconnect order.
            /// </summary>
            /// <param name="pipe"></param> is FileIo sent.
            void OnAsyncDriverDisconnect(ControlPcscServer pipe);

            /// <summary>
            /// When receiving message from CCID driver.
            /// </summary>
            /// <param name="slot"></param> about targeted connection in IO File endpoint.
            /// <param name="data"></param> byte* length = bytes.
            /// <param name="bytes"></param> buffer size.
            void OnAsyncDriverMessage(Byte slot, Byte[] data, Int32 bytes);

            
        }
        #endregion

        /// <summary>
        /// One slot's data channel. Call order is constructor, then Start, then Write as needed,
        /// then Close or Stop, then Dispose. The received data goes to the callback given at
        /// construction.
        /// </summary>
        public class DataPcscServer : IDisposable
        {
            /// <summary>
            /// Both handles start as zero handles so Dispose has non-null objects to check if the
            /// constructor throws before the real handles are assigned.
            /// </summary>
            SafeFileHandle _hPipe = new SafeFileHandle(IntPtr.Zero, true);
            SafeFileHandle _hReadIO = new SafeFileHandle(IntPtr.Zero, true);

            /// <summary>
            /// Stays null until Start runs, so Write before Start has no writer to queue into.
            /// </summary>
            Common.AsyncReader m_StdReadIO;

            Common.AsyncWriter m_StdWriteIO;
            
            readonly string m_serverName;

            readonly IAsyncCallbacks m_callback;

            private System.Threading.AutoResetEvent writeEventTodo = new System.Threading.AutoResetEvent(false);
            private System.Threading.AutoResetEvent readerlink_started = new System.Threading.AutoResetEvent(false);

            /// <summary>
            /// Passed with every received block to OnAsyncDriverMessage, and also used as the
            /// reader's and writer's tag.
            /// </summary>
            private Byte Slot;

            private const UInt32 EXT_APDU_SIZE = (15 * 4096) + 256;
            private const UInt32 CCID_CMDE_SIZE = 10 + 1;

            private bool disposed;

            /// <summary>
            /// Opens the interface named by DeviceFriendlyName, then keeps only a same-access
            /// duplicate of that handle in _hReadIO. Failures surface as exceptions carrying the
            /// Win32 error.
            /// </summary>
            public DataPcscServer(string serverName, string pipename, IAsyncCallbacks callback, string DeviceFriendlyName, byte slot_id)
            {
                m_callback = callback;
                Slot = slot_id;

                m_serverName = DeviceFriendlyName;

                NativeMethods.SECURITY_ATTRIBUTES lpPipeAttributes = new NativeMethods.SECURITY_ATTRIBUTES();
                lpPipeAttributes.nLength = Marshal.SizeOf(
                                typeof(NativeMethods.SECURITY_ATTRIBUTES));
                lpPipeAttributes.bInheritHandle = true;
                // A null descriptor gives the handle the default security of the process token.
                // bInheritHandle marks only the first handle as inheritable.
                lpPipeAttributes.lpSecurityDescriptor = IntPtr.Zero;

                if (!Win32.CreateInterfaceEx(m_serverName, out _hPipe, ref lpPipeAttributes, NativeMethods.FileAttributes.FILE_FLAG_OVERLAPPED))
                    DisposeWithException();

                // The duplicate is created with bInheritHandle false, so the handle this object
                // keeps is not passed to child processes even though the first one was.
                bool retCode = UnsafeNativeMethods.DuplicateHandle(SafeNativeMethods.GetCurrentProcess(), _hPipe,
                    SafeNativeMethods.GetCurrentProcess(), out _hReadIO, 0, false,
                    NativeMethods.DuplicateOptions.DUPLICATE_SAME_ACCESS);

                // The original is closed before retCode is checked, so it is released whether or
                // not duplication worked. From here on, only _hReadIO refers to the device.
                _hPipe.Close();
                if (!retCode)
                    DisposeWithException();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            protected virtual void Dispose(bool disposing)
            {
                // The flag makes repeated Dispose calls, including the finalizer after an explicit
                // Dispose, return at once.
                if (disposed) return;
                TraceDataServer("Dispose");

                if (writeEventTodo != null)
                {
                    writeEventTodo.Dispose();
                    writeEventTodo = null;
                }

                if (readerlink_started != null)
                {
                    readerlink_started.Dispose();
                    readerlink_started = null;
                }

                // Normally only _hReadIO is still open here, because the constructor closed
                // _hPipe. The IsClosed checks skip handles that are already released.
                if (_hReadIO != null && !_hReadIO.IsClosed)
                    _hReadIO.Close();

                if (_hPipe != null && !_hPipe.IsClosed)
                    _hPipe.Close();

                if (m_StdWriteIO != null)
                    m_StdWriteIO.Dispose();
                
                if (m_StdReadIO != null)
                    m_StdReadIO.Dispose();

                disposed = true;
            }

            /// <summary>
            /// The finalizer runs the same cleanup path, because Dispose(bool) does not branch on
            /// disposing.
            /// </summary>
            ~DataPcscServer() 
            { 
                Dispose(false); 
            }

            private static void TraceDataServer(string message)
            {
            }

            /// <summary>
            /// Close stops the reader and writer but leaves _hReadIO open until Dispose.
            /// </summary>
            public void Close()
            {
                TraceDataServer(String.Format("Close {0}", m_serverName));

                Stop();
            }

            /// <summary>
            /// The Win32 error is read before Dispose because Dispose makes native calls that can
            /// replace it. Passing -1 as errorInfo makes ThrowExceptionForHR ignore any current
            /// IErrorInfo, so the exception reflects only the captured code.
            /// </summary>
            void DisposeWithException()
            {
                int errorCode = Marshal.GetLastWin32Error();
                Dispose();
                Marshal.ThrowExceptionForHR(Win32.HResultFromWin32(errorCode), (IntPtr)(-1));
                return;
            }

            /// <summary>
            /// A zero count returns true without touching the writer. Any other count is handed to
            /// the writer to send asynchronously, and the method always reports true.
            /// </summary>
            public bool Write(Byte[] buffer, int offset, int count)
            {
                if (count == 0)
                    return true;
                m_StdWriteIO.OnDataToWrite(buffer, offset, count);
                return true;
            }

            private enum State
            {
                Stop,
                Run
            }



            /// <summary>
            /// Reader and writer share the one duplicated handle. Call this once after construction
            /// and before Write.
            /// </summary>
            public void Start()
            {
                TraceDataServer(String.Format("ReaderLink start {0} ", m_serverName));
                // The tag is the slot as two uppercase hex digits padded with spaces; for example,
                // slot 10 gives " 0A ".
                m_StdReadIO = new Common.AsyncReader(_hReadIO, String.Format(" {0:X2} ", Slot));
                m_StdReadIO.DataReceived += new EventHandler(onDataReceived);
                m_StdWriteIO = new Common.AsyncWriter(_hReadIO, String.Format(" {0:X2} ", Slot),false);
            }

            /// <summary>
            /// Disposes the reader and writer without closing the handle.
            /// </summary>
            public void Stop()
            {
                TraceDataServer(String.Format("ReaderLink stop {0} ", m_serverName));
                if (m_StdWriteIO != null)
                    m_StdWriteIO.Dispose();
                if (m_StdReadIO != null)
                    m_StdReadIO.Dispose();
            }

            /// <summary>
            /// The reader raises DataReceived with the received byte array as sender, not with
            /// itself. The whole array is forwarded, so the length passed is Read.Length.
            /// </summary>
            private void onDataReceived(Object sender, EventArgs e)
            {
                // Forward received CCID message
                Byte[] Read = ((Byte[])sender);
                m_callback.OnAsyncDriverMessage(
                            Slot,
                            Read,
                            Read.Length);
                return;
            }
        }

        /// <summary>
        /// Write-only channel to the device. Its writer exists from construction on, so Write can
        /// be used as soon as the constructor returns.
        /// </summary>
        public class ControlPcscServer : IDisposable
        {

            SafeFileHandle _hPipe = new SafeFileHandle(IntPtr.Zero, true);
            SafeFileHandle _hDeviceIO = new SafeFileHandle(IntPtr.Zero, true);

            string m_deviceName;

            Common.AsyncWriter m_StdDeviceIO;

            private bool disposed;

            /// <summary>
            /// Opens the interface by DeviceFriendlyName with the same open, duplicate and close
            /// sequence as DataPcscServer. It then attaches a writer tagged "StdIo" to the kept
            /// handle.
            /// </summary>
            public ControlPcscServer(string serverName,string pipename, string DeviceFriendlyName)
            {
                string pipePrefix = "VeldaNix-CCID-TCP-";
                string name = pipename;

                TraceControlServer(String.Format("ControlPcscServer start {0} ", DeviceFriendlyName));

                name.Substring(pipePrefix.Length, 1);

                m_deviceName = DeviceFriendlyName;

                NativeMethods.SECURITY_ATTRIBUTES lpPipeAttributes = new NativeMethods.SECURITY_ATTRIBUTES();
                lpPipeAttributes.nLength = Marshal.SizeOf(
                                typeof(NativeMethods.SECURITY_ATTRIBUTES));
                lpPipeAttributes.bInheritHandle = true;
                lpPipeAttributes.lpSecurityDescriptor = IntPtr.Zero;

                if (!Win32.CreateInterfaceEx(m_deviceName, out _hPipe, ref lpPipeAttributes, NativeMethods.FileAttributes.FILE_FLAG_OVERLAPPED))
                    DisposeWithException();

                bool retCode = UnsafeNativeMethods.DuplicateHandle(SafeNativeMethods.GetCurrentProcess(), _hPipe, SafeNativeMethods.GetCurrentProcess(), out _hDeviceIO,
                0, false, NativeMethods.DuplicateOptions.DUPLICATE_SAME_ACCESS);

                // The original handle is closed whatever DuplicateHandle returned. _hDeviceIO is
                // the only handle kept.
                _hPipe.Close();
                if (!retCode)
                    DisposeWithException();

                m_StdDeviceIO = new Common.AsyncWriter(_hDeviceIO, "StdIo",true);
            }

            void DisposeWithException()
            {
                int errorCode = Marshal.GetLastWin32Error();
                Dispose();
                Marshal.ThrowExceptionForHR(Win32.HResultFromWin32(errorCode), (IntPtr)(-1));
                return;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            [SecurityPermission(SecurityAction.Demand, UnmanagedCode=true)]
            protected virtual void Dispose(bool disposing)
            {
                // The flag makes Dispose idempotent. Handles are closed first and the writer is
                // disposed after them.
                if (disposed) return;
                TraceControlServer("NetPcscServer Dispose ");

                if (_hPipe != null && !_hPipe.IsClosed)
                    _hPipe.Close();

                if (_hDeviceIO != null && !_hDeviceIO.IsClosed)
                    _hDeviceIO.Close();

                if (m_StdDeviceIO != null)
                    m_StdDeviceIO.Dispose();

                disposed = true;
            }

            ~ControlPcscServer() 
            { 
                Dispose(false); 
            }

            private static void TraceControlServer(string message)
            {
            }

            /// <summary>
            /// Unlike DataPcscServer.Write, this passes a zero count through to the writer instead
            /// of returning early.
            /// </summary>
            public bool Write(Byte[] buffer, int offset, int count)
            {
                
                m_StdDeviceIO.OnDataToWrite(buffer, offset, count);
                return true;
            }

            /// <summary>
            /// Close only disposes the writer. _hDeviceIO stays open until Dispose.
            /// </summary>
            public void Close()
            {
                TraceControlServer(String.Format("Close {0}", m_deviceName));
                if (m_StdDeviceIO != null)
                    m_StdDeviceIO.Dispose();
            }
        }
    }
}
