/*
 * Stores and reads the bridge's settings in a key under HKEY_LOCAL_MACHINE. The key has a Devices
 * subkey for installed device entries and a Runtime subkey for per-instance connection values. The
 * debug values sit on the root key itself. Create must run first: it opens the 64-bit or 32-bit
 * registry view, chosen by the OS bitness, and keeps the base key in baseKey64 or baseKey32. Every
 * later method works through whichever of the two is non-null, and returns null, false or nothing
 * when neither is set. The nested DeviceConfig, DeviceRuntime and DebugConfig classes each hold
 * one key opened through these methods and expose its values as typed properties with defaults for
 * absent values.
 */
using System;
using Microsoft.Win32;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security.Principal;

namespace daldaVan.Config
{
	/// <summary>
	/// Holds the mode chosen at construction. Per-key access is derived from it: ReadOnly opens
	/// entries for reading, and ReadWrite creates the subkeys and opens entries with full control.
	/// </summary>
	public class BleDriverConfig
	{
        public const string _ServiceConfigKey = @"Software\\VeldaNix\\DrariLioBleTray";
        public const string _ServiceConfigDevicesSubKey = "Devices";
        public const string _ServiceConfigRuntimeSubKey = "Runtime";

        /// <summary>
        /// Full paths relative to HKEY_LOCAL_MACHINE. They are used with both registry views, so
        /// the 32-bit branch opens the same paths in the 32-bit view.
        /// </summary>
        public const string _ServiceConfigDevicesSubKey64 = @"Software\\VeldaNix\\DrariLioBleTray\\Devices";
        public const string _ServiceConfigRuntimeSubKey64 = @"Software\\VeldaNix\\DrariLioBleTray\\Runtime";
        /// <summary>
        /// Same path as _ServiceConfigKey, so debug values are read from and written to the root
        /// key rather than a subkey.
        /// </summary>
        public const string _ServiceConfigDebugSubKey64 = @"Software\\VeldaNix\\DrariLioBleTray";
        
        private bool is64bit = false;
        private Mode mode;
        private RegistryKey serviceKey;
        /// <summary>
        /// At most one of these is set, and only after a successful Create. Both null means the
        /// object is unusable and Valid is false.
        /// </summary>
        private RegistryKey baseKey64 = null;
        private RegistryKey baseKey32 = null;

		/// <summary>
		/// Opens nothing in the registry. Only the view to use later is decided here, from the OS
		/// bitness.
		/// </summary>
		public BleDriverConfig(Mode mode)
		{
            this.mode = mode;

            is64bit = AppUtils.Is64BitOperatingSystem();

            baseKey32 = null;
            baseKey64 = null;
		}

