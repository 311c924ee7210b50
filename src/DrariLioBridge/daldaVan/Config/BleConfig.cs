/*
 * Reads and writes application settings as values under one registry subkey, in either the
 * current-user or the local-machine hive. Each property pairs a ReadConfigMode, which decides
 * which hives are searched and in what order, with writeBranch, which picks the hive a setter
 * writes to. Nothing here assigns these protected fields, so a derived class must. Reads never
 * throw: a missing key, a missing value or a value of the wrong type falls back to the supplied
 * default, while writes report failure by returning false.
 */
using Microsoft.Win32;

namespace daldaVan.Config
{
	/// <summary>
	/// Functions for accessing the DrariLio application configuration,
	/// stored in the Registry
	/// </summary>
	public abstract class BleConfig
	{
		public const string TrayFileName = "DrariLioBleTray.exe";
		public const string AppFileName = "DrariLioBleHost.exe";
		public const string ConfigFileName = "DrariLioBleBridge.exe";

		protected enum RegistryBranch { None, AppUser, AppGlobal };
		protected enum ReadConfigMode { None, GlobalThenUser, UserThenGlobal, GlobalOnly, UserOnly };

		/// <summary>
		/// Each of these fields starts as None; with None every read returns its default and every
		/// write returns false.
		/// </summary>
		protected ReadConfigMode baseReadConfigMode;
		protected ReadConfigMode logReadConfigMode;
		protected RegistryBranch writeBranch;

		public const string ApplicationDirectoryKey = "ApplicationDirectory";

		public string ApplicationDirectory
		{
			get { return ReadConfigString(baseReadConfigMode, ApplicationDirectoryKey, null); }
			// Setting null removes the stored entry rather than writing an empty value.
			set { WriteConfigString(writeBranch, ApplicationDirectoryKey, value); }
		}

		/*
		 * Diagnostic
		 */
		public const string SysLogServerKey = "SysLogServer";
		public const string SysLogLevelKey = "SysLogLevel";
		public const string LogFileNameKey = "LogFileName";
		public const string LogFileLevelKey = "LogFileLevel";
		public const string LogFileDateKey = "LogFileDate";

		/// <summary>
		/// OpenKey opens this same subkey under both HKCU and HKLM.
		/// </summary>
		public const string ApplicationRegistrySubKey = @"SOFTWARE\VeldaNix\DrariLioBleTray";

		public string SysLogServer
		{
			get { return ReadConfigString(logReadConfigMode, SysLogServerKey, null); }
			set { WriteConfigString(writeBranch, SysLogServerKey, value); }
		}

		public int SysLogLevel
		{
			// Falls back to 3 when no searched hive holds a DWORD for this name, or the value
			// found is -1.
			get { return ReadConfigInteger(logReadConfigMode, SysLogLevelKey, 3); }
			set { WriteConfigInteger(writeBranch, SysLogLevelKey, value); }
		}

		public string LogFileName
		{
			get { return ReadConfigString(logReadConfigMode, LogFileNameKey, null); }
			set { WriteConfigString(writeBranch, LogFileNameKey, value); }
		}

		public int LogFileLevel
		{
			get { return ReadConfigInteger(logReadConfigMode, LogFileLevelKey, 4); }
			set { WriteConfigInteger(writeBranch, LogFileLevelKey, value); }
		}

		public bool LogFileDate
		{
			get { return ReadConfigBoolean(logReadConfigMode, LogFileDateKey, false); }
			set { WriteConfigBoolean(writeBranch, LogFileDateKey, value); }
		}

		/// <summary>
		/// Returns null for None. For reads, OpenSubKey returns null when the subkey is absent; for
		/// writes, CreateSubKey opens the subkey or creates it if missing.
		/// </summary>
		protected RegistryKey OpenKey(RegistryBranch Branch, bool Writable)
		{
			RegistryKey key = null;

			switch (Branch) {
				case RegistryBranch.AppUser:
					if (Writable)
						key = Registry.CurrentUser.CreateSubKey(ApplicationRegistrySubKey, Writable);
					else
						key = Registry.CurrentUser.OpenSubKey(ApplicationRegistrySubKey);
					break;
				case RegistryBranch.AppGlobal:
					if (Writable)
						key = Registry.LocalMachine.CreateSubKey(ApplicationRegistrySubKey, Writable);
					else
						key = Registry.LocalMachine.OpenSubKey(ApplicationRegistrySubKey);
					break;
			}

			return key;
		}

		/* Registry I/O */

		protected bool WriteConfigString(RegistryBranch Branch, string Name, string Value)
		{
			if (Branch == RegistryBranch.None)
				return false;

			try {
				using (RegistryKey key = OpenKey(Branch, true)) {
					// A null Value deletes the entry; DeleteValue throws when the entry does not
					// exist, and the catch turns that into false.
					if (Value != null)
						key.SetValue(Name, Value);
					else
						key.DeleteValue(Name);
				}
				return true;
			}
			catch {
				return false;
			}
		}

