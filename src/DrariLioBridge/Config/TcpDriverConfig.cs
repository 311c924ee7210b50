/*
 * Manages settings under HKEY_LOCAL_MACHINE in three places: a service key that holds debug
 * values, a Devices subkey with one subkey per installed device, and a Runtime subkey with
 * per-instance entries written by the running process. Create must run first. It picks the 64- or
 * 32-bit registry view, sets baseKey64 or baseKey32, and in ReadWrite mode creates the three keys.
 * Every other method opens paths under whichever base key is set and yields null, false or nothing
 * when neither is set. The nested DeviceConfig, DeviceRuntime and DebugConfig classes each open
 * one key through these methods and read its values with fixed defaults.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

namespace DrariLioBridge.Config
{
	public class TcpDriverConfig
	{
		public enum Mode
		{
			ReadOnly,
			ReadWrite
		}

		public const string _ServiceConfigKey = "Software\\VeldaNix\\DrariLioTcpTray";
		public const string _ServiceConfigDevicesSubKey = "Devices";
		public const string _ServiceConfigRuntimeSubKey = "Runtime";
		public const string _ServiceConfigDevicesSubKey64 = "Software\\VeldaNix\\DrariLioTcpTray\\Devices";
		public const string _ServiceConfigRuntimeSubKey64 = "Software\\VeldaNix\\DrariLioTcpTray\\Runtime";
		public const string _ServiceConfigDebugSubKey64 = "Software\\VeldaNix\\DrariLioTcpTray";
		public object LocalMachine { get; private set; }
		/// <summary>
		/// In Create and in the one-argument key accessors, mode decides whether keys are opened
		/// for reading only or with full control.
		/// </summary>
		private Mode mode;
		private bool is64bit;
		/// <summary>
		/// Create sets at most one of baseKey64 and baseKey32, and every accessor tries baseKey64
		/// first. Both are null before Create runs and after it fails, which is what Valid reports.
		/// </summary>
		private RegistryKey baseKey64;
		private RegistryKey baseKey32;
		private RegistryKey serviceKey;

		public TcpDriverConfig(Mode mode)
		{
			this.mode = mode;
			this.is64bit = AppUtils.Is64BitOperatingSystem();
			this.baseKey32 = null;
			this.baseKey64 = null;
		}

		private static void TraceTcpConfig(string message)
		{
			return;
		}

		/// <summary>
		/// SYSTEM and the administrators get full control, everyone the given rights: read for the
		/// settings and the devices, which the installer writes, RuntimeRights for the Runtime
		/// entries, which the bridge writes and removes as the user who runs it.
		/// </summary>
		private static RegistrySecurity SetSecurityRegistry(RegistryRights rights = RegistryRights.ReadKey)
		{
			RegistrySecurity registrySecurity = new RegistrySecurity();
			SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			registrySecurity.AddAccessRule(new RegistryAccessRule(sid, rights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
			registrySecurity.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), RegistryRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
			registrySecurity.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), RegistryRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
			return registrySecurity;
		}

		/// <summary>
		/// Opening Runtime with these rights rather than FullControl keeps the request within what
		/// the Runtime ACL grants everyone. This lets a process without administrator rights add
		/// and remove entries.
		/// </summary>
		private const RegistryRights RuntimeRights = RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.Delete;

		/// <summary>
		/// On any failure, such as lacking rights to create keys under HKLM, this returns false and
		/// clears both base keys. The path is the same in both views; only the RegistryView, chosen
		/// from the OS bitness, differs. The Devices and Runtime handles are closed at once because
		/// later calls reopen them by path.
		/// </summary>
		public bool Create()
		{
			try
			{
				if (this.is64bit)
				{
					this.baseKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
					// ReadOnly mode opens or creates only the service key, never Devices or
					// Runtime. Their accessors therefore find nothing until a ReadWrite instance
					// has created them.
					if (this.mode == Mode.ReadOnly)
					{
						this.serviceKey = this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, SetSecurityRegistry());
					}
					else
					{
						this.serviceKey = this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
						this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.Default, SetSecurityRegistry()).Close();
						this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.Default, SetSecurityRegistry(RuntimeRights)).Close();
					}
				}
				else
				{
					this.baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
					if (this.mode == Mode.ReadOnly)
					{
						this.serviceKey = this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, SetSecurityRegistry());
					}
					else
					{
						this.serviceKey = this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
						this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.Default, SetSecurityRegistry()).Close();
						this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.Default, SetSecurityRegistry(RuntimeRights)).Close();
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				this.serviceKey = null;
				TraceTcpConfig(string.Format("Exception : fails to create LOCAL_MACHINE KEY {0}", ex.Message));
				this.baseKey32 = null;
				this.baseKey64 = null;
				return false;
			}
		}

		/// <summary>
		/// Returns the subkey names under Devices, disposing the key afterwards. With no base key
		/// set or no Devices key, the call is made on a null key, and the resulting exception is
		/// caught so the property returns null.
		/// </summary>
		public string[] DeviceNames
		{
			get
			{
				RegistryKey deviceKey = null;
				try
				{
					if (this.baseKey64 != null)
					{
						deviceKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree);
					}
					else if (this.baseKey32 != null)
					{
						deviceKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
					}
					using (deviceKey)
						return deviceKey.GetSubKeyNames();
				}
				catch (Exception ex)
				{
					deviceKey = null;
					TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DeviceNames {0}", ex.Message));
				}
				return null;
			}
		}

		/// <summary>
		/// The Devices parent is opened read-only and disposed once the child is open; the child
		/// handle is returned, and the caller must close it. ReadOnly asks for ExecuteKey and any
		/// other mode asks for FullControl, which the ACL set by InstallDevice grants only to
		/// SYSTEM and administrators. A refused open returns null, as does a missing device.
		/// </summary>
		public RegistryKey DeviceKey(string deviceName, Mode mode)
		{
			RegistryKey deviceKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					deviceKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					deviceKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				if (mode == Mode.ReadOnly && deviceKey != null)
				{
					using (RegistryKey parentKey = deviceKey)
						deviceKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
				}
				else
				{
					if (deviceKey != null)
					{
						using (RegistryKey parentKey = deviceKey)
							deviceKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
					}
				}
				return deviceKey;
			}
			catch (Exception ex)
			{
				deviceKey = null;
				TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DeviceKey {0} {1}", deviceName, ex.Message));
				return null;
			}
		}

		public RegistryKey DeviceKey(string deviceName)
		{
			return this.DeviceKey(deviceName, this.mode);
		}

		/// <summary>
		/// Finds a device by its DriverId value rather than its subkey name and returns
		/// "subkeyName@DeviceName": subkey D1 with DeviceName Reader gives "D1@Reader", and no
		/// DeviceName value gives "D1@". Returns "unknown" when nothing matches or no base key is
		/// set. Returns null on an exception, which includes a subkey with no DriverId value,
		/// because ToString is then called on null.
		/// </summary>
		public string EnumDeviceKey(string deviceName)
		{
			RegistryKey deviceKey = null;
			RegistryKey subDeviceKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					deviceKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					deviceKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				if (deviceKey != null)
				{
					string[] subKeyNames = deviceKey.GetSubKeyNames();
					for (int i = 0; i < subKeyNames.Length; i++)
					{
						string name = subKeyNames[i];
						subDeviceKey = deviceKey.OpenSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
						if (subDeviceKey != null)
						{
							if (deviceName.Equals(subDeviceKey.GetValue("DriverId").ToString()))
							{
								string deviceNameValue = subDeviceKey.GetValue("DeviceName", "").ToString();
								subDeviceKey.Close();
								deviceKey.Close();
								return name + "@" + deviceNameValue;
							}
							subDeviceKey.Close();
						}
					}
					deviceKey.Close();
				}
				return "unknown";
			}
			catch (Exception ex)
			{
				deviceKey = null;
				TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DeviceKey {0} {1}", deviceName, ex.Message));
				return null;
			}
		}

		/// <summary>
		/// Follows the same pattern as DeviceKey, on Runtime: ExecuteKey in ReadOnly mode,
		/// FullControl otherwise, and null for a missing or refused key. The ACL InstallRuntime
		/// sets grants FullControl only to SYSTEM and administrators, so other users get null in
		/// ReadWrite mode. The caller owns the returned handle.
		/// </summary>
		public RegistryKey RuntimeKey(string deviceName, Mode mode)
		{
			RegistryKey runtimeKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					runtimeKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					runtimeKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				if (mode == Mode.ReadOnly && runtimeKey != null)
				{
					using (RegistryKey parentKey = runtimeKey)
						runtimeKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
				}
				else
				{
					if (runtimeKey != null)
					{
						using (RegistryKey parentKey = runtimeKey)
							runtimeKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
					}
				}
				return runtimeKey;
			}
			catch (Exception ex)
			{
				runtimeKey = null;
				TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE RuntimeKey {0}", ex.Message));
				return null;
			}
		}

		public RegistryKey RuntimeKey(string deviceName)
		{
			return this.RuntimeKey(deviceName, this.mode);
		}

		/// <summary>
		/// Opens the service key itself read-only, whatever mode is passed. Returns null when no
		/// base key is set or the key is missing; the caller owns the handle.
		/// </summary>
		public RegistryKey DebugKey(Mode mode)
		{
			RegistryKey debugKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					debugKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					debugKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				return debugKey;
			}
			catch (Exception ex)
			{
				debugKey = null;
				TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DebugKey {0}", ex.Message));
				return null;
			}
		}

		public RegistryKey DebugKey()
		{
			return this.DebugKey(this.mode);
		}

		/// <summary>
		/// True once Create has succeeded; it does not check that the keys still exist.
		/// </summary>
		public bool Valid
		{
			get
			{
				return this.baseKey64 != null  || this.baseKey32 != null;
			}
		}

		/// <summary>
		/// Writes a device under a subkey named DeviceName, with TcpPort fixed at 3999 and
		/// SecureMode 0, overwriting these values if the subkey already exists. Returns true only
		/// when the subkey was created and every value written. Any exception, including lacking
		/// full control on Devices, yields false.
		/// </summary>
		public bool InstallDevice(string DeviceName, string HostName, string FriendlyName, string DriverId)
		{
			RegistryKey deviceKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					deviceKey = this.baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					deviceKey = this.baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (deviceKey != null)
				{
					RegistryKey subKey = deviceKey.CreateSubKey(DeviceName, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
					if (subKey != null)
					{
						subKey.SetValue("HostName", HostName, RegistryValueKind.String);
						subKey.SetValue("TcpPort", 3999, RegistryValueKind.DWord);
						subKey.SetValue("FriendlyName", FriendlyName, RegistryValueKind.String);
						subKey.SetValue("SecureMode", 0, RegistryValueKind.DWord);
						subKey.SetValue("DriverId", DriverId, RegistryValueKind.String);
						subKey.Close();
						deviceKey.Close();
						return true;
					}
					deviceKey.Close();
				}
			}
			catch (Exception ex)
			{
				TraceTcpConfig(string.Format("UninstallDevice : {0}", ex.Message));
			}
			return false;
		}

		/// <summary>
		/// This overload names the subkey after DriverId rather than DeviceName, so later DeviceKey
		/// and RuntimeKey lookups for this device pass the DriverId.
		/// </summary>
		public bool InstallDevice(string DeviceName, string[] SlotNames, string DriverId, string Instance)
		{
			RegistryKey deviceKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					deviceKey = this.baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					deviceKey = this.baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (deviceKey != null)
				{
					RegistryKey subKey = deviceKey.CreateSubKey(DriverId, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
					if (subKey != null)
					{
						subKey.SetValue("DeviceName", DeviceName, RegistryValueKind.String);
						int i = 0;
						// Slot names become SlotName0, SlotName1 and so on in array order, and
						// SlotCount is the number written: {"A","B"} gives SlotName0=A,
						// SlotName1=B and SlotCount=2. DeviceConfig reads only SlotName0 to
						// SlotName7. A null SlotNames throws here, and the method returns false.
						foreach (string SlotName in SlotNames)
						{
							subKey.SetValue(string.Format("SlotName{0}", i), SlotName, RegistryValueKind.String);
							i++;
						}
						subKey.SetValue("SecureMode", 0, RegistryValueKind.DWord);
						subKey.SetValue("SlotCount", i, RegistryValueKind.DWord);
						subKey.SetValue("DriverId", DriverId, RegistryValueKind.String);
						subKey.SetValue("Instance", Instance, RegistryValueKind.String);
						// These timing values equal the defaults DeviceConfig falls back on when a
						// value is absent.
						subKey.SetValue("MinimumScanTime", 1000, RegistryValueKind.DWord);
						subKey.SetValue("TimeBeforeNextScan", 100, RegistryValueKind.DWord);
						subKey.SetValue("TimerTimeout", 1200, RegistryValueKind.DWord);
						subKey.Close();
						deviceKey.Close();
						return true;
					}
					deviceKey.Close();
				}
			}
			catch (Exception ex)
			{
				TraceTcpConfig(string.Format("UninstallDevice : {0}", ex.Message));
			}
			return false;
		}

		/// <summary>
		/// Creates or opens the Runtime entry named by instance_driver with the RuntimeRights ACL,
		/// so the same user can later rewrite and delete it, then writes the address, ids and fixed
		/// probe timings. Nothing is returned: if Runtime is missing or an exception occurs, the
		/// entry is left absent or partly written and the caller is not told.
		/// </summary>
		public void InstallRuntime(string device_name, string device_address, string instance_driver, string process_id, string device_uuid)
		{
			RegistryKey runtimeKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					runtimeKey = this.baseKey64.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
				}
				else if (this.baseKey32 != null)
				{
					runtimeKey = this.baseKey32.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
				}
				if (runtimeKey != null)
				{
					RegistryKey subKey = runtimeKey.CreateSubKey(instance_driver, RegistryKeyPermissionCheck.Default, SetSecurityRegistry(RuntimeRights));
					if (subKey != null)
					{
						subKey.SetValue("DeviceName", device_name, RegistryValueKind.String);
						subKey.SetValue("DeviceAddress", device_address, RegistryValueKind.String);
						subKey.SetValue("DeviceUUID", device_uuid, RegistryValueKind.String);
						subKey.SetValue("ProcessId", process_id, RegistryValueKind.DWord);
						// DeviceRuntime falls back on 100 for ProbeAfterConnection only when the
						// value is absent. SecureMode and LastConnection are not written here, so
						// their getters return false and an empty string until they are set some
						// other way.
						subKey.SetValue("ProbeAfterConnection", 1000, RegistryValueKind.DWord);
						subKey.SetValue("ProbeInterval", 100, RegistryValueKind.DWord);
						subKey.SetValue("ProbeIdle", 100, RegistryValueKind.DWord);
						subKey.SetValue("ProbeBattery", 180, RegistryValueKind.DWord);
						subKey.SetValue("WaitAfterWakeUp", 1000, RegistryValueKind.DWord);
						subKey.SetValue("EnumInterfaceTimeout", 120, RegistryValueKind.DWord);
						subKey.SetValue("BleTimeout", 90000, RegistryValueKind.DWord);
						subKey.Close();
					}
					runtimeKey.Close();
				}
			}
			catch (Exception ex)
			{
				TraceTcpConfig(string.Format("InstallRuntime : {0}", ex.Message));
			}
		}

		/// <summary>
		/// Deletes the device subkey and everything below it. DeleteSubKeyTree throws when the
		/// subkey does not exist, so an unknown name returns false, just as missing rights or a
		/// missing Devices key do.
		/// </summary>
		public bool UninstallDevice(string deviceName)
		{
			RegistryKey deviceKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					deviceKey = this.baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					deviceKey = this.baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (deviceKey != null)
				{
					deviceKey.DeleteSubKeyTree(deviceName);
					deviceKey.Close();
					return true;
				}
			}
			catch (Exception ex)
			{
				TraceTcpConfig(string.Format("UninstallDevice : {0}", ex.Message));
			}
			return false;
		}

		/// <summary>
		/// Works like UninstallDevice for a Runtime entry, opening Runtime with RuntimeRights so
		/// the user who created the entry can remove it. Failures, including an unknown name, are
		/// swallowed.
		/// </summary>
		public void UninstallRuntime(string deviceName)
		{
			RegistryKey runtimeKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					runtimeKey = this.baseKey64.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
				}
				else if (this.baseKey32 != null)
				{
					runtimeKey = this.baseKey32.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
				}
				if (runtimeKey != null)
				{
					runtimeKey.DeleteSubKeyTree(deviceName);
					runtimeKey.Close();
				}
			}
			catch (Exception ex)
			{
				TraceTcpConfig(string.Format("UninstallRuntime : {0}", ex.Message));
			}
		}

		/// <summary>
		/// Seeds IPSysLog and debugCode only when IPSysLog is absent, detected through the "null"
		/// default string, so values already set are kept. This needs full control on the service
		/// key, and a non-string IPSysLog makes the cast throw. Either failure leaves the values
		/// unchanged.
		/// </summary>
		public void InstallDebug()
		{
			RegistryKey debugKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					debugKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					debugKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (debugKey != null)
				{
					if ((string)debugKey.GetValue("IPSysLog", "null") == "null")
					{
						debugKey.SetValue("IPSysLog", "0.0.0.0", RegistryValueKind.String);
						debugKey.SetValue("debugCode", 3, RegistryValueKind.DWord);
					}
					debugKey.Close();
				}
			}
			catch (Exception ex)
			{
				TraceTcpConfig(string.Format("InstallDebug : {0}", ex.Message));
			}
		}

		/// <summary>
		/// Wraps one device subkey, opened once in the constructor in the parent's mode and held
		/// for the object's lifetime. If the device is missing or access was refused, the key is
		/// null and every accessor throws NullReferenceException. Setters need a ReadWrite parent,
		/// because an ExecuteKey handle cannot be written.
		/// </summary>
		public class DeviceConfig
		{
			private TcpDriverConfig parentServiceConfig;
			private RegistryKey deviceKey;
			private string deviceName;

			public DeviceConfig(TcpDriverConfig parentServiceConfig, string deviceName)
			{
				this.parentServiceConfig = parentServiceConfig;
				this.deviceKey = parentServiceConfig.DeviceKey(deviceName);
				this.deviceName = deviceName;
			}

			public RegistryKey GetDeviceKey()
			{
				return this.deviceKey;
			}

			/// <summary>
			/// Name is the subkey name given to the constructor, whereas DeviceName is a value
			/// stored inside the key.
			/// </summary>
			public string Name
			{
				get
				{
					return this.deviceName;
				}
			}

			public string DeviceName
			{
				get
				{
					return (string)this.deviceKey.GetValue("DeviceName", "");
				}
				set
				{
					this.deviceKey.SetValue("DeviceName", value, RegistryValueKind.String);
				}
			}

			public string DriverID
			{
				get
				{
					return (string)this.deviceKey.GetValue("DriverId", "");
				}
				set
				{
					this.deviceKey.SetValue("DriverId", value, RegistryValueKind.String);
				}
			}

			public string Instance
			{
				get
				{
					return (string)this.deviceKey.GetValue("Instance", "");
				}
				set
				{
					this.deviceKey.SetValue("Instance", value, RegistryValueKind.String);
				}
			}

			/// <summary>
			/// Absent values fall back on the given default, and Convert.ToUInt32 followed by the
			/// int cast turns the stored DWord into an int. For example, a missing SlotCount reads
			/// as 1.
			/// </summary>
			public int SlotCount
			{
				get
				{
					return (int)Convert.ToUInt32(this.deviceKey.GetValue("SlotCount", 1));
				}
			}

			public string SlotName0
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName0", "");
				}
			}

			public string SlotName1
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName1", "");
				}
			}

			public string SlotName2
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName2", "");
				}
			}

			public string SlotName3
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName3", "");
				}
			}

			public string SlotName4
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName4", "");
				}
			}

			public string SlotName5
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName5", "");
				}
			}

			public string SlotName6
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName6", "");
				}
			}

			public string SlotName7
			{
				get
				{
					return (string)this.deviceKey.GetValue("SlotName7", "");
				}
			}

			public int MinimumScanTime
			{
				get
				{
					return (int)Convert.ToUInt32(this.deviceKey.GetValue("MinimumScanTime", 1000));
				}
			}

			public int TimeBeforeNextScan
			{
				get
				{
					return (int)Convert.ToUInt32(this.deviceKey.GetValue("TimeBeforeNextScan", 100));
				}
			}

			public int TimerTimeout
			{
				get
				{
					return (int)Convert.ToUInt32(this.deviceKey.GetValue("TimerTimeout", 1200));
				}
			}
		}

		/// <summary>
		/// Wraps one Runtime entry in the same way as DeviceConfig. Because runtimeKey is public,
		/// callers can also read or write other values directly. The setters work only through a
		/// ReadWrite parent.
		/// </summary>
		public class DeviceRuntime
		{
			private TcpDriverConfig parentServiceConfig;
			public RegistryKey runtimeKey;
			private string deviceName;

			public DeviceRuntime(TcpDriverConfig parentServiceConfig, string deviceName)
			{
				this.parentServiceConfig = parentServiceConfig;
				this.runtimeKey = parentServiceConfig.RuntimeKey(deviceName);
				this.deviceName = deviceName;
			}

			public string DeviceAddress
			{
				get
				{
					return (string)this.runtimeKey.GetValue("DeviceAddress", "");
				}
				set
				{
					this.runtimeKey.SetValue("DeviceAddress", value, RegistryValueKind.String);
				}
			}

			public string DeviceUUID
			{
				get
				{
					return (string)this.runtimeKey.GetValue("DeviceUUID", "");
				}
				set
				{
					this.runtimeKey.SetValue("DeviceUUID", value, RegistryValueKind.String);
				}
			}

			/// <summary>
			/// Reads and writes the Instance value, not DriverId.
			/// </summary>
			public string DriverID
			{
				get
				{
					return (string)this.runtimeKey.GetValue("Instance", "");
				}
				set
				{
					this.runtimeKey.SetValue("Instance", value, RegistryValueKind.String);
				}
			}

			public int ProbeAfterConnection
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("ProbeAfterConnection", 100));
				}
			}

			public int ProbeInterval
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("ProbeInterval", 100));
				}
			}

			public int ProbeIdle
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("ProbeIdle", 100));
				}
			}

			public int EnumInterfaceTimeout
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("EnumInterfaceTimeout", 120));
				}
			}

			public int WaitAfterWakeUp
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("WaitAfterWakeUp", 1000));
				}
			}

			public int ProcessId
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("ProcessId", 0));
				}
			}

			/// <summary>
			/// InstallRuntime never writes SecureMode, so this reads false unless the value is set
			/// another way. Convert.ToBoolean treats a nonzero DWord as true.
			/// </summary>
			public bool SecureMode
			{
				get
				{
					return Convert.ToBoolean(this.runtimeKey.GetValue("SecureMode", false));
				}
			}

			public string LastConnection
			{
				get
				{
					return (string)this.runtimeKey.GetValue("LastConnection", "");
				}
				set
				{
					this.runtimeKey.SetValue("LastConnection", value, RegistryValueKind.String);
				}
			}

			public int ProbeBattery
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("ProbeBattery", 180));
				}
			}

			public int BleTimeout
			{
				get
				{
					return (int)Convert.ToUInt32(this.runtimeKey.GetValue("BleTimeout", 90000));
				}
			}
		}

		/// <summary>
		/// Reads the debug values from the service key, opened read-only. IPSysLog falls back on an
		/// empty string and debugCode on 0 when absent. A null key, left by a failed or skipped
		/// Create, makes both getters throw.
		/// </summary>
		public class DebugConfig
		{
			private TcpDriverConfig parentServiceConfig;
			private RegistryKey debugKey;

			public DebugConfig(TcpDriverConfig parentServiceConfig)
			{
				this.parentServiceConfig = parentServiceConfig;
				this.debugKey = parentServiceConfig.DebugKey();
			}

			public string IPSysLog
			{
				get
				{
					return (string)this.debugKey.GetValue("IPSysLog", "");
				}
			}

			public int debugCode
			{
				get
				{
					return (int)Convert.ToUInt32(this.debugKey.GetValue("debugCode", 0));
				}
			}
		}
	}
}