        private static void TraceBleConfig(string message)
        {
            Logger.Trace("[BLECONFIG]: {0} ...", message);
        }
        /// <summary>
        /// SYSTEM and the administrators get full control, everyone the given rights: read for the
        /// settings and the devices, which the installer writes, RuntimeRights for the Runtime
        /// entries, which the bridge writes and removes as the user who runs it.
        /// </summary>
        private static RegistrySecurity SetSecurityRegistry(RegistryRights rights = RegistryRights.ReadKey)
        {
            RegistrySecurity regSecurity = new RegistrySecurity();
            // WorldSid is the Everyone group. With ObjectInherit and ContainerInherit, every rule
            // added here also reaches subkeys created later under the key it is applied to. The
            // rules take effect only where CreateSubKey makes a new key.
            SecurityIdentifier securiyIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            regSecurity.AddAccessRule(new RegistryAccessRule(securiyIdentifier, 
                rights,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
            regSecurity.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                RegistryRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
            regSecurity.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                RegistryRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
            return regSecurity;
        }

        /// <summary>
        /// Lets any user read, write and delete Runtime entries. It is used both as the ACL granted
        /// on the Runtime key and as the access requested when opening it.
        /// </summary>
        private const RegistryRights RuntimeRights = RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.Delete;

        /// <summary>
        /// Opens HKEY_LOCAL_MACHINE in the chosen view and creates or opens the root key. In
        /// ReadWrite mode it also creates or opens the Devices and Runtime subkeys, giving Runtime
        /// the wider RuntimeRights ACL. Creating keys under HKEY_LOCAL_MACHINE normally needs
        /// administrator rights. Any failure is traced, and the method returns false with both base
        /// keys cleared.
        /// </summary>
        public bool Create()
        {
            try
            {
                if (is64bit)
                {
                    baseKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                    // ReadOnly mode still creates the root key when it is absent, but requests
                    // only read checks on the subtree, and it never creates Devices or Runtime.
                    if (mode == Mode.ReadOnly)
                    {
                        serviceKey = baseKey64.CreateSubKey(_ServiceConfigKey, RegistryKeyPermissionCheck.ReadSubTree, SetSecurityRegistry());
                    }
                    else
                    {
                        serviceKey = baseKey64.CreateSubKey(_ServiceConfigKey, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());

                        RegistryKey subKey = null;
                        subKey = baseKey64.CreateSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
                        // The subkeys are closed right away. Later methods reopen them by path
                        // from the base key when needed.
                        subKey.Close();
                        subKey = null;
                        subKey = baseKey64.CreateSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.Default, SetSecurityRegistry(RuntimeRights));
                        subKey.Close();
                        subKey = null;
                    }
                }
                else
                {
                    baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                    if (mode == Mode.ReadOnly)
                    {
                        serviceKey = baseKey32.CreateSubKey(_ServiceConfigKey, RegistryKeyPermissionCheck.ReadSubTree, SetSecurityRegistry());
                    }
                    else
                    {
                        serviceKey = baseKey32.CreateSubKey(_ServiceConfigKey, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());

                        RegistryKey subKey = null;
                        subKey = baseKey32.CreateSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
                        subKey.Close();
                        subKey = null;
                        subKey = baseKey32.CreateSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.Default, SetSecurityRegistry(RuntimeRights));
                        subKey.Close();
                        subKey = null;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Clearing the base keys after a partial success makes Valid false and sends every
                // later method down its null-result path.
                serviceKey = null;
                TraceBleConfig(String.Format("Exception : fails to create LOCAL_MACHINE KEY {0}", ex.Message));
                baseKey32 = null;
                baseKey64 = null;
                return false;
            }
        }

        /// <summary>
        /// Lists the subkey names under Devices. When Create has not succeeded, or the Devices key
        /// is absent, deviceKey is null, and the resulting exception is caught so the getter
        /// returns null.
        /// </summary>
        public string[] DeviceNames
        {
            get
            {
                RegistryKey deviceKey = null;
                try
                {
                    if (baseKey64 != null)
                    {
                        deviceKey = baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadSubTree);
                    }
                    else if (baseKey32 != null)
                    {
                        deviceKey = baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                    }
                    using (deviceKey)
                        return deviceKey.GetSubKeyNames();
                }
                catch (Exception ex)
                {
                    deviceKey = null;
                    TraceBleConfig(String.Format("Exception : fails to open LOCAL_MACHINE DeviceNames {0}", ex.Message));
                    return null;
                }
            }
        }

        /// <summary>
        /// Opens Devices for reading, then opens the named entry beneath it: read access in
        /// ReadOnly mode, full control in ReadWrite mode. The parent is disposed as soon as the
        /// child is open. The result is null when the entry is absent or the open fails, and the
        /// caller owns the returned key and must close it.
        /// </summary>
        public RegistryKey DeviceKey(string deviceName, Mode mode)
        {
            RegistryKey deviceKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    deviceKey = baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                else if (baseKey32 != null)
                {
                    deviceKey = baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                if (mode == Mode.ReadOnly && deviceKey != null)
                {
                    using (RegistryKey parentKey = deviceKey)
                        deviceKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                }
                else if (deviceKey != null)
                {
                    using (RegistryKey parentKey = deviceKey)
                        deviceKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                return deviceKey;
            }
            catch (Exception ex)
            {
                deviceKey = null;
                TraceBleConfig(String.Format("Exception : fails to open LOCAL_MACHINE DeviceKey {0} {1}", deviceName, ex.Message));
                return null;
            }
        }

        public RegistryKey DeviceKey(string deviceName)
        {
            return DeviceKey(deviceName, mode);
        }

        /// <summary>
        /// Scans every Devices entry for one whose DriverId value equals deviceName. It returns
        /// "subkeyName@DeviceNameValue": an entry "K1" with DriverId "d1" and DeviceName "Pad"
        /// gives "K1@Pad" for EnumDeviceKey("d1"). It returns "unknown" when no entry matches and
        /// null when an exception is caught.
        /// </summary>
        public string EnumDeviceKey(string deviceName)
        {
            RegistryKey deviceKey = null;
            RegistryKey subDeviceKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    deviceKey = baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                else if (baseKey32 != null)
                {
                    deviceKey = baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                if (deviceKey != null)
                {
                    foreach (String keyName in deviceKey.GetSubKeyNames())
                    {                        
                        subDeviceKey = deviceKey.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                        if (subDeviceKey != null)
                        {
                            // An entry without a DriverId value makes GetValue return null, and
                            // ToString then throws. That ends the scan through the catch block
                            // with a null result.
                            if (deviceName.Equals(subDeviceKey.GetValue("DriverId").ToString()))
                            {
                                string deviceNameValue = subDeviceKey.GetValue("DeviceName", "").ToString();
                                subDeviceKey.Close();
                                deviceKey.Close();
                                return keyName + "@" + deviceNameValue;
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
                TraceBleConfig(String.Format("Exception : fails to open LOCAL_MACHINE DeviceKey {0} {1}", deviceName, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Same two-step open as DeviceKey, applied to the Runtime entry named deviceName. The
        /// caller owns the returned key.
        /// </summary>
        public RegistryKey RuntimeKey(string deviceName, Mode mode)
        {
            RegistryKey runtimeKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    runtimeKey = baseKey64.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                else if (baseKey32 != null)
                {
                    runtimeKey = baseKey32.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                if (mode == Mode.ReadOnly && runtimeKey != null)
                {
                    using (RegistryKey parentKey = runtimeKey)
                        runtimeKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                }
                else if (runtimeKey != null)
                {
                    using (RegistryKey parentKey = runtimeKey)
                        runtimeKey = parentKey.OpenSubKey(deviceName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                return runtimeKey;
            }
            catch (Exception ex)
            {
                runtimeKey = null;
                TraceBleConfig(String.Format("Exception : fails to open LOCAL_MACHINE RuntimeKey {0}", ex.Message));
                return null;
            }
        }

        public RegistryKey RuntimeKey(string deviceName)
        {
            return RuntimeKey(deviceName, mode);
        }

        /// <summary>
        /// Returns the root key opened for reading in either registry view, or null when Create has
        /// not succeeded.
        /// </summary>
        public RegistryKey DebugKey(Mode mode)
        {
            RegistryKey debugKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    debugKey = baseKey64.OpenSubKey(_ServiceConfigDebugSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                else if (baseKey32 != null)
                {
                    debugKey = baseKey32.OpenSubKey(_ServiceConfigDebugSubKey64, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
                }
                return debugKey;
            }
            catch (Exception ex)
            {
                debugKey = null;
                TraceBleConfig(String.Format("Exception : fails to open LOCAL_MACHINE DebugKey {0}", ex.Message));
                return null;
            }
        }

        public RegistryKey DebugKey()
        {
            return DebugKey(mode);
        }

        /// <summary>
        /// True exactly when Create succeeded in either registry view.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (baseKey64 != null)
                {
                    return true;
                }
                else if (baseKey32 != null)
                {
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Writes a host-style entry under Devices, named DeviceName, with a fixed TcpPort of 3999
        /// and SecureMode 0. It needs full control on Devices and returns false on any failure.
        /// </summary>
        public bool InstallDevice(string DeviceName, string HostName, string FriendlyName, string DriverId)
        {
            RegistryKey deviceKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    deviceKey = baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                else if (baseKey32 != null)
                {
                    deviceKey = baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                if (deviceKey != null)
                {
                    // The entry gets the read-for-everyone ACL, so writing it again later needs
                    // administrator or SYSTEM rights.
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
                TraceBleConfig(String.Format("UninstallDevice : {0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Writes a slot-style entry under Devices. The entry is named by DriverId, and the same
        /// string is stored as its DriverId value, which is the value EnumDeviceKey matches on. It
        /// returns true only after every value is written.
        /// </summary>
        public bool InstallDevice(string DeviceName, string[] SlotNames, string DriverId, string Instance)
        {
            RegistryKey deviceKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    deviceKey = baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                else if (baseKey32 != null)
                {
                    deviceKey = baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                if (deviceKey != null )
                {
                    RegistryKey subKey = deviceKey.CreateSubKey(DriverId, RegistryKeyPermissionCheck.Default, SetSecurityRegistry());
                    if (subKey != null )
                    {
                        subKey.SetValue("DeviceName", DeviceName, RegistryValueKind.String);
                        int i = 0;
                        // Slot names are stored as SlotName0, SlotName1 and so on, in array order.
                        // For example, {"A","B"} writes SlotName0="A" and SlotName1="B" and leaves
                        // i at 2 for SlotCount. DeviceConfig reads back only SlotName0 to
                        // SlotName7.
                        foreach (string SlotName in SlotNames)
                        {
                            subKey.SetValue(string.Format("SlotName{0}", i), SlotName, RegistryValueKind.String);
                            i += 1;
                        }
                        subKey.SetValue("SecureMode", 0, RegistryValueKind.DWord);
                        subKey.SetValue("SlotCount", i, RegistryValueKind.DWord);
                        subKey.SetValue("DriverId", DriverId, RegistryValueKind.String);
                        subKey.SetValue("Instance", Instance, RegistryValueKind.String);
                        // These fixed timing values are the same numbers DeviceConfig falls back
                        // to when a value is absent.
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
                TraceBleConfig(String.Format("UninstallDevice : {0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Creates or updates the Runtime entry named instance_driver with the device identity, the
        /// process id and fixed probe timings. Failures are only traced, and the caller gets no
        /// result.
        /// </summary>
        public void InstallRuntime(string device_name, string device_address, string instance_driver,
                                   string process_id, string device_uuid)
        {
            RegistryKey runtimeKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    runtimeKey = baseKey64.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
                }
                else if (baseKey32 != null)
                {
                    runtimeKey = baseKey32.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
                }
                if (runtimeKey != null)
                {
                    // The RuntimeRights ACL on the new entry lets the non-administrator user who
                    // runs the bridge update or remove it later.
                    RegistryKey subKey = runtimeKey.CreateSubKey(instance_driver, RegistryKeyPermissionCheck.Default, SetSecurityRegistry(RuntimeRights));
                    if (subKey != null)
                    {
                        subKey.SetValue("DeviceName", device_name, RegistryValueKind.String);
                        subKey.SetValue("DeviceAddress", device_address, RegistryValueKind.String);
                        subKey.SetValue("DeviceUUID", device_uuid, RegistryValueKind.String);
                        // A DWord value of string type has to parse as an integer. Text that does
                        // not parse makes SetValue throw, so only the three values above are
                        // stored, and the exception is traced.
                        subKey.SetValue("ProcessId", process_id, RegistryValueKind.DWord);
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
                TraceBleConfig(String.Format("InstallRuntime : {0}", ex.Message));
            }
        }

        /// <summary>
        /// Removes the named entry and everything under it from Devices. DeleteSubKeyTree throws
        /// when the entry does not exist, which here ends as a traced false.
        /// </summary>
        public bool UninstallDevice(string deviceName)
        {
            RegistryKey deviceKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    deviceKey = baseKey64.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                else if (baseKey32 != null)
                {
                    deviceKey = baseKey32.OpenSubKey(_ServiceConfigDevicesSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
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
                TraceBleConfig(String.Format("UninstallDevice : {0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Removes the named Runtime entry and its subtree. An absent entry or a failed open is
        /// only traced.
        /// </summary>
        public void UninstallRuntime(string deviceName)
        {
            RegistryKey runtimeKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    runtimeKey = baseKey64.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
                }
                else if (baseKey32 != null)
                {
                    runtimeKey = baseKey32.OpenSubKey(_ServiceConfigRuntimeSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RuntimeRights);
                }
                if (runtimeKey != null)
                {
                    runtimeKey.DeleteSubKeyTree(deviceName);
                    runtimeKey.Close();
                }
            }
            catch (Exception ex)
            {
                TraceBleConfig(String.Format("UninstallRuntime : {0}", ex.Message));
            }
        }

        /// <summary>
        /// Seeds the debug values on the root key the first time. Because of the check on IPSysLog,
        /// values that already exist are never overwritten.
        /// </summary>
        public void InstallDebug()
        {
            RegistryKey debugKey = null;
            try
            {
                if (baseKey64 != null)
                {
                    debugKey = baseKey64.OpenSubKey(_ServiceConfigDebugSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                else if (baseKey32 != null)
                {
                    debugKey = baseKey32.OpenSubKey(_ServiceConfigDebugSubKey64, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                }
                if (debugKey != null)
                {
                    // The text "null" serves as the default, meaning IPSysLog is absent. Only then
                    // are IPSysLog and debugCode written, together.
                    if ((string)debugKey.GetValue("IPSysLog", "null") == "null")
                    {
                        debugKey.SetValue("IPSysLog", "0.0.0.0", RegistryValueKind.String);
                        debugKey.SetValue("debugCode", 0x3, RegistryValueKind.DWord);
                    }
                    debugKey.Close();
                }
            }
            catch (Exception ex)
            {
                TraceBleConfig(String.Format("InstallDebug : {0}", ex.Message));
            }
        }

        public object LocalMachine { get; private set; }

        /// <summary>
        /// Chooses the access used by Create, DeviceKey and RuntimeKey.
        /// </summary>
        public enum Mode
        {
            ReadOnly = 0,
            ReadWrite = 1,
        }

        /// <summary>
        /// Wraps one Devices entry, opened once at construction with the parent's mode. If the
        /// entry is absent, deviceKey is null and every property access throws. The setters need a
        /// parent in ReadWrite mode, because ReadOnly opens the entry for reading only.
        /// </summary>
        public class DeviceConfig
        {
            private BleDriverConfig parentServiceConfig;
            private RegistryKey deviceKey;
            private string       deviceName;

            public DeviceConfig(BleDriverConfig parentServiceConfig, string deviceName)
            {
                this.parentServiceConfig = parentServiceConfig;
                deviceKey = parentServiceConfig.DeviceKey(deviceName);
                this.deviceName = deviceName;
            }

            public RegistryKey GetDeviceKey()
            {
                // Returns the wrapped key itself, so calls made through it act on the same open
                // key as this object.
                return this.deviceKey; 
            }

            public string Name
            {
                get
                {
                    return deviceName;
                }
            }

            public string DeviceName
            {
                set
                {
                    deviceKey.SetValue("DeviceName", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)deviceKey.GetValue("DeviceName", "");
                }
            }
            
            public string DriverID
            {
                set
                {
                    deviceKey.SetValue("DriverId", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)deviceKey.GetValue("DriverId", "");
                }
            }

            public string Instance
            {
                set
                {
                    deviceKey.SetValue("Instance", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)deviceKey.GetValue("Instance", "");
                }
            }

            public int SlotCount
            {
                get
                {                    
                    // Defaults to 1 when absent. The stored DWord goes through Convert.ToUInt32
                    // and is then cast to int.
                    return (int)Convert.ToUInt32(deviceKey.GetValue("SlotCount", 1));
                }
            }

            /// <summary>
            /// Each SlotNameN property reads one fixed value name and returns an empty string when
            /// that slot was not written.
            /// </summary>
            public string SlotName0
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName0", "");
                }
            }

            public string SlotName1
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName1", "");
                }
            }

            public string SlotName2
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName2", "");
                }
            }

            public string SlotName3
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName3", "");
                }
            }

            public string SlotName4
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName4", "");
                }
            }

            public string SlotName5
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName5", "");
                }
            }

            public string SlotName6
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName6", "");
                }
            }

            public string SlotName7
            {
                get
                {
                    return (string)deviceKey.GetValue("SlotName7", "");
                }
            }

            /// <summary>
            /// Defaults match the numbers written by the slot-style InstallDevice.
            /// </summary>
            public int MinimumScanTime
            {
                get
                {
                    return (int)Convert.ToUInt32(deviceKey.GetValue("MinimumScanTime", 1000));
                }
            }

            public int TimeBeforeNextScan
            {
                get
                {
                    return (int)Convert.ToUInt32(deviceKey.GetValue("TimeBeforeNextScan", 100));
                }
            }

            public int TimerTimeout
            {
                get
                {
                    return (int)Convert.ToUInt32(deviceKey.GetValue("TimerTimeout", 1200));
                }
            }
        }

        /// <summary>
        /// Wraps one Runtime entry, opened at construction with the parent's mode. A null
        /// runtimeKey makes every property throw. The key is a public field, so callers can also
        /// reach it directly.
        /// </summary>
        public class DeviceRuntime
        {
            private BleDriverConfig parentServiceConfig;
            public RegistryKey runtimeKey;
            private string deviceName;

            public DeviceRuntime(BleDriverConfig parentServiceConfig, string deviceName)
            {
                this.parentServiceConfig = parentServiceConfig;
                runtimeKey = parentServiceConfig.RuntimeKey(deviceName);
                this.deviceName = deviceName;
            }

            public string DeviceAddress
            {
                set
                {
                    runtimeKey.SetValue("DeviceAddress", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)runtimeKey.GetValue("DeviceAddress", "");
                }
            }

            public string DeviceUUID
            {
                set
                {
                    runtimeKey.SetValue("DeviceUUID", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)runtimeKey.GetValue("DeviceUUID", "");
                }
            }

            /// <summary>
            /// Reads and writes the "Instance" value, not a value named DriverId.
            /// </summary>
            public string DriverID
            {
                set
                {
                    runtimeKey.SetValue("Instance", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)runtimeKey.GetValue("Instance", "");
                }
            }

            /// <summary>
            /// The fallback of 100 applies only when the value is absent. Entries written by
            /// InstallRuntime hold 1000.
            /// </summary>
            public int ProbeAfterConnection
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("ProbeAfterConnection", 100));
                }
            }

            public int ProbeInterval
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("ProbeInterval", 100));
                }
            }

            public int ProbeIdle
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("ProbeIdle", 100));
                }
            }

            public int EnumInterfaceTimeout
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("EnumInterfaceTimeout", 120));
                }
            }

            public int WaitAfterWakeUp
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("WaitAfterWakeUp", 1000));
                }
            }

            /// <summary>
            /// Reads the ProcessId DWord stored by InstallRuntime, or 0 when absent.
            /// </summary>
            public int ProcessId
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("ProcessId", 0));
                }
            }

