// Replacement for the maker's VeldaNix.LibCs.NativeMethods (daldaVan.Driver's interface to the virtual reader driver)
// and stand-in for that driver: the interface named N is the folder <DRARILIO_DRIVER_DIR>/N/ holding
// hex lines, "slotS.out" (bridge to driver), "slotS.in" (driver to bridge) and "control.out" (control writes).
// A slot's commands go to the newest handle reading it: an older one, still open in a link being closed, gets none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Handle of an opened driver interface: its folder; invalid when the interface could not be opened.
    /// </summary>
    public class MySafeFileHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private static int lastId;

        public string Folder { get; private set; }

        public MySafeFileHandle(string folder) : base(true)
        {
            Folder = folder;
            if (folder != null)
                SetHandle(new IntPtr(Interlocked.Increment(ref lastId)));
        }

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }

    /// <summary>
    /// The buffers are kept per thread and per slot, as each caller sets and sends (or reads and gets)
    /// on one thread.
    /// </summary>
    public static class NativeMethods
    {
        [ThreadStatic] private static Dictionary<byte, byte[]> writeBuffers;
        [ThreadStatic] private static Dictionary<byte, byte[]> readResults;
        [ThreadStatic] private static byte[] deviceIoBuffer;

        private static readonly object fileLocker = new object();
        private static readonly Dictionary<string, MySafeFileHandle> readers = new Dictionary<string, MySafeFileHandle>();

        private static string DriverDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("DRARILIO_DRIVER_DIR");
                return String.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "drarilio-driver") : dir;
            }
        }

        /// <summary>
        /// Opens the interface named fileName (its folder is created when missing); the other
        /// arguments of the Win32 call are not used.
        /// </summary>
        public static MySafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode,
            IntPtr securityAttributes, FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            try
            {
                string folder = Path.Combine(DriverDir, fileName);
                Directory.CreateDirectory(folder);
                return new MySafeFileHandle(folder);
            }
            catch (Exception)
            {
                return new MySafeFileHandle(null);
            }
        }

        public static void SetInterfaceBuffer(byte slot, byte[] data, uint offset, uint count)
        {
            if (writeBuffers == null)
                writeBuffers = new Dictionary<byte, byte[]>();
            writeBuffers[slot] = data.Skip((int)offset).Take((int)count).ToArray();
        }

        /// <summary>
        /// Appends the buffer set for the slot to slotN.out; 0 on success, 1 otherwise.
        /// </summary>
        public static int WriteInterface(MySafeFileHandle handle, byte slot)
        {
            byte[] data;
            if (writeBuffers == null || !writeBuffers.TryGetValue(slot, out data))
                return 1;
            return AppendLine(handle, String.Format("slot{0}.out", slot), data) ? 0 : 1;
        }

        /// <summary>
        /// Waits (polling every 50 ms) for a line in slotN.in, takes it out of the file and keeps its
        /// bytes for GetInterfaceResult; false once the handle is closed. Only the newest handle reading
        /// the slot takes lines.
        /// </summary>
        public static bool ReadInterface(MySafeFileHandle handle, byte slot)
        {
            string path = Path.Combine(handle.Folder ?? "", String.Format("slot{0}.in", slot));
            MySafeFileHandle newest;
            lock (readers)
                if (!readers.TryGetValue(path, out newest) || (long)newest.DangerousGetHandle() < (long)handle.DangerousGetHandle())
                    readers[path] = handle;
            while (!handle.IsInvalid && !handle.IsClosed)
            {
                byte[] line;
                lock (readers)
                    line = readers[path] == handle ? TakeLine(path) : null;
                if (line != null)
                {
                    if (readResults == null)
                        readResults = new Dictionary<byte, byte[]>();
                    readResults[slot] = line;
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public static byte[] GetInterfaceResult(byte slot)
        {
            byte[] data;
            if (readResults == null || !readResults.TryGetValue(slot, out data))
                return new byte[0];
            return data;
        }

        public static uint GetInterfaceResultSize(byte slot)
        {
            return (uint)GetInterfaceResult(slot).Length;
        }

        public static void SetInterfaceDeviceIoBuffer(byte[] data, uint offset, uint count)
        {
            deviceIoBuffer = data.Skip((int)offset).Take((int)count).ToArray();
        }

        /// <summary>
        /// Appends the buffer set by SetInterfaceDeviceIoBuffer to control.out.
        /// </summary>
        public static bool DeviceIoInterface(MySafeFileHandle handle)
        {
            return deviceIoBuffer != null && AppendLine(handle, "control.out", deviceIoBuffer);
        }

        private static bool AppendLine(MySafeFileHandle handle, string file, byte[] data)
        {
            if (handle == null || handle.IsInvalid || handle.IsClosed)
                return false;
            try
            {
                lock (fileLocker)
                    File.AppendAllText(Path.Combine(handle.Folder, file), String.Join(" ", data.Select(b => b.ToString("X2"))) + "\n");
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the first non-empty line of the file and returns its bytes; null when there is none.
        /// </summary>
        private static byte[] TakeLine(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                lock (fileLocker)
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        string text = new StreamReader(fs).ReadToEnd();
                        List<string> lines = text.Split('\n').Select(l => l.Trim()).ToList();
                        int first = lines.FindIndex(l => l.Length > 0);
                        if (first < 0)
                            return null;
                        string rest = String.Join("\n", lines.Skip(first + 1).Where(l => l.Length > 0));
                        byte[] restBytes = System.Text.Encoding.ASCII.GetBytes(rest.Length > 0 ? rest + "\n" : "");
                        fs.SetLength(0);
                        fs.Position = 0;
                        fs.Write(restBytes, 0, restBytes.Length);
                        string hex = lines[first].Replace(" ", "");
                        byte[] data = new byte[hex.Length / 2];
                        for (int i = 0; i < data.Length; i++)
                            data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                        return data;
                    }
                }
            }
            catch (Exception)
            {
                // A line that is not hex has been taken out all the same: it is skipped.
                return null;
            }
        }
    }
}