		protected string ReadConfigString(RegistryBranch Branch, string Name, string DefaultValue)
		{
			try {
				RegistryKey key = OpenKey(Branch, false);
				if (key == null)
					return DefaultValue;

				using (key)
					return (string)key.GetValue(Name, DefaultValue);
			}
			catch {
				// fail silently
				return DefaultValue;
			}
		}

		/// <summary>
		/// Searches the hives in the order Mode gives and keeps the first non-null result; for
		/// example, UserThenGlobal with no user value and a global path returns that path. With
		/// Mode None nothing is searched and DefaultValue is returned.
		/// </summary>
		protected string ReadConfigString(ReadConfigMode Mode, string Name, string DefaultValue)
		{
			string r = null;

			switch (Mode) {
				case ReadConfigMode.GlobalThenUser:
					if (r == null)
						r = ReadConfigString(RegistryBranch.AppGlobal, Name, null);
					if (r == null)
						r = ReadConfigString(RegistryBranch.AppUser, Name, null);
					break;
				case ReadConfigMode.UserThenGlobal:
					if (r == null)
						r = ReadConfigString(RegistryBranch.AppUser, Name, null);
					if (r == null)
						r = ReadConfigString(RegistryBranch.AppGlobal, Name, null);
					break;
				case ReadConfigMode.GlobalOnly:
					if (r == null)
						r = ReadConfigString(RegistryBranch.AppGlobal, Name, null);
					break;
				case ReadConfigMode.UserOnly:
					if (r == null)
						r = ReadConfigString(RegistryBranch.AppUser, Name, null);
					break;
			}

			if (r == null)
				r = DefaultValue;

			return r;
		}

		protected bool WriteConfigInteger(RegistryBranch Branch, string Name, int Value)
		{
			if (Branch == RegistryBranch.None)
				return false;

			try {
				// Passing true makes OpenKey create the subkey if needed; SetValue with an int
				// stores a DWORD.
				RegistryKey key = OpenKey(Branch, true);
				key.SetValue(Name, Value);
				key.Close();
				return true;
			}
			catch {
				return false;
			}
		}

		protected int ReadConfigInteger(RegistryBranch Branch, string Name, int DefaultValue)
		{
			try {
				RegistryKey key = OpenKey(Branch, false);
				if (key == null)
					return DefaultValue;
				using (key)
					return (int)key.GetValue(Name, DefaultValue);
			}
			catch {
				// fail silently
				return DefaultValue;
			}
		}

		protected int ReadConfigInteger(ReadConfigMode Mode, string Name, int DefaultValue)
		{
			// -1 marks "not found" and is passed as each hive's default, so a value actually
			// stored as -1 counts as absent. With GlobalThenUser, a global -1 and a user 5 give 5;
			// two -1 results give DefaultValue.
			int r = -1;

			switch (Mode) {
				case ReadConfigMode.GlobalThenUser:
					if (r == -1)
						r = ReadConfigInteger(RegistryBranch.AppGlobal, Name, -1);
					if (r == -1)
						r = ReadConfigInteger(RegistryBranch.AppUser, Name, -1);
					break;
				case ReadConfigMode.UserThenGlobal:
					if (r == -1)
						r = ReadConfigInteger(RegistryBranch.AppUser, Name, -1);
					if (r == -1)
						r = ReadConfigInteger(RegistryBranch.AppGlobal, Name, -1);
					break;
				case ReadConfigMode.GlobalOnly:
					if (r == -1)
						r = ReadConfigInteger(RegistryBranch.AppGlobal, Name, -1);
					break;
				case ReadConfigMode.UserOnly:
					if (r == -1)
						r = ReadConfigInteger(RegistryBranch.AppUser, Name, -1);
					break;
			}

			if (r == -1)
				r = DefaultValue;

			return r;
		}

		protected bool WriteConfigBoolean(RegistryBranch Branch, string Name, bool Value)
		{
			// Stored as the integer 1 or 0.
			return WriteConfigInteger(Branch, Name, Value ? 1 : 0);
		}

		protected bool ReadConfigBoolean(RegistryBranch Branch, string Name, bool DefaultValue)
		{
			// Any stored value above 0 reads as true, so 2 gives true, while 0 or a negative value
			// gives false.
			return ReadConfigInteger(Branch, Name, DefaultValue ? 1 : 0) > 0;
		}

		protected bool ReadConfigBoolean(ReadConfigMode Mode, string Name, bool DefaultValue)
		{
			// Unlike the single-hive form, a stored -1 counts as absent here and yields
			// DefaultValue rather than false.
			return ReadConfigInteger(Mode, Name, DefaultValue ? 1 : 0) > 0;
		}
	}
}