            public bool SecureMode
            {
                get
                {
                    // Convert.ToBoolean turns a stored DWord of 0 into false and any other number
                    // into true. An absent value gives false.
                    return Convert.ToBoolean(runtimeKey.GetValue("SecureMode", false));
                }
            }

            /// <summary>
            /// InstallRuntime never writes this value, so it reads as an empty string until
            /// something sets it.
            /// </summary>
            public string LastConnection
            {
                set
                {
                    runtimeKey.SetValue("LastConnection", value, RegistryValueKind.String);
                }

                get
                {
                    return (string)runtimeKey.GetValue("LastConnection", "");
                }
            }

            public int ProbeBattery
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("ProbeBattery", 180));
                }
            }

            public int BleTimeout
            {
                get
                {
                    return (int)Convert.ToUInt32(runtimeKey.GetValue("BleTimeout", 90000));
                }
            }
        }
        /// <summary>
        /// Reads the debug values from the root key opened at construction. A null key, when Create
        /// did not succeed, makes both properties throw.
        /// </summary>
        public class DebugConfig
        {
            private BleDriverConfig parentServiceConfig;
            private RegistryKey debugKey;
            public DebugConfig(BleDriverConfig parentServiceConfig)
            {
                this.parentServiceConfig = parentServiceConfig;
                debugKey = parentServiceConfig.DebugKey();
            }
            public string IPSysLog
            {
                get
                {
                    // Returns the value seeded by InstallDebug, or an empty string when it is
                    // absent.
                    return (string)debugKey.GetValue("IPSysLog", "");
                }
            }
            public int debugCode
            {
                get
                {
                    // Defaults to 0 when absent. InstallDebug seeds it as 3 together with
                    // IPSysLog.
                    return (int)Convert.ToUInt32(debugKey.GetValue("debugCode", 0));
                }
            }

        }
    }
}
