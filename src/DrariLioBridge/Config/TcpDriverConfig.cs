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
		private TcpDriverConfig.Mode mode;
		private bool is64bit;
		private RegistryKey baseKey64;
		private RegistryKey baseKey32;
		private RegistryKey serviceKey;

		public TcpDriverConfig(TcpDriverConfig.Mode mode)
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

		private const RegistryRights RuntimeRights = RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.Delete;

		public bool Create()
		{
			try
			{
				if (this.is64bit)
				{
					this.baseKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
					if (this.mode == TcpDriverConfig.Mode.ReadOnly)
					{
						this.serviceKey = this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, TcpDriverConfig.SetSecurityRegistry());
					}
					else
					{
						this.serviceKey = this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry());
						this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry()).Close();
						this.baseKey64.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry(TcpDriverConfig.RuntimeRights)).Close();
					}
				}
				else
				{
					this.baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
					if (this.mode == TcpDriverConfig.Mode.ReadOnly)
					{
						this.serviceKey = this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, TcpDriverConfig.SetSecurityRegistry());
					}
					else
					{
						this.serviceKey = this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry());
						this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry()).Close();
						this.baseKey32.CreateSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry(TcpDriverConfig.RuntimeRights)).Close();
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				this.serviceKey = null;
				TcpDriverConfig.TraceTcpConfig(string.Format("Exception : fails to create LOCAL_MACHINE KEY {0}", ex.Message));
				this.baseKey32 = null;
				this.baseKey64 = null;
				return false;
			}
		}

		public string[] DeviceNames
		{
			get
			{
				RegistryKey registryKey = null;
				try
				{
					if (this.baseKey64 != null)
					{
						registryKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree);
					}
					else if (this.baseKey32 != null)
					{
						registryKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
					}
					using (registryKey)
						return registryKey.GetSubKeyNames();
				}
				catch (Exception ex)
				{
					registryKey = null;
					TcpDriverConfig.TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DeviceNames {0}", ex.Message));
				}
				return null;
			}
		}

		public RegistryKey DeviceKey(string deviceName, TcpDriverConfig.Mode mode)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				if (mode == TcpDriverConfig.Mode.ReadOnly && registryKey != null)
				{
					using (RegistryKey parentKey = registryKey)
						registryKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
				}
				else
				{
					if (registryKey != null)
					{
						using (RegistryKey parentKey = registryKey)
							registryKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
					}
				}
				return registryKey;
			}
			catch (Exception ex)
			{
				registryKey = null;
				TcpDriverConfig.TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DeviceKey {0} {1}", deviceName, ex.Message));
				return null;
			}
		}

		public RegistryKey DeviceKey(string deviceName)
		{
			return this.DeviceKey(deviceName, this.mode);
		}

		public string EnumDeviceKey(string deviceName)
		{
			RegistryKey registryKey = null;
			RegistryKey registryKey2 = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Devices", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				if (registryKey != null)
				{
					string[] subKeyNames = registryKey.GetSubKeyNames();
					for (int i = 0; i < subKeyNames.Length; i++)
					{
						string name = subKeyNames[i];
						registryKey2 = registryKey.OpenSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
						if (registryKey2 != null)
						{
							string driverId = registryKey2.GetValue("DriverId").ToString();
							if (deviceName.Equals(driverId))
							{
								string text = registryKey2.GetValue("DeviceName", "").ToString();
								registryKey2.Close();
								registryKey.Close();
								return name + "@" + text;
							}
							registryKey2.Close();
						}
					}
					registryKey.Close();
				}
				return "unknown";
			}
			catch (Exception ex)
			{
				registryKey = null;
				TcpDriverConfig.TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DeviceKey {0} {1}", deviceName, ex.Message));
				return null;
			}
		}

		public RegistryKey RuntimeKey(string deviceName, TcpDriverConfig.Mode mode)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray\\Runtime", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				if (mode == TcpDriverConfig.Mode.ReadOnly && registryKey != null)
				{
					using (RegistryKey parentKey = registryKey)
						registryKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
				}
				else
				{
					if (registryKey != null)
					{
						using (RegistryKey parentKey = registryKey)
							registryKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
					}
				}
				return registryKey;
			}
			catch (Exception ex)
			{
				registryKey = null;
				TcpDriverConfig.TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE RuntimeKey {0}", ex.Message));
				return null;
			}
		}

		public RegistryKey RuntimeKey(string deviceName)
		{
			return this.RuntimeKey(deviceName, this.mode);
		}

		public RegistryKey DebugKey(TcpDriverConfig.Mode mode)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
				}
				return registryKey;
			}
			catch (Exception ex)
			{
				registryKey = null;
				TcpDriverConfig.TraceTcpConfig(string.Format("Exception : fails to open LOCAL_MACHINE DebugKey {0}", ex.Message));
				return null;
			}
		}

		public RegistryKey DebugKey()
		{
			return this.DebugKey(this.mode);
		}

		public bool Valid
		{
			get
			{
				return this.baseKey64 != null  || this.baseKey32 != null;
			}
		}

		public bool InstallDevice(string DeviceName, string HostName, string FriendlyName, string DriverId)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey(TcpDriverConfig._ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey(TcpDriverConfig._ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (registryKey != null)
				{
					RegistryKey registryKey2 = registryKey.CreateSubKey(DeviceName, RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry());
					if (registryKey2 != null)
					{
						registryKey2.SetValue("HostName", HostName, RegistryValueKind.String);
						registryKey2.SetValue("TcpPort", 3999, RegistryValueKind.DWord);
						registryKey2.SetValue("FriendlyName", FriendlyName, RegistryValueKind.String);
						registryKey2.SetValue("SecureMode", 0, RegistryValueKind.DWord);
						registryKey2.SetValue("DriverId", DriverId, RegistryValueKind.String);
						registryKey2.Close();
						registryKey.Close();
						return true;
					}
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				TcpDriverConfig.TraceTcpConfig(string.Format("UninstallDevice : {0}", ex.Message));
			}
			return false;
		}

		public bool InstallDevice(string DeviceName, string[] SlotNames, string DriverId, string Instance)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey(TcpDriverConfig._ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey(TcpDriverConfig._ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (registryKey != null)
				{
					RegistryKey registryKey2 = registryKey.CreateSubKey(DriverId, RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry());
					if (registryKey2 != null)
					{
						registryKey2.SetValue("DeviceName", DeviceName, RegistryValueKind.String);
						int num = 0;
						foreach (string value in SlotNames)
						{
							string text = string.Format("SlotName{0}", num);
							registryKey2.SetValue(text, value, RegistryValueKind.String);
							num++;
						}
						registryKey2.SetValue("SecureMode", 0, RegistryValueKind.DWord);
						registryKey2.SetValue("SlotCount", num, RegistryValueKind.DWord);
						registryKey2.SetValue("DriverId", DriverId, RegistryValueKind.String);
						registryKey2.SetValue("Instance", Instance, RegistryValueKind.String);
						registryKey2.SetValue("MinimumScanTime", 1000, RegistryValueKind.DWord);
						registryKey2.SetValue("TimeBeforeNextScan", 100, RegistryValueKind.DWord);
						registryKey2.SetValue("TimerTimeout", 1200, RegistryValueKind.DWord);
						registryKey2.Close();
						registryKey.Close();
						return true;
					}
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				TcpDriverConfig.TraceTcpConfig(string.Format("UninstallDevice : {0}", ex.Message));
			}
			return false;
		}

		public void InstallRuntime(string device_name, string device_address, string instance_driver, string process_id, string device_uuid)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey(TcpDriverConfig._ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, TcpDriverConfig.RuntimeRights);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey(TcpDriverConfig._ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, TcpDriverConfig.RuntimeRights);
				}
				if (registryKey != null)
				{
					RegistryKey registryKey2 = registryKey.CreateSubKey(instance_driver, RegistryKeyPermissionCheck.Default, TcpDriverConfig.SetSecurityRegistry(TcpDriverConfig.RuntimeRights));
					if (registryKey2 != null)
					{
						registryKey2.SetValue("DeviceName", device_name, RegistryValueKind.String);
						registryKey2.SetValue("DeviceAddress", device_address, RegistryValueKind.String);
						registryKey2.SetValue("DeviceUUID", device_uuid, RegistryValueKind.String);
						registryKey2.SetValue("ProcessId", process_id, RegistryValueKind.DWord);
						registryKey2.SetValue("ProbeAfterConnection", 1000, RegistryValueKind.DWord);
						registryKey2.SetValue("ProbeInterval", 100, RegistryValueKind.DWord);
						registryKey2.SetValue("ProbeIdle", 100, RegistryValueKind.DWord);
						registryKey2.SetValue("ProbeBattery", 180, RegistryValueKind.DWord);
						registryKey2.SetValue("WaitAfterWakeUp", 1000, RegistryValueKind.DWord);
						registryKey2.SetValue("EnumInterfaceTimeout", 120, RegistryValueKind.DWord);
						registryKey2.SetValue("BleTimeout", 90000, RegistryValueKind.DWord);
						registryKey2.Close();
					}
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				TcpDriverConfig.TraceTcpConfig(string.Format("InstallRuntime : {0}", ex.Message));
			}
		}

		public bool UninstallDevice(string deviceName)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey(TcpDriverConfig._ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey(TcpDriverConfig._ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (registryKey != null)
				{
					registryKey.DeleteSubKeyTree(deviceName);
					registryKey.Close();
					return true;
				}
			}
			catch (Exception ex)
			{
				TcpDriverConfig.TraceTcpConfig(string.Format("UninstallDevice : {0}", ex.Message));
			}
			return false;
		}

		public void UninstallRuntime(string deviceName)
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey(TcpDriverConfig._ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, TcpDriverConfig.RuntimeRights);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey(TcpDriverConfig._ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, TcpDriverConfig.RuntimeRights);
				}
				if (registryKey != null)
				{
					registryKey.DeleteSubKeyTree(deviceName);
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				TcpDriverConfig.TraceTcpConfig(string.Format("UninstallRuntime : {0}", ex.Message));
			}
		}

		public void InstallDebug()
		{
			RegistryKey registryKey = null;
			try
			{
				if (this.baseKey64 != null)
				{
					registryKey = this.baseKey64.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				else if (this.baseKey32 != null)
				{
					registryKey = this.baseKey32.OpenSubKey("Software\\VeldaNix\\DrariLioTcpTray", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				if (registryKey != null)
				{
					if ((string)registryKey.GetValue("IPSysLog", "null") == "null")
					{
						registryKey.SetValue("IPSysLog", "0.0.0.0", RegistryValueKind.String);
						registryKey.SetValue("debugCode", 3, RegistryValueKind.DWord);
					}
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				TcpDriverConfig.TraceTcpConfig(string.Format("InstallDebug : {0}", ex.Message));
			}
		}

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
