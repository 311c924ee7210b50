// Replacement for the maker's VeldaNix.LibCs.AppUtils: single instance through a file lock in the temp
// folder (Mono's named mutexes are process-local), auto-start through the registry's Run key.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace VeldaNix.LibCs
{
    public static class AppUtils
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static FileStream instanceLock;

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True when this process holds (or now takes) the lock named after name; false while
        /// another process holds it.
        /// </summary>
        public static bool IsSingleInstance(string name)
        {
            if (instanceLock != null)
                return true;
            FileStream fs = null;
            try
            {
                fs = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                fs.Lock(0, 1);
                instanceLock = fs;
                return true;
            }
            catch (IOException)
            {
                if (fs != null)
                    fs.Dispose();
                return false;
            }
        }

        /// <summary>
        /// On Windows brings the other instance's window to the front; there is no such call for
        /// another process's window here, so nothing is done.
        /// </summary>
        public static void RestorePreviousInstance()
        {
        }

        public static void ReleaseInstance()
        {
            if (instanceLock == null)
                return;
            // The file stays: deleting it could let two later processes lock two different files.
            instanceLock.Unlock(0, 1);
            instanceLock.Dispose();
            instanceLock = null;
        }

        /// <summary>
        /// Writes the command line starting this program under the Run key of LocalMachine (global)
        /// or CurrentUser, named after the entry assembly.
        /// </summary>
        public static bool RegisterForAutoStart(bool global)
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string command = String.Format("\"{0}\"", entry.Location);
            if (Type.GetType("Mono.Runtime") != null)
                command = String.Format("\"{0}\" {1}", System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, command);
            try
            {
                using (RegistryKey key = (global ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(RunKey))
                    key.SetValue(entry.GetName().Name, command);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Auto-start registration failed: {0}", e.Message);
                return false;
            }
        }

        public static bool UnregisterForAutoStart(bool global)
        {
            try
            {
                using (RegistryKey key = (global ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(RunKey, true))
                {
                    if (key != null)
                        key.DeleteValue(Assembly.GetEntryAssembly().GetName().Name, false);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Auto-start removal failed: {0}", e.Message);
                return false;
            }
        }
    }
}
