/*
 * Keeps the bridge's settings as named values under one registry subkey, in either the
 * current-user or the local-machine hive. Each property getter reads through a ReadConfigMode that
 * picks which hive to try first and whether the other hive is a fallback. Each setter writes to
 * the single branch held in writeBranch. These three protected fields start at None; until they
 * are set, reads return the caller's default and writes report false. Registry errors are caught
 * and become defaults or false, and booleans are stored as the integers 1 and 0.
 */
using Microsoft.Win32;

namespace DrariLioBridge.Config
{
    public abstract class BridgeConfig
    {
        public const string TrayFileName = "DrariLioTray.exe";
        public const string ConfigFileName = "DrariLioBridgeTool.exe";

        public const string ApplicationDirectoryKey = "ApplicationDirectory";

        public const string SysLogServerKey = "SysLogServer";
        public const string SysLogLevelKey = "SysLogLevel";

        public const string LogFileNameKey = "LogFileName";
        public const string LogFileLevelKey = "LogFileLevel";
        public const string LogFileDateKey = "LogFileDate";

        /// <summary>
        /// Sets the order in which the user and global hives are consulted; None matches no case,
        /// so the read returns the caller's default.
        /// </summary>
        protected enum ReadConfigMode
        {
            None = 0,
            GlobalThenUser,
            UserThenGlobal,
            GlobalOnly,
            UserOnly,
        }
        /// <summary>
        /// AppUser maps to the current-user hive and AppGlobal to the local-machine hive; None
        /// makes OpenKey return null.
        /// </summary>
        protected enum RegistryBranch
        {
            None = 0,
            AppUser,
            AppGlobal,
        }

        public const string ApplicationRegistrySubKey =
            "SOFTWARE\\VeldaNix\\DrariLioTcpTray";

        /// <summary>
        /// Only ApplicationDirectory reads through baseReadConfigMode; the logging properties all
        /// use logReadConfigMode.
        /// </summary>
        protected ReadConfigMode baseReadConfigMode;
        protected ReadConfigMode logReadConfigMode;
        /// <summary>
        /// Every setter writes to this branch, so one value decides which hive receives changes.
        /// </summary>
        protected RegistryBranch writeBranch;

        public string ApplicationDirectory
        {
            get
            {
                return ReadConfigString(baseReadConfigMode, ApplicationDirectoryKey, null);
            }
            set
            {
                // Assigning null deletes the stored value instead of writing an empty one.
                WriteConfigString(writeBranch, ApplicationDirectoryKey, value);
            }
        }

        public string SysLogServer
        {
            get
            {
                return ReadConfigString(logReadConfigMode, SysLogServerKey, null);
            }
            set
            {
                WriteConfigString(writeBranch, SysLogServerKey, value);
            }
        }
        public int SysLogLevel
        {
            get
            {
                // Returns 3 when no consulted hive holds the value, and also when the stored value
                // is -1, because the mode-based read treats -1 as absent.
                return ReadConfigInteger(logReadConfigMode, SysLogLevelKey, 3);
            }
            set
            {
                WriteConfigInteger(writeBranch, SysLogLevelKey, value);
            }
        }

        public string LogFileName
        {
            get
            {
                return ReadConfigString(logReadConfigMode, LogFileNameKey, null);
            }
            set
            {
                WriteConfigString(writeBranch, LogFileNameKey, value);
            }
        }
        public int LogFileLevel
        {
            get
            {
                // Same rules as SysLogLevel, but the fallback is 4.
                return ReadConfigInteger(logReadConfigMode, LogFileLevelKey, 4);
            }
            set
            {
                WriteConfigInteger(writeBranch, LogFileLevelKey, value);
            }
        }
        public bool LogFileDate
        {
            get
            {
                // Any stored integer above zero reads as true; zero or a negative number reads as
                // false.
                return ReadConfigBoolean(logReadConfigMode, LogFileDateKey, false);
            }
            set
            {
                WriteConfigBoolean(writeBranch, LogFileDateKey, value);
            }
        }

        /// <summary>
        /// A writable open uses CreateSubKey, so a missing subkey is created. A read-only open uses
        /// OpenSubKey, which yields null when the subkey is absent. None yields null either way.
        /// </summary>
        protected RegistryKey OpenKey(RegistryBranch Branch, bool Writable)
        {
            RegistryKey key = null;

            switch (Branch)
            {
                case RegistryBranch.AppUser:
                    if (Writable)
                        key = Registry.CurrentUser.CreateSubKey(
                            ApplicationRegistrySubKey, Writable);
                    else
                        key = Registry.CurrentUser.OpenSubKey(
                            ApplicationRegistrySubKey);
                    break;

                case RegistryBranch.AppGlobal:
                    if (Writable)
                        key = Registry.LocalMachine.CreateSubKey(
                            ApplicationRegistrySubKey, Writable);
                    else
                        key = Registry.LocalMachine.OpenSubKey(
                            ApplicationRegistrySubKey);
                    break;
            }

            return key;
        }
        protected bool WriteConfigString(RegistryBranch Branch, string Name, string Value)
        {
            if (Branch == RegistryBranch.None)
                return false;

            try
            {
                using (RegistryKey key = OpenKey(Branch, true))
                {
                    // DeleteValue throws when the named value does not exist; the catch turns that
                    // into a false result.
                    if (Value != null)
                        key.SetValue(Name, Value);
                    else
                        key.DeleteValue(Name);
                }
                return true;
            }
            catch
            {
            }

            return false;
        }
        protected string ReadConfigString(RegistryBranch Branch, string Name, string DefaultValue)
        {
            try
            {
                RegistryKey key = OpenKey(Branch, false);

                // A missing subkey returns the default directly rather than through the catch.
                if (key == null)
                    return DefaultValue;

                using (key)
                    return (string)key.GetValue(Name, DefaultValue);
            }
            catch
            {
            }

            return DefaultValue;
        }
        protected string ReadConfigString(ReadConfigMode Mode, string Name, string DefaultValue)
        {
            // Null marks "not found", so the second hive is read only while val is still null.
            string val = null;

            switch (Mode)
            {
                case ReadConfigMode.GlobalThenUser:
                    if (val == null)
                        val = ReadConfigString(RegistryBranch.AppGlobal, Name, null);
                    if (val == null)
                        val = ReadConfigString(RegistryBranch.AppUser, Name, null);
                    break;

                case ReadConfigMode.UserThenGlobal:
                    if (val == null)
                        val = ReadConfigString(RegistryBranch.AppUser, Name, null);
                    if (val == null)
                        val = ReadConfigString(RegistryBranch.AppGlobal, Name, null);
                    break;

                case ReadConfigMode.GlobalOnly:
                    if (val == null)
                        val = ReadConfigString(RegistryBranch.AppGlobal, Name, null);
                    break;

                case ReadConfigMode.UserOnly:
                    if (val == null)
                        val = ReadConfigString(RegistryBranch.AppUser, Name, null);
                    break;
            }

            // Example: with UserThenGlobal, a missing user value and a global value "x", the
            // result is "x"; if neither hive has the value, the result is DefaultValue.
            if (val == null)
                val = DefaultValue;

            return val;
        }

        protected bool WriteConfigInteger(RegistryBranch Branch, string Name, int Value)
        {
            if (Branch == RegistryBranch.None)
                return false;

            try
            {
                RegistryKey key = OpenKey(Branch, true);

                // An int argument is stored as a DWORD, which is the type the integer reader's
                // cast expects.
                key.SetValue(Name, Value);
                key.Close();
                return true;
            }
            catch
            {
            }

            return false;
        }
        protected int ReadConfigInteger(RegistryBranch Branch, string Name, int DefaultValue)
        {
            try
            {
                RegistryKey key = OpenKey(Branch, false);

                if (key == null)
                    return DefaultValue;

                using (key)
                    return (int)key.GetValue(Name, DefaultValue);
            }
            catch
            {
            }

            return DefaultValue;
        }
        protected int ReadConfigInteger(ReadConfigMode Mode, string Name, int DefaultValue)
        {
            // -1 is the "not found" sentinel, so a stored -1 cannot be told apart from a missing
            // value.
            int val = -1;

            switch (Mode)
            {
                case ReadConfigMode.GlobalThenUser:
                    // Example: with GlobalThenUser, the global hive holds -1 and the user hive
                    // holds 5; the global -1 counts as absent, the user hive is read, and the
                    // result is 5.
                    if (val == -1)
                        val = ReadConfigInteger(RegistryBranch.AppGlobal, Name, -1);
                    if (val == -1)
                        val = ReadConfigInteger(RegistryBranch.AppUser, Name, -1);
                    break;

                case ReadConfigMode.UserThenGlobal:
                    if (val == -1)
                        val = ReadConfigInteger(RegistryBranch.AppUser, Name, -1);
                    if (val == -1)
                        val = ReadConfigInteger(RegistryBranch.AppGlobal, Name, -1);
                    break;

                case ReadConfigMode.GlobalOnly:
                    if (val == -1)
                        val = ReadConfigInteger(RegistryBranch.AppGlobal, Name, -1);
                    break;

                case ReadConfigMode.UserOnly:
                    if (val == -1)
                        val = ReadConfigInteger(RegistryBranch.AppUser, Name, -1);
                    break;
            }

            // Only now does the caller's default apply, after every hive the mode allows has
            // yielded -1.
            if (val == -1)
                val = DefaultValue;

            return val;
        }


        protected bool WriteConfigBoolean(RegistryBranch Branch, string Name, bool Value)
        {
            // true is stored as 1 and false as 0, through the integer writer.
            return WriteConfigInteger(Branch, Name, Value ? 1 : 0);
        }
        protected bool ReadConfigBoolean(RegistryBranch Branch, string Name, bool DefaultValue)
        {
            // The default goes in as 1 or 0, and any stored value above zero comes back as true.
            return ReadConfigInteger(Branch, Name, DefaultValue ? 1 : 0) > 0;
        }
        protected bool ReadConfigBoolean(ReadConfigMode Mode, string Name, bool DefaultValue)
        {
            // The inner branch reads use -1 as their fallback, so a stored -1 also produces
            // DefaultValue here.
            return ReadConfigInteger(Mode, Name, DefaultValue ? 1 : 0) > 0;
        }
    }
}
