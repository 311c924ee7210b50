/*
 * Connects one Bluetooth LE card reader to a Windows driver instance. Static helpers install, find
 * and remove driver instances by comparing registry driver lists. Other static helpers run
 * blocking or background scans that meet their completion callback at a shared Barrier and keep
 * only devices with a fixed service UUID and name. After SetDeviceAddr, and SetDeviceAuth when a
 * key is used, an instance starts a supervisor thread that scans, creates a BleDevice for the
 * address and waits on an event named after it. Stop, Suspend and the device-off callbacks wake it
 * through that event, and most connection state is static and shared by every object.
 */
using System;
using VeldaNix.Bluetooth;
using daldaVan;
using daldaVan.Config;
using daldaVan.Device;
using daldaVan.Driver;
using DrariLioBle;
using VeldaNix.Bluetooth.BLE;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Management;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static VeldaNix.Bluetooth.BLE.WindowsAdapter;
using VeldaNix.LibCs;
using DrariLioBridge;
using DevconInstaller = DrariLioBridge.Driver.DevconInstaller;

namespace VeldaNix.PCSC.Bridge
{
    /// <summary>
    /// Wraps one reader connection. The static fields below are shared by every instance, while
    /// supervisor_running, the cached device state and core_started belong to each object.
    /// </summary>
    public class BLE : IDisposable
    {
        private string notify_title = "Core Manager";

        /// <summary>
        /// Messages passed to IUserInterface.NotifyUser, by index. 0 is event creation, 1 registry
        /// access, 2 adapter open and 3 first device start, and each of these ends the supervisor
        /// with an error. 4 is sent as info when a later pass cannot start the device and the
        /// supervisor scans again.
        /// </summary>
        private string[] notify_error =
        {
            "Unable to create synchronisation event !!!",
            "Unable to create device runtime registry !!!",
            "No access to the BLE interface !!!",
            "Unable to start the device !!!",
            "Unable to get Bluetooth services"
        };

        /// <summary>
        /// Set by Suspend and cleared by Restart. When true, the supervisor exit path only calls
        /// Stop(false) on the device and skips the battery check, Disconnect and the runtime
        /// registry uninstall.
        /// </summary>
        bool _bSuspend;

        /// <summary>
        /// Codes returned as uint by the static helpers and by Start and Stop. Error_No_Error (0)
        /// means success, and scan outcomes use the Scan_Ble_* values.
        /// </summary>
        public enum BridgeErrorState
        {
            Error_No_Error = 0,
            Error_Parse_Error = 1,
            Error_Reader_Error = 2,
            Error_Card_Error = 3,
            Error_Driver_Error = 4,
            Error_Registry_Error = 5,
            Scan_Ble_No_Error = 6,
            Scan_Ble_Error_Interface = 7,
            Scan_Ble_No_Reader = 8,
            Scan_Ble_No_Compliant_Reader = 9,
            Error_Address_Error = 10,
            Error_Already_Running = 11,
            Error_Ble_Error = 12,
            Error_Event_Error = 13,
            Error_Instance_Error = 14,
            Error_Id_Error = 15,
            Error_LastId_Error = 16,
            Error_Negid_Error = 17,
            Error_Driver_Not_Exist = 18,
            Error_Bridge_Off = 19,
            Error_Bridge_Join = 20
        };

        /// <summary>
        /// Supervisor lifecycle seen through GetSupervisorState and OnBridgeStateChange: OFF before
        /// start and after exit, SCAN while looking for the device, RUN once it started, and ERROR
        /// when setup failed and the thread returned.
        /// </summary>
        public enum BridgeState
        {
            OFF = 0,
            SCAN = 1,
            RUN = 2,
            ERROR = 3
        };

        /// <summary>
        /// Static, so constructing any BLE overwrites the instance number seen by all of them.
        /// Restart and Suspend also rewrite it from registry entries.
        /// </summary>
        private static uint _instance_number;
        /// <summary>
        /// Address of the selected reader. It names the close event and is compared, as a string,
        /// against scan results and registry entries.
        /// </summary>
        private static BluetoothAddress _bt_address;
        /// <summary>
        /// Primary service UUID string of the matched device, set by the supervisor when it finds
        /// the address.
        /// </summary>
        private static string _bt_uuid;

        /// <summary>
        /// Security parameters handed to each new BleDevice. They are null after construction until
        /// SetDeviceAuth runs, so a device created before that receives null.
        /// </summary>
        private static SecureConnectionParameters _secure;

        /// <summary>
        /// Every trace line in this class goes through here and gets the '[BLE]: ' prefix and a
        /// trailing ' ...'.
        /// </summary>
        private static void TraceBle(string message)
        {
            Logger.Trace("[BLE]: {0} ...", message);
        }

        // --------------------------------------//
        // --------------------------------------//
        //      restart needed    //
        // --------------------------------------//
        // --------------------------------------//
        /**
  * \fn static public bool IsRestartNeeded(out string address, out uint instance)
  * \~english \brief Check when a driver must be restarted
  * \param[out] address : address of the device
  * \param[out] instance : instance of the driver
  * \return true if the driver has to be restarted
  */
        static public bool IsRestartNeeded(out string address, out uint instance)
        {
            // The outputs default to an empty address and instance 0, which callers see whenever
            // false is returned.
            address = "";
            instance = 0;
            try
            {
                List<string> processList = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(processList);
                // Only the first entry that has a '#' in its second field is used, and true is
                // returned on it without looking further.
                foreach (string item in processList)
                {
                    // Each registry entry is split on runs of '@'. Field 0 is taken as the
                    // address, and field 1 must end in '#' followed by the instance digits.
                    string[] parameters = Regex.Split(item, "[@]+");
                    // FuncArgs only feeds the trace line below; nothing in this method runs it.
                    string[] FuncArgs =
                    {
                        String.Format("--device={0}", parameters[0]),
                        "",
                        "run"
                    };
                    string value = "0000";

                    // Example: a second field ending in '#0003' puts position just after the last
                    // '#', Substring yields "0003" and int.Parse gives 3, which is returned as the
                    // instance.
                    int position = parameters[1].LastIndexOf('#');
                    if (position == -1)
                    {
                        continue; // invalid device Id
                    }
                    position++;
                    value = parameters[1].Substring(position);
                    position = int.Parse(value);
                    FuncArgs[1] = string.Format("--instance={0}", position);
                    TraceBle(string.Format("Restart {0} {1}", FuncArgs[0], FuncArgs[1]));
                    address = parameters[0];
                    instance = (uint)position;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // An entry without '@' (so no field 1), non-digit instance text or a registry read
                // failure lands here, so the whole check returns false rather than moving on to
                // the next entry.
                TraceBle("Fails to read process list file : " + ex.Message);
            }
            return false;
        }

        // --------------------------------------//
        // --------------------------------------//
        //     BLE Driver Install    //
        // --------------------------------------//
        // --------------------------------------//
        /**
         * \fn static public bool DriverInstall(string DeviceName, string[] SlotNames, out uint InstanceNumber, out uint ErrorReason)
         * \~english \brief Install an instance of BLE driver 
         * \param[in] DeviceName : display name for the driver
         * \param[in] SlotNames : slot names for the driver
         * \param[out] InstanceNumber the resulting instance number
         * \param[out] ErrorReason the error code
         * \return true if the driver instance is installed
        */
        static public bool DriverInstall(string DeviceName, string[] SlotNames, out uint InstanceNumber, out uint ErrorReason)
        {
            // Finds the new instance by comparing the BLE driver list before and after the
            // install. Install's own result is only checked for being non-empty, and the instance
            // number is read from the entry that appeared.
            TraceBle(String.Format("Installing BLE device {0}", DeviceName));
            // Failure paths leave InstanceNumber at 99; only the success path overwrites it.
            InstanceNumber = 99;
            // An empty name or slot list returns false with ErrorReason Error_No_Error, so callers
            // must go by the bool here.
            if (DeviceName == null || DeviceName.Length == 0)
            {
                TraceBle("Device Name is null or empty");
                ErrorReason = (uint)BridgeErrorState.Error_No_Error;
                return false;
            }
            if (SlotNames == null || SlotNames.Length == 0)
            {
                TraceBle("Slot name is null or empty");
                ErrorReason = (uint)BridgeErrorState.Error_No_Error;
                return false;
            }
            List<string> driversDeviceList = new List<string>();
            // Snapshot taken before the install, compared with driversDeviceListAfter below to
            // find the added instance.
            DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceList, true, false);
            // -------------------------------------//
            // first install driver_BLE
            // get Id (Adapter,reader,Protocol)
            // -------------------------------------//
            // dynamic driver
            TraceBle("Install Windows Driver");
            DevconInstaller StaticDriver = new DevconInstaller(DevconInstaller.eDriverType.BLE);
            if (StaticDriver != null)
            {
                // Install takes fixed arguments plus the slot count, the display name and the slot
                // names. An empty result array is treated as failure.
                if (StaticDriver.Install("0010", SlotNames.Length, 10000, DeviceName, SlotNames).Length == 0)
                {
                    TraceBle("Fails to install static driver");
                    ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                    return false;
                }
            }
            else
            {
                TraceBle("Fails to create static driver");
                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }

            TraceBle("Windows Driver installed  ok");


            // -------------------------------------//
            // second list to detect the new instance
            // -------------------------------------//
            List<string> driversDeviceListAfter = new List<string>();
            DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceListAfter, true, false);
            // update the connexion list
            // get the difference and its instance number
            string lastId;
            // If the list did not grow, no new instance can be identified, and the call fails with
            // Error_Id_Error even though Install returned entries.
            if (driversDeviceListAfter.Count > driversDeviceList.Count)
            {
                if (driversDeviceList.Count > 0)
                {
                    // Default kept when every after-entry already appears in the before list
                    // despite the larger count; it parses to instance 0.
                    lastId = "ROOT#SMARTCARDREADER#0000";
                    for (int i = 0; i < driversDeviceListAfter.Count; i++)
                    {
                        // The first after-entry missing from the before snapshot is taken as the
                        // new one; any further new entries are not looked at.
                        if (!driversDeviceList.Contains(driversDeviceListAfter[i]))
                        {
                            lastId = driversDeviceListAfter[i];
                            break;
                        }
                    }
                }
                else
                {
                    // With no instances listed before, the first listed entry is the new one.
                    lastId = driversDeviceListAfter[0];
                }
            }
            else
            {
                TraceBle("No Driver ID found. ?????");
                ErrorReason = (uint)BridgeErrorState.Error_Id_Error;
                return false;
            }

            // Example: "ROOT#SMARTCARDREADER#0007" leaves "0007" after the last '#', giving
            // InstanceNumber 7. uint.Parse throws on non-digit text, and that exception is not
            // caught in this method.
            int position = lastId.LastIndexOf('#');
            if (position == -1)
            {
                ErrorReason = (uint)BridgeErrorState.Error_LastId_Error;
                return false;
            }
            position++;
            InstanceNumber = uint.Parse(lastId.Substring(position));
            if (InstanceNumber < 0)
            {
                ErrorReason = (uint)BridgeErrorState.Error_Negid_Error;
                return false;
            }
            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            return true;
        }

        // --------------------------------------//
        // --------------------------------------//
        //     BLE Driver Uninstall    //
        // --------------------------------------//
        // --------------------------------------//
        /*
         * \fn static public bool DriverUninstall(uint InstanceNumber, out uint ErrorReason)
         * \~english \brief Uninstall Instance of BLE driver
         * \param[in] InstanceNumber : instance number
         * \param[out] ErrorReason : the error code
         * \return true if the driver instance has been uninstalled
         */
        static public bool DriverUninstall(uint InstanceNumber, out uint ErrorReason)
        {
            // Removes an instance only when its configuration key exists, reading the registry in
            // read-only mode under the id built from the number.
            TraceBle(String.Format("Removing Driver Instance {0}", InstanceNumber));

            BleDriverConfig config = new BleDriverConfig(BleDriverConfig.Mode.ReadOnly);
            if (!config.Create())
            {
                TraceBle(String.Format("BLE instance {0} unable to access registry.", InstanceNumber));
                ErrorReason = (uint)BridgeErrorState.Error_Registry_Error;
                return false;
            }
            // has it set up for bridge ?
            string LocalDriverId = string.Format("ROOT#SMARTCARDREADER#{0:D4}", InstanceNumber);
            BleDriverConfig.DeviceConfig DriverBleConfig = new BleDriverConfig.DeviceConfig(config, LocalDriverId);
            // A missing key is reported as Error_Driver_Error, and Remove is never called.
            if (DriverBleConfig.GetDeviceKey() == null)
            {
                TraceBle("This driver instance does not exist.");
                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }

            DevconInstaller Driver = new DevconInstaller(DevconInstaller.eDriverType.BLE);
            if (Driver != null)
            {
                // The instance to remove comes from the stored DriverID, not from LocalDriverId.
                // No result from Remove is read, so success is reported once it returns.
                Driver.DeviceInstance = DriverBleConfig.DriverID;
                Driver.Remove();
            }
            else
            {
                TraceBle("Fails to create static driver");
                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }
            TraceBle("Windows Driver removed ok");
            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            return true;
        }

        // --------------------------------------//
        // --------------------------------------//
        //     Is BLE Driver Installed    //
        // --------------------------------------//
        // --------------------------------------//
        /*
         * \fn static public bool IsDriverInstalled(uint InstanceNumber, out string DeviceName, out string[] SlotNames)
         * \~english \brief Check when driver is installed
         * \param[in] InstanceNumber to install
         * \param[out] DeviceName BLE device name
         * \param[out] SlotNames slot names of the BLE driver
         * \return true when the the driver instance is installed
         */
        static public bool IsDriverInstalled(uint InstanceNumber, out string DeviceName, out string[] SlotNames)
        {
            // The outputs are reset first; the registry helper fills the name and slots, and its
            // bool is returned unchanged.
            DeviceName = null;
            SlotNames = null;
            return DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, InstanceNumber, out DeviceName, out SlotNames);
        }


        // --------------------------------------//
        // --------------------------------------//
        //           BLE scan        //
        // --------------------------------------//
        // --------------------------------------//
        /*
         * \fn static private bool LoadReaderListBLE(uint DurationMs = 3000)
         * \~english \brief Scan the BLE devices
         * \param[in] DurationMs maximum duration of scan
         * \return true if some reader are available
         */
        static private bool LoadReaderListBLE(uint DurationMs = 3000)
        {
            // Opens the shared adapter and starts an asynchronous scan whose completion,
            // OnBleScanTerminated, meets the caller at ble_scan_barrier. The caller must already
            // have added its own participant.
            bleAdapter = WindowsAdapter.Instance;

            // Reset before each scan so a code from an earlier scan does not survive; the
            // terminate callback overwrites it on the no-reader outcomes.
            scanErrorReason = (uint)BridgeErrorState.Error_No_Error;

            // On open failure no participant is added, so the caller's SignalAndWait finds itself
            // alone and returns at once, with Scan_Ble_Error_Interface recorded.
            if (!bleAdapter.Open())
            {
                // Cannot access the Bluetooth adapter
                TraceBle("No access to the BLE interface!");
                bleAdapter.Close();
                bleAdapter = null;
                scanErrorReason = (uint)BridgeErrorState.Scan_Ble_Error_Interface;
                return false;
            }
            // With the caller's participant this makes two, so the phase ends only when both the
            // caller and the terminate callback have called SignalAndWait.
            ble_scan_barrier.AddParticipant();
            bleAdapter.StartScan(DurationMs, OnBleScanTerminated);
            return true;
        }
        // -------------------------------------//
        // Bluetooth Scan
        // -------------------------------------//
        private void OnBleScanResponse(DeviceInfo deviceInfo)
        {
            try
            {
                TraceBle("Found device " + deviceInfo.Address.ToString());
                string address = deviceInfo.Address.ToString();
                if (deviceInfo.PrimaryServiceUuid != null)
                {
                    TraceBle("\tPrimary service UUID=" + deviceInfo.PrimaryServiceUuid.ToString());
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Compliant devices from the latest scan. OnBleScanTerminated fills it, and the supervisor
        /// reads it to find the selected address. It is cleared at the start of each supervisor
        /// pass and on each non-empty scan result.
        /// </summary>
        static List<DeviceInfo> _deviceInfoList = new List<DeviceInfo>();

        /// <summary>
        /// Writes address@name@uuid@status to the console when the device has the fixed service
        /// UUID. The only caller has already checked the UUID for null and filtered by name.
        /// </summary>
        static private void showBLE(DeviceInfo deviceInfo)
        {
            if (deviceInfo.PrimaryServiceUuid.ToString().Equals("F91C914F-367C-4108-AC3E-3D30CFDD0A1A"))
                Console.WriteLine("{0}@{1}@{2}@{3}", deviceInfo.Address, deviceInfo.Name, deviceInfo.PrimaryServiceUuid, deviceInfo.DeviceStatus);
        }

        /// <summary>
        /// Outcome of the most recent scan, shared by Scan, HiddenScan and the supervisor. Together
        /// with scanFoundDevices and ble_scan_barrier it holds the state of one scan at a time.
        /// </summary>
        static private uint scanErrorReason = (uint)BridgeErrorState.Error_No_Error;
        /// <summary>
        /// Set only when at least one compliant device is found. It stays null otherwise, because
        /// Scan and HiddenScan null it before starting.
        /// </summary>
        static private DeviceInfo[] scanFoundDevices;
        delegate void OnBleScanTerminatedInvoker(DeviceInfo[] deviceInfoList);
        /// <summary>
        /// Scan completion. It keeps devices that have a name, have a primary service UUID equal to
        /// the fixed UUID, and have a name containing one of two fixed substrings. It then records
        /// the result or a no-reader code and releases the waiting caller through the barrier.
        /// </summary>
        static private void OnBleScanTerminated(DeviceInfo[] deviceInfoList)
        {
            try
            {

                // A null list from the adapter maps to Scan_Ble_No_Reader, and an empty array maps
                // to Scan_Ble_No_Compliant_Reader.
                if (deviceInfoList == null)
                {
                    TraceBle("No BLE readers available. Please verify the BLE interface and try again.");
                    scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Reader;
                }
                else if (deviceInfoList.Length > 0)
                {
                    TraceBle("Detected BLE device");
                    // Clearing here drops devices from an earlier scan, so the list reflects only
                    // this result.
                    if (_deviceInfoList != null) _deviceInfoList.Clear();
                    for (int i = 0; i < deviceInfoList.Length; i++)
                    {
                        if (_deviceInfoList != null)
                        {
                            // Filter the BLE devices : selection on service id
                            DeviceInfo device = deviceInfoList[i];
                            // Example: a device with the fixed UUID whose name contains neither
                            // substring is neither kept nor printed. An unnamed device is dropped
                            // before its UUID is compared.
                            if (deviceInfoList[i].Name != null && deviceInfoList[i].PrimaryServiceUuid != null)
                            {
                                if (deviceInfoList[i].PrimaryServiceUuid.ToString().Equals("F91C914F-367C-4108-AC3E-3D30CFDD0A1A"))
                                {
                                    if (deviceInfoList[i].Name.Contains("CalvaRa") || deviceInfoList[i].Name.Contains("VeldaNix"))
                                    {
                                        _deviceInfoList.Add(deviceInfoList[i]);
                                    }
                                    if (device.Name.Contains("CalvaRa") || device.Name.Contains("VeldaNix")) showBLE(device);
                                }
                            }
                        }
                    }
                    if (_deviceInfoList != null)
                    {
                        if (_deviceInfoList.Count > 0)
                        {
                            // Copied into a new array so callers get a snapshot that later clears
                            // of _deviceInfoList do not change.
                            DeviceInfo[] NewdeviceInfoList = new DeviceInfo[_deviceInfoList.Count];
                            for (int i = 0; i < _deviceInfoList.Count; i++)
                            {
                                NewdeviceInfoList[i] = _deviceInfoList[i];
                            }
                            scanFoundDevices = NewdeviceInfoList;
                        }
                        else
                        {
                            TraceBle("No compliant BLE reader found. Please verify that your device is turned ON and not already connected to another host.");
                            scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Compliant_Reader;
                        }
                    }
                    else // No compoliant reader found
                    {
                        TraceBle("No compliant BLE reader found. Please verify that your device is turned ON and not already connected to another host.");
                        scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Compliant_Reader;
                    }
                }
                else // No compoliant reader found
                {
                    TraceBle("No compliant BLE reader found. Please verify that your device is turned ON and not already connected to another host.");
                    scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Compliant_Reader;
                }
                // The callback closes the adapter before it signals the barrier, so the caller
                // resumes with the adapter closed. The supervisor reopens the adapter itself
                // afterwards, and no close from here follows that.
                if (bleAdapter != null) bleAdapter.Close();
                // Signals only while the current phase still counts an unsignalled participant.
                // With the caller's and this callback's participants, this completes the phase and
                // both continue.
                if (ble_scan_barrier.ParticipantsRemaining > 0) ble_scan_barrier.SignalAndWait();
            }
            catch (Exception e)
            {
                TraceBle(string.Format("OnBleScanTerminated {0}", e.Message));
            }
        }

        // -------------------------------------//
        // Public Scan
        // -------------------------------------//
        /**
         * \fn static public bool Scan(uint DurationMs, out VeldaNix.Bluetooth.BLE.DeviceInfo[] FoundDevices, out uint ErrorReason)
         * \~english \brief Scan the devices and returns the list of Bluetooth devices
        * \param DurationMs maximum duration of scan
        * \param FoundDevices list of Bluetooth device available
        * \param ErrorReason reason of error
        * \return true is some devices have been found and no error occurs
        */
        static public bool Scan(uint DurationMs, out DeviceInfo[] FoundDevices, out uint ErrorReason)
        {
            // Blocking scan: it adds the caller's participant, starts the scan and waits at the
            // barrier until the terminate callback signals, then returns what the callback stored.
            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            FoundDevices = null;

            // Cleared so that a failed or empty scan returns null instead of devices from an
            // earlier scan.
            scanFoundDevices = null;

            ble_scan_barrier.AddParticipant();
            TraceBle("BLE scan is running. Please wait");
            LoadReaderListBLE(DurationMs);
            if (ble_scan_barrier.ParticipantsRemaining > 0) ble_scan_barrier.SignalAndWait();
            // After a completed phase, ParticipantsRemaining is back to the full count, for
            // example 2 for caller plus callback. Removing that many returns the barrier to zero
            // participants for the next scan.
            if (ble_scan_barrier.ParticipantsRemaining != 0) ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);

            ErrorReason = scanErrorReason;
            FoundDevices = scanFoundDevices;
            // True only when no error code was recorded; the callback records one for every
            // outcome that lacks a compliant device.
            if (ErrorReason != (uint)BridgeErrorState.Error_No_Error) return false;
            return true;
        }

        // -------------------------------------//
        // Public Scan
        // -------------------------------------//
        static uint asyncScanErrorReason = (uint)BridgeErrorState.Error_No_Error;
        static DeviceInfo[] asyncScanFoundDevices = null;
        /// <summary>
        /// Same sequence as Scan, but the results go to asyncScanErrorReason and
        /// asyncScanFoundDevices for GetAsyncResult. The awaited delay makes the method yield
        /// before the blocking barrier wait.
        /// </summary>
        static async Task<bool> HiddenScan(uint DurationMs)
        {
            // Reset first, so GetAsyncResult read during the scan sees no devices and
            // Error_No_Error until the scan finishes.
            asyncScanErrorReason = (uint)BridgeErrorState.Error_No_Error;
            asyncScanFoundDevices = null;
            scanFoundDevices = null;

            await Task.Delay(10);
            ble_scan_barrier.AddParticipant();
            TraceBle("BLE scan is running. Please wait");
            LoadReaderListBLE(DurationMs);
            if (ble_scan_barrier.ParticipantsRemaining > 0) ble_scan_barrier.SignalAndWait();
            if (ble_scan_barrier.ParticipantsRemaining != 0) ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
            asyncScanErrorReason = scanErrorReason;
            asyncScanFoundDevices = scanFoundDevices;

            if (asyncScanErrorReason != (uint)BridgeErrorState.Error_No_Error) return false;
            return true;
        }
        static public Task<Boolean> ScanAsync(uint DurationMs)
        {
            // Runs HiddenScan on the thread pool. The task's bool mirrors HiddenScan's, and the
            // device list must be read afterwards with GetAsyncResult.
            return Task.Run<Boolean>(() => HiddenScan(DurationMs));
        }

        static public uint GetAsyncResult(out DeviceInfo[] FoundDevices, out uint ErrorReason)
        {
            // Returns whatever the last HiddenScan stored; the error code is both returned and
            // passed out.
            FoundDevices = asyncScanFoundDevices;
            ErrorReason = asyncScanErrorReason;
            return ErrorReason;
        }

        /// <summary>
        /// Shared adapter handle. LoadReaderListBLE opens it for a scan and the supervisor reopens
        /// it for the connection; it is set to null wherever it is closed.
        /// </summary>
        static private Adapter bleAdapter;
        /// <summary>
        /// The connected device, shared by all instances. The forwarding methods below do nothing
        /// while it is null.
        /// </summary>
        static private BleDevice streamDevice = null;

        /// <summary>
        /// Stop and StopA clear it to end the supervisor loop. Start sets it just before starting
        /// the thread, and it also blocks a second Start on the same object.
        /// </summary>
        private volatile bool supervisor_running = false;
        /// <summary>
        /// Set by OnBleIsOff and OnBleErrorConnection before they signal the close event, so the
        /// woken supervisor rescans instead of exiting.
        /// </summary>
        private volatile bool device_off = false;

        /* this flag is set when the core is up and running (or failed) */
        private volatile AutoResetEvent core_started = new AutoResetEvent(false);
        /// <summary>
        /// Written by the supervisor thread and read by Start, StartA, Stop, StopA and
        /// GetSupervisorState.
        /// </summary>
        private volatile BridgeState _BridgeState = BridgeState.OFF;
        /// <summary>
        /// Holds the code that StartA and StopA wrap in a completed task.
        /// </summary>
        private uint _bridge_state_error_code;
        private bool disposed = false;
        private BleDevice.DeviceState _device_state = BleDevice.DeviceState.Missing;
        private BleDevice.BatteryState _battery_state = BleDevice.BatteryState.Unknown;
        /// <summary>
        /// Starts at 101, so any first reported level other than 101 raises
        /// OnDeviceBatteryLevelChange.
        /// </summary>
        private uint _battery_level = 101;
        /// <summary>
        /// Starts with zero participants. Each scan adds the waiter and, if the adapter opened, the
        /// callback; the waiter removes whatever remains afterwards.
        /// </summary>
        static Barrier ble_scan_barrier = new Barrier(0);

        /// <summary>
        /// Must be called before Start, because the address names the supervisor's close event and
        /// selects the device among the scan results.
        /// </summary>
        public void SetDeviceAddr(BluetoothAddress addr)
        {
            _bt_address = addr;
        }
        public BluetoothAddress GetDeviceAddr()
        {
            return _bt_address;
        }

        public string GetDeviceUuid()
        {
            return _bt_uuid;
        }

        public uint GetDeviceDriverInstance()
        {
            return _instance_number;
        }

        public enum AuthMode
        {
            User,
            Admin
        };
        /// <summary>
        /// Builds fresh parameters on each call. The key is copied, so later changes to secretKey
        /// have no effect, and a null secretKey throws at its Length. The supervisor hands _secure
        /// over when it creates a BleDevice, so a call made while running only reaches the next
        /// device created on a rescan.
        /// </summary>
        public void SetDeviceAuth(AuthMode authMode, byte[] secretKey)
        {
            _secure = new SecureConnectionParameters();
            // An AuthMode outside User and Admin leaves KeyIndex at its default.
            if (authMode == AuthMode.User)
            {
                _secure.KeyIndex = SecureConnectionParameters.AuthenticationKeyIndex.User;
            }
            else if (authMode == AuthMode.Admin)
            {
                _secure.KeyIndex = SecureConnectionParameters.AuthenticationKeyIndex.Admin;
            }
            _secure.KeyValue = new byte[secretKey.Length];
            Array.Copy(secretKey, 0, _secure.KeyValue, 0, _secure.KeyValue.Length);


            _secure.AuthMode = SecureConnectionParameters.AuthenticationMode.Aes128;
            _secure.CommMode = SecureConnectionParameters.CommunicationMode.Secure;
        }

        /// <summary>
        /// Overwrites the static instance number and clears the static security parameters for
        /// every instance, so SetDeviceAuth has to follow construction.
        /// </summary>
        public BLE(uint InstanceNumber, IUserInterface inter)
        {
            _instance_number = InstanceNumber;
            _secure = null;
            _bSuspend = false;
            _feedbackMsgToParent = inter;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only core_started is disposed and nulled; the supervisor thread, the adapter and the
        /// device are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (core_started != null)
            {
                core_started.Dispose();
                core_started = null;
            }

            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        ~BLE()
        {
            Dispose(false);
        }

        /// <summary>
        /// Static, so Stop(true) and Join wait for the most recently started supervisor, whichever
        /// instance started it.
        /// </summary>
        static private Thread coreBridgeThread = null;

        public delegate void DeviceStateChange(BleDevice.DeviceState newState);
        public delegate void DeviceBatteryStateChange(BleDevice.BatteryState newBatteryState);
        public delegate void BridgeStateChange(BridgeState value);
        public delegate void DeviceBatteryLevelChange(uint level);

        /// <summary>
        /// These are public delegate fields, not events, and they are invoked on whatever thread
        /// raises the change, such as the supervisor thread for OnBridgeStateChange.
        /// </summary>
        public BridgeStateChange OnBridgeStateChange;
        public DeviceStateChange OnDeviceStateChange;
        public DeviceBatteryStateChange OnDeviceBatteryStateChange;
        public DeviceBatteryLevelChange OnDeviceBatteryLevelChange;
        /// <summary>
        /// Card and control callbacks receive this BLE object, not the BleDevice. Their bool is
        /// passed back to the device, and true is returned when no handler is set.
        /// </summary>
        public delegate bool ExchangeCallback(BLE device, byte slot, byte[] buffer);
        public delegate bool CardMoveCallback(BLE device, byte slot);
        public delegate bool CardPowerCommandCallback(BLE device, byte slot);
        public delegate bool CardPoweredResponseCallback(BLE device, byte slot, byte[] atr);

        public CardMoveCallback OnCardInsert;
        public CardMoveCallback OnCardRemove;
        public ExchangeCallback OnCardCommand;
        public ExchangeCallback OnCardResponse;
        public ExchangeCallback OnControlCommand;
        public ExchangeCallback OnControlResponse;
        public CardPowerCommandCallback OnPowerOnCommand;
        public CardPowerCommandCallback OnPowerOffCommand;
        public CardPoweredResponseCallback OnPowerOnResponse;

        public BridgeState GetSupervisorState()
        {
            return _BridgeState;
        }

        private IUserInterface _feedbackMsgToParent;

        /// <summary>
        /// Supervisor thread body: it creates the close event and registry access, then loops
        /// scanning for _bt_address, connecting when found and waiting on the event. Each setup
        /// failure sets ERROR, signals core_started and returns. A normal exit stops the device and
        /// reports OFF.
        /// </summary>
        private void CoreSupervisorBleProc()
        {
            BleDriverConfig config;
            // Per-instance driver id; for example, instance 2 gives "ROOT#SMARTCARDREADER#0002".
            // It keys both the device configuration and the runtime entry.
            string LocalDriverId = string.Format("ROOT#SMARTCARDREADER#{0:D4}", _instance_number);
            bool devicePresent = false;
            // Turns false after the first successful start. Until then a start failure is fatal;
            // afterwards it only leads to a rescan.
            bool firstScan = true;

            _BridgeState = BridgeState.OFF;

            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "DrariLioBleBridge";
            }

            TraceBle("Core Process");
            TraceBle(String.Format("BLE {0} device background supervisor is ON", _bt_address));

            // The process id is stored with the runtime registry entry below.
            Process currentProcess = Process.GetCurrentProcess();

            // -------------------------------------//
            // create the close event synchro with id
            // -------------------------------------//
            EventWaitHandle closeEvent = NamedEvent.Create(_bt_address.ToString(), false, EventResetMode.AutoReset);
            // The event created above is named after the address string, which lets Stop, StopA
            // and the device callbacks open it by that name. Failing to create it ends the thread
            // before any scan.
            if (closeEvent == null)
            {
                TraceBle("Unable to create synchronisation event");
                
                if (_feedbackMsgToParent != null) _feedbackMsgToParent.NotifyUser(1000,notify_title, notify_error[0],"error");
                supervisor_running = false;
                _BridgeState = BridgeState.ERROR;
                if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);
                TraceBle("CORE ERROR EVENT");
                // Set even on failure, so a Start blocked in WaitOne returns and reads ERROR.
                core_started.Set();
                return;
            }

            // -------------------------------------//
            // open registry
            // -------------------------------------//
            config = new BleDriverConfig(BleDriverConfig.Mode.ReadOnly);
            // Read-only registry access; on failure the event is closed and the thread ends with
            // ERROR.
            if (!config.Create())
            {
                config = null;
                TraceBle("unable to create device runtime registry.");
                closeEvent.Close();
                if (_feedbackMsgToParent != null) _feedbackMsgToParent.NotifyUser(1000,notify_title, notify_error[1], "error");
                supervisor_running = false;
                _BridgeState = BridgeState.ERROR;
                if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);
                TraceBle("CORE ERROR REGISTRY");
                core_started.Set();
                return;
            }
            // Device settings used on every pass: MinimumScanTime, TimeBeforeNextScan and
            // DeviceName.
            BleDriverConfig.DeviceConfig DriverBleConfig = new BleDriverConfig.DeviceConfig(config, LocalDriverId);
            // ---------------------//
            // loop until exiting
            // ---------------------//
            for (; ; )
            {
                // ---------------------//
                // read close event state
                // ---------------------//
                closeEvent.Reset();

                // The Reset above discards signals left from the previous pass, so this flag is
                // what catches a Stop that arrived earlier. A Stop after this check is caught by
                // the wait below, or by this check on the next pass.
                if (!supervisor_running)
                {
                    TraceBle("Exit from core supervisor");
                    break;
                }

                devicePresent = false;

                // -------------------------------------//
                // Reset Barrier
                // -------------------------------------//
                _BridgeState = BridgeState.SCAN;
                if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);

                // Leftover participants from an interrupted scan are removed and the previous
                // results cleared before this pass adds its own participant; the barrier then
                // works as in Scan.
                if (ble_scan_barrier.ParticipantsRemaining != 0) ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
                _deviceInfoList.Clear();
                ble_scan_barrier.AddParticipant();
                LoadReaderListBLE((uint)DriverBleConfig.MinimumScanTime);
                if (ble_scan_barrier.ParticipantsRemaining > 0) ble_scan_barrier.SignalAndWait(); // wait until all participant are ready.
                if (ble_scan_barrier.ParticipantsRemaining != 0) ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
                //
                // Acquire the Bluetooth adapter

                bleAdapter = WindowsAdapter.Instance;
                // The scan callback closed the adapter, so it is reopened here for the connection.
                // Failing to open it is fatal, even on later passes.
                if (!bleAdapter.Open())
                {
                    // Cannot access the Bluetooth adapter
                    TraceBle("No access to the BLE interface!");
                    bleAdapter = null;
                    closeEvent.Close();
                    if (_feedbackMsgToParent != null) _feedbackMsgToParent.NotifyUser(1000,notify_title, notify_error[2], "error");
                    supervisor_running = false;
                    _BridgeState = BridgeState.ERROR;
                    if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);
                    TraceBle("CORE ERROR BLE");
                    core_started.Set();
                    return;
                }
                // Check if the BT address of the selected device matches one in the scan results
                for (int i = 0; i < _deviceInfoList.Count; i++)
                {
                    // Addresses are compared as strings. The first match is used, and the loop
                    // ends after it whether or not the start succeeds.
                    if (_deviceInfoList[i].Address.ToString() == _bt_address.ToString())
                    {
                        // get the device 
                        BluetoothAddress address = new BluetoothAddress((byte[])_deviceInfoList[i].Address);
                        BluetoothUuid primaryService = new BluetoothUuid(_deviceInfoList[i].GetPrimaryServiceUuidString());
                        _bt_uuid = _deviceInfoList[i].GetPrimaryServiceUuidString();
                        // Records the name, address, driver id, this process id and the service
                        // UUID as the runtime entry before the device starts. The entry is removed
                        // on a fatal start failure and on a non-suspended exit.
                        config.InstallRuntime(DriverBleConfig.DeviceName,
                                              _bt_address.ToString(),
                                              LocalDriverId,
                                              currentProcess.Id.ToString(),
                                              _deviceInfoList[i].GetPrimaryServiceUuidString()
                                            );
                        // A new BleDevice replaces streamDevice on every pass that finds the
                        // address, built with runtime and config views of the same driver id.
                        streamDevice = new BleDevice(_bt_address.ToString(),
                                                         new BleDriverConfig.DeviceRuntime(config, LocalDriverId),
                                                         new BleDriverConfig.DeviceConfig(config, LocalDriverId), _feedbackMsgToParent);
                        // Every device event is routed to a private handler of this instance,
                        // which updates cached state or forwards to the public delegates.
                        streamDevice.OnDeviceErrorConnection = OnBleErrorConnection;
                        streamDevice.OnDeviceProcess = OnBleProcess;
                        streamDevice.OnDeviceBattery = OnBleBattery;
                        streamDevice.OnDeviceIsOff = OnBleIsOff;
                        streamDevice.OnDeviceBatteryLevel = OnBleBatteryLevel;
                        streamDevice.OnDeviceCardCommand = OnBleCardCommand;
                        streamDevice.OnDeviceCardResponse = OnBleCardResponse;
                        streamDevice.OnDeviceControlCommand = OnBleControlCommand;
                        streamDevice.OnDeviceControlResponse = OnBleControlResponse;
                        streamDevice.OnDevicePowerOnCommand = OnBlePowerOnCommand;
                        streamDevice.OnDevicePowerOffCommand = OnBlePowerOffCommand;
                        streamDevice.OnDevicePowerOnResponse = OnBlePowerOnResponse;
                        streamDevice.OnDeviceCardInsert = OnBleCardInsert;
                        streamDevice.OnDeviceCardRemove = OnBleCardRemove;
                        // The adapter opened above, the parsed address and UUID, the current
                        // _secure and the matched DeviceInfo are handed over, with bonding off.
                        streamDevice._bleAdapter = bleAdapter;
                        streamDevice._bleAddress = address;
                        streamDevice._blePrimaryService = primaryService;
                        streamDevice._secureConnectionParameters = _secure;
                        streamDevice._useBonding = false;
                        streamDevice._deviceInfo = _deviceInfoList[i];
                        // Cleared before Start so that a device-off signal from the previous
                        // connection is not mistaken for one from this device.
                        device_off = false;
                        if (firstScan)
                        {
                            // First pass: a failed start closes the adapter, removes the runtime
                            // entry and ends the thread with ERROR.
                            if (!streamDevice.Start())
                            {
                                if (bleAdapter != null)
                                {
                                    bleAdapter.Close();
                                    bleAdapter = null;
                                }
                                config.UninstallRuntime(LocalDriverId);
                                supervisor_running = false;
                                _BridgeState = BridgeState.ERROR;
                                if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);
                                TraceBle("unable to start the device.");
                                core_started.Set();
                                closeEvent.Close();
                                if (_feedbackMsgToParent != null) _feedbackMsgToParent.NotifyUser( 1000,notify_title, notify_error[3], "error");
                                return;
                            }
                            devicePresent = true;
                            firstScan = false;
                        }
                        else
                        {
                            // Later passes: a failed start sends info message 4 and falls through
                            // to the not-present path, which scans again.
                            if (!streamDevice.Start())
                            {
                                if (_feedbackMsgToParent != null) _feedbackMsgToParent.NotifyUser(1000,notify_title, notify_error[4], "info");
                                devicePresent = false;
                            }
                            else devicePresent = true;
                        }
                        break;
                    }
                }


                if (!devicePresent)
                {
                    // -------------------------------------//
                    // keep on waiting confirm
                    // -ing each 10 secondes
                    // -------------------------------------//
                    TraceBle("unable to find BT device from scan.");
                    // When the device is not found or not started, the adapter is closed and
                    // core_started is set, so a waiting Start returns, sees SCAN and reports
                    // success. The thread then sleeps TimeBeforeNextScan before the next pass.
                    if (bleAdapter != null)
                    {
                        bleAdapter.Close();
                        bleAdapter = null;
                    }
                    TraceBle("CORE SCAN AGAIN");
                    core_started.Set();
                    Thread.Sleep(DriverBleConfig.TimeBeforeNextScan);
                    continue;
                }
                else
                {
                    // Reached only after a successful start. RUN is published before core_started
                    // is set, so Start reads RUN.
                    _BridgeState = BridgeState.RUN;
                    if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);
                    TraceBle("CORE RUN");

                    // -------------------------------------//
                    // init succefull
                    // -------------------------------------//
                    // signal initialize complete
                    core_started.Set();
                    bool rescan = false;
                    // Blocks on the close event. The loop only repeats when an exception is
                    // caught, because both wake-up outcomes break out.
                    while (supervisor_running == true)
                    {
                        try
                        {
                            if (closeEvent.WaitOne() == true)
                            {
                                // device_off means the device went away: the adapter is closed,
                                // the thread waits TimeBeforeNextScan and the outer loop restarts,
                                // creating a new device if the address is found again. Otherwise
                                // the signal came from a Stop and the thread leaves.
                                if (device_off)
                                {
                                    device_off = false;
                                    if (bleAdapter != null)
                                    {
                                        bleAdapter.Close();
                                        bleAdapter = null;
                                    }
                                    Thread.Sleep(DriverBleConfig.TimeBeforeNextScan);
                                    rescan = true;
                                    break;
                                }
                                else
                                {
                                    TraceBle("CoreSupervisorBleProc: signaled");
                                    break;
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the wait are traced and reported to the user, and
                            // the wait is retried while supervisor_running stays true.
                            if (ex is ThreadInterruptedException)
                            {
                                TraceBle("CoreSupervisorBleProc: Exception " + ex.Message);
                            }
                            else
                            {
                                TraceBle("CoreSupervisorBleProc: Exception " + ex.Message);
                            }

                            if (_feedbackMsgToParent != null) _feedbackMsgToParent.NotifyUser( 1000,notify_title, ex.Message, "error");
                        }
                    }
                    if (rescan) continue;
                    break;
                }
            }
            // stop device
            closeEvent.Close();
            // On a non-suspended exit, an idle device first has its battery checked, then it is
            // stopped with true and disconnected.
            if (streamDevice != null)
            {
                if (!_bSuspend)
                {
                    if (streamDevice.GetDeviceState() == BleDevice.DeviceState.Idle)
                    {
                        streamDevice.CheckBleBattery(true);
                    }
                    streamDevice.Stop(true);
                    streamDevice.Disconnect();
                }
                else streamDevice.Stop(false);
            }
            if (bleAdapter != null)
            {
                bleAdapter.Close();
                bleAdapter = null;
            }
            // The runtime entry survives a Suspend; otherwise it is removed before OFF is
            // published.
            if (!_bSuspend) config.UninstallRuntime(LocalDriverId);
            _BridgeState = BridgeState.OFF;
            if (OnBridgeStateChange != null) OnBridgeStateChange(_BridgeState);
            TraceBle("CoreSupervisorBleProc: exiting");
        }

        /// <summary>
        /// Queries WMI Win32_PnPEntity and decides on the first entity whose Name contains a fixed
        /// substring: it counts as working when Status is OK, Degraded or Pred Fail. No match
        /// returns false, and entities whose Name or Status is missing throw in ToString and are
        /// skipped.
        /// </summary>
        private bool check_driver_instance_status()
        {
            // Read only for the trace line below.
            Version BleVersion = Assembly.GetAssembly(typeof(BLE)).GetName().Version;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Name, Status from Win32_PnPEntity");
            if (searcher != null)
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        string name = queryObj.GetPropertyValue("Name").ToString();
                        string status = queryObj.GetPropertyValue("Status").ToString();

                        // Filter name
                        if (name.Contains("VeldaNix"))
                        {
                            TraceBle(String.Format("Device name: {0}", name));
                            TraceBle(String.Format("This is version {0}.", BleVersion));
                            TraceBle(String.Format("\tStatus: {0}", status));
                            bool working = ((((status == "OK") || (status == "Degraded")) || (status == "Pred Fail")));
                            TraceBle(String.Format("\tWorking ?: {0}", working));
                            return working;
                        }
                    }
                    catch
                    {
                        //abnormal exit
                    }
                }
            }
            return false;
        }

        /**
         * \fn private Task<uint> StartA()
         * \~english \brief Starts thread of BLE supervisor (Private method : async version)
        * \return the error
        */
        private Task<uint> StartA()
        {
            // Task-returning copy of Start's checks and launch. It runs synchronously and wraps
            // the code in a completed task, also storing it in _bridge_state_error_code.
            if (_bt_address == null || _bt_address.ToString().Length == 0)
            {
                TraceBle("BlueTooth address is null or empty");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                return Task.FromResult(_bridge_state_error_code);
            }
            if (_instance_number < 0)
            {
                TraceBle("Driver Instance is negative");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Instance_Error;
                return Task.FromResult(_bridge_state_error_code);
            }
            List<string> driversDeviceList = new List<string>();
            try
            {
                // The check passes when the BLE driver list is non-empty; this instance's own id
                // is not looked up here.
                DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceList, false, false);
                TraceBle("Start : List driver device");
                // An empty list and a disabled driver are both reported as Error_Address_Error,
                // while a registry exception maps to Error_Driver_Error.
                if (driversDeviceList.Count == 0)
                {
                    TraceBle("Start : Driver does not exist");
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                    return Task.FromResult(_bridge_state_error_code);
                }
            }
            catch
            {
                TraceBle("Driver Instance does not exist");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Driver_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            if (!check_driver_instance_status())
            {
                TraceBle("Start : Driver is disabled");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                return Task.FromResult(_bridge_state_error_code);
            }


            // Guards against a second start on this object only. Another BLE object has its own
            // flag but shares the static thread field.
            if (!supervisor_running)
            {
                TraceBle("starting");
                // A start signal left by a later pass of an earlier run is cleared first.
                core_started.Reset();
                // A new Thread replaces the static field on each start. It is a foreground thread,
                // so a running supervisor keeps the process alive until it exits.
                coreBridgeThread = new Thread(CoreSupervisorBleProc);
                supervisor_running = true;
                coreBridgeThread.Start();
                TraceBle("starting wait");
                // Blocks until the supervisor first sets core_started: after a setup failure,
                // after a pass without the device, or on RUN. Example: with the device out of
                // range the state is SCAN, so Error_No_Error is returned while the thread keeps
                // scanning.
                core_started.WaitOne();
                TraceBle("starting done");
                // The state is read once after the wait: SCAN and RUN count as success, and OFF or
                // ERROR give Error_Ble_Error.
                if (_BridgeState == BridgeState.OFF) _bridge_state_error_code = (uint)BridgeErrorState.Error_Ble_Error;
                else if (_BridgeState == BridgeState.SCAN) _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
                else if (_BridgeState == BridgeState.RUN) _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
                else _bridge_state_error_code = (uint)BridgeErrorState.Error_Ble_Error;
            }
            else
            {
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Already_Running;
            }
            TraceBle("StartA end");
            return Task.FromResult(_bridge_state_error_code);
        }

        /**
         * \fn public async Task<uint> StartAsync()
         * \~english \brief Starts thread of BLE supervisor (Public method : async version)
        * \return the error
        */
        public async Task<uint> StartAsync()
        {
            // Runs StartA on the thread pool so the caller does not block in core_started.WaitOne.
            TraceBle("StartAsync request");
            return await Task.Run<uint>(() => StartA());
        }
        /**
         * \fn public uint Start()
         * \~english \brief Starts thread of BLE supervisor (Public method : sync version)
        * \return the error
        */
        public uint Start()
        {
            // Same checks and launch as StartA, but it returns the code directly and leaves
            // _bridge_state_error_code untouched.
            TraceBle("Start request");
            if (_bt_address == null || _bt_address.ToString().Length == 0)
            {
                TraceBle("BlueTooth address is null or empty");
                return (uint)BridgeErrorState.Error_Address_Error;
            }
            if (_instance_number < 0)
            {
                TraceBle("Driver Instance is negative");
                return (uint)BridgeErrorState.Error_Instance_Error;
            }
            List<string> driversDeviceList = new List<string>();
            try
            {
                DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceList, false, false);
                TraceBle("Start : List driver device");
                if (driversDeviceList.Count == 0)
                {
                    TraceBle("Start : Driver does not exist");
                    return (uint)BridgeErrorState.Error_Address_Error;
                }
            }
            catch
            {
                TraceBle("Driver Instance does not exist");
                return (uint)BridgeErrorState.Error_Driver_Error;
            }

            if (!check_driver_instance_status())
            {
                TraceBle("Start : Driver is disabled");
                return (uint)BridgeErrorState.Error_Address_Error;
            }
            if (!supervisor_running)
            {
                TraceBle("starting");
                core_started.Reset();
                coreBridgeThread = new Thread(CoreSupervisorBleProc);
                supervisor_running = true;
                coreBridgeThread.Start();
                TraceBle("starting wait");
                core_started.WaitOne();
                TraceBle("starting done");
                if (_BridgeState == BridgeState.OFF) return (uint)BridgeErrorState.Error_Ble_Error;
                else if (_BridgeState == BridgeState.SCAN) return (uint)BridgeErrorState.Error_No_Error;
                else if (_BridgeState == BridgeState.RUN) return (uint)BridgeErrorState.Error_No_Error;
                else return (uint)BridgeErrorState.Error_Ble_Error;
            }
            else
            {
                return (uint)BridgeErrorState.Error_Already_Running;
            }
        }
        /**
         * \fn private Task<uint> StopA(bool bJoin = false)
         * \~english \brief Close the BLE supervisor  (Private method : async version)
        * \param[in] bJoin to stop all BLE supervisor
        * \return the error
        */
        private Task<uint> StopA(bool bJoin = false)
        {
            // Signals the supervisor's named close event and clears supervisor_running. It then
            // either joins the thread (bJoin) or polls the registry process list until this
            // address is absent or ten matches have been seen.
            EventWaitHandle closeEvent = null;
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
            if (_bt_address == null)
            {
                TraceBle("BlueTooth address is null or empty");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                return Task.FromResult(_bridge_state_error_code);
            }
            try
            {
                // Any exception while opening or setting the event returns Error_Event_Error with
                // supervisor_running left as it was.
                closeEvent = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                closeEvent.Set();
            }
            catch (Exception ex)
            {
                TraceBle("[BLE] Stop: " + ex.Message);
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Event_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            // In RUN the wake-up alone ends the supervisor loop; a supervisor in SCAN sees this
            // flag at the start of its next pass and exits.
            supervisor_running = false;

            if (bJoin)
            {
                // Joins only while the supervisor is in RUN or SCAN, waiting at most 10 s on the
                // static thread.
                if (_BridgeState == BridgeState.RUN || _BridgeState == BridgeState.SCAN)
                {
                    TraceBle("Wait end of device background supervisor");
                    if (coreBridgeThread != null)
                    {
                        if (!coreBridgeThread.Join(10000)) // wait 10 s
                        {
                            TraceBle("device background supervisor Join Error");
                            _bridge_state_error_code = (uint)BridgeErrorState.Error_Bridge_Join;
                        }
                    }
                    TraceBle("device background supervisor is OFF");
                    closeEvent.Close();
                }
                else
                {
                    TraceBle("device background supervisor is OFFLINE");
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Bridge_Off;
                    closeEvent.Close();
                }
            }
            else
            {
                // Looks for processes named like the file, without extension, of the assembly
                // holding this code; when none exist, nothing is polled.
                Process[] appProcesses = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));
                int wait_count = 0;

                if (appProcesses.Length == 0)
                {
                    TraceBle("No backgroung BLE APP running");
                }
                else
                {
                    // While an entry's first field equals this address, the loop sleeps 1 ms and
                    // retries. wait_count counts matches across retries, so the ninth match
                    // retries and the tenth returns Error_No_Error. No matching entry, or a
                    // registry read error after its trace, ends the loop.
                    while (true)
                    {
                        bool retry = false;
                        // Are  they runnning ?
                        try
                        {
                            List<string> processList = new List<string>();
                            DevconInstaller.Get_Processes_List_From_Registry(processList);
                            foreach (string item in processList)
                            {
                                string[] parameters = Regex.Split(item, "[@]+");

                                foreach (Process process in appProcesses)
                                {
                                    if (_bt_address != null && parameters[0].Equals(_bt_address.ToString()))
                                    {
                                        TraceBle("device background supervisor is not ended yet");
                                        Thread.Sleep(1);
                                        wait_count++;
                                        if (wait_count < 10)
                                        {
                                            retry = true;
                                            break;
                                        }
                                        closeEvent.Close();
                                        _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
                                        return Task.FromResult(_bridge_state_error_code);

                                    }

                                }
                                if (retry) break;
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceBle("Stop Fails to read process list file : " + ex.Message);
                        }
                        if (retry) continue;
                        break;
                    }
                }

                TraceBle("device background process is removed");
                closeEvent.Close();
            }
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
            TraceBle("StopA end");
            return Task.FromResult(_bridge_state_error_code);
        }
        /**
         * \fn public async Task<uint> StopAsync(bool bJoin = false)
         * \~english \brief Close the BLE supervisor (Public method : async version)
        * \param[in] bJoin to stop all BLE supervisor
        * \return the error
        */
        public async Task<uint> StopAsync(bool bJoin = false)
        {
            // Runs StopA on the thread pool so the join or the registry polling does not block the
            // caller.
            TraceBle("StopAsync request");
            return await Task.Run<uint>(() => StopA(bJoin));
        }

        /**
         * \fn uint Stop(bool bJoin = false)
         * \~english \brief Close the BLE supervisor (Public method : sync version)
        * \param[in] bJoin to stop all BLE supervisor
        * \return the error
        */
        public uint Stop(bool bJoin = false)
        {
            // Synchronous counterpart of StopA with the same signal-then-wait sequence. Once the
            // event is set, every path returns Error_No_Error, including a join that times out.
            TraceBle("Stop request");
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
            EventWaitHandle closeEvent = null;
            if (_bt_address == null)
            {
                TraceBle("BlueTooth address is null or empty");
                return (uint)BridgeErrorState.Error_Address_Error;
            }
            try
            {
                closeEvent = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                closeEvent.Set();
            }
            catch (Exception ex)
            {
                TraceBle("[BLE] Stop: " + ex.Message);
                return (uint)BridgeErrorState.Error_Event_Error;
            }
            supervisor_running = false;
            if (bJoin)
            {

                if (_BridgeState == BridgeState.RUN || _BridgeState == BridgeState.SCAN)
                {
                    TraceBle("Wait end of device background supervisor");
                    if (coreBridgeThread != null)
                    {
                        if (!coreBridgeThread.Join(10000)) // wait 10 s
                        {
                            TraceBle("device background supervisor Join Error");
                        }
                    }
                    TraceBle("device background supervisor is OFF");
                    closeEvent.Close();
                }
                else
                {
                    TraceBle("device background supervisor is OFFLINE");
                    closeEvent.Close();
                }
            }
            else
            {
                Process[] appProcesses = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));
                int wait_count = 0;

                if (appProcesses.Length == 0)
                {
                    TraceBle("No backgroung BLE APP running");
                }
                else
                {
                    while (true)
                    {
                        bool retry = false;
                        // Are  they runnning ?
                        try
                        {
                            List<string> processList = new List<string>();
                            DevconInstaller.Get_Processes_List_From_Registry(processList);
                            foreach (string item in processList)
                            {
                                string[] parameters = Regex.Split(item, "[@]+");

                                foreach (Process process in appProcesses)
                                {
                                    if (_bt_address != null && parameters[0].Equals(_bt_address.ToString()))
                                    {
                                        TraceBle("device background supervisor is not ended yet");
                                        Thread.Sleep(1);
                                        wait_count++;
                                        if (wait_count < 10)
                                        {
                                            retry = true;
                                            break;
                                        }
                                        if (closeEvent != null)
                                        {
                                            closeEvent.Close();
                                            closeEvent = null;
                                        }
                                        return (uint)BridgeErrorState.Error_No_Error;

                                    }

                                }
                                if (retry) break;
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceBle("Stop Fails to read process list file : " + ex.Message);
                        }
                        if (retry) continue;
                        break;
                    }
                }

                TraceBle("device background process is removed");
                closeEvent.Close();
            }

            return (uint)BridgeErrorState.Error_No_Error;
        }
        /**
         * \fn void public Join()
         * \~english \brief Join the BLE supervisor
        */
        public void Join()
        {
            // Waits without a timeout on the static supervisor thread, which ends only after a
            // stop or a setup failure. If no thread was ever started, it returns at once.
            TraceBle("Wait end of device background supervisor");
            if (coreBridgeThread != null)
            {
                coreBridgeThread.Join();
            }
            TraceBle("device background supervisor is OFF");
        }
        /**
         * \fn public void Restart()
         * \~english \brief Restart the BLE supervisor
        */
        public void Restart()
        {
            // Restarts from the registry process list. Each entry with a parseable instance is
            // applied to the static address and instance and passed to Start with the suspend flag
            // cleared.
            try
            {
                List<string> processList = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(processList);
                foreach (string item in processList)
                {
                    string[] parameters = Regex.Split(item, "[@]+");
                    string[] FuncArgs =
                    {
                    String.Format("--device={0}", parameters[0]),
                    "",
                    "run"
                };
                    string value = "0000";

                    // Entries without '#' are skipped. An entry without '@', or with non-digit
                    // instance text, throws, and the catch below ends the whole loop.
                    int position = parameters[1].LastIndexOf('#');
                    if (position == -1)
                    {
                        continue; // invalid device Id
                    }
                    position++;
                    value = parameters[1].Substring(position);
                    position = int.Parse(value);
                    FuncArgs[1] = string.Format("--instance={0}", position);
                    // Start is called for the usable entries in turn, and each call overwrites the
                    // shared address and instance. Once the supervisor is running, the later
                    // entries are left, so its address and instance stay as they are.
                    if (supervisor_running) break;
                    TraceBle(string.Format("Resume {0} {1}", FuncArgs[0], FuncArgs[1]));
                    _bt_address = new BluetoothAddress(parameters[0]);
                    _instance_number = (uint)position;
                    _bSuspend = false;
                    Start();
                }
            }
            catch (Exception ex)
            {
                TraceBle("Fails to read process list file : " + ex.Message);
            }
        }
        /**
         * \fn void public Suspend()
         * \~english \brief Suspend the BLE supervisor
        */
        public void Suspend()
        {
            // Marks suspension, then for each registry entry sets the static address and instance
            // and calls Stop(true). The supervisor therefore exits without disconnecting or
            // removing its runtime entry.
            try
            {
                List<string> processList = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(processList);
                foreach (string item in processList)
                {
                    // Set before the entry is parsed, so even a list holding only invalid entries
                    // leaves the object suspended until Restart clears the flag.
                    _bSuspend = true;
                    string[] parameters = Regex.Split(item, "[@]+");
                    string[] FuncArgs =
                    {
                    String.Format("--device={0}", parameters[0]),
                    "",
                    "stop"
                };
                    string value = "0000";

                    int position = parameters[1].LastIndexOf('#');
                    if (position == -1)
                    {
                        continue; // invalid device Id
                    }
                    position++;
                    value = parameters[1].Substring(position);
                    position = int.Parse(value);
                    FuncArgs[1] = string.Format("--instance={0}", position);
                    TraceBle(string.Format("Stop {0} {1}", FuncArgs[0], FuncArgs[1]));
                    _bt_address = new BluetoothAddress(parameters[0]);
                    _instance_number = (uint)position;
                    // Stop(true) signals the event named after this entry's address and joins the
                    // static thread while the state is RUN or SCAN.
                    Stop(true);
                }
            }
            catch (Exception ex)
            {
                TraceBle("Fails to read process list file : " + ex.Message);
            }
        }

        /**
         * \fn public BleDevice.DeviceState GetDeviceState()
         * \~english \brief get state of the device
         * \return the device state
        */
        public BleDevice.DeviceState GetDeviceState()
        {
            // Cached value, updated only through OnBleProcess; it stays Missing until the device
            // reports.
            return _device_state;
        }

        /**
         * \fn public BleDevice.BatteryState GetDeviceBatteryState()
         * \~english \brief get battery state of the device
         * \return the device battery state
        */
        public BleDevice.BatteryState GetDeviceBatteryState()
        {
            // Cached value from OnBleBattery; it stays Unknown until the device reports.
            return _battery_state;
        }

        /**
         * \fn public uint GetDeviceBatteryLevel()
         * \~english \brief get battery level of the device
         * \return the device battery level
        */
        public uint GetDeviceBatteryLevel()
        {
            return _battery_level;
        }

        /**
         * \fn public void Disconnect()
         * \~english \brief Stop and close BLE interface
        */
        public void Disconnect()
        {
            // The forwarding methods act on the static streamDevice, which is the last device any
            // supervisor created, and do nothing before one exists.
            if (streamDevice != null) streamDevice.Disconnect();
        }

        /**
         * \fn public void Resume()
         * \~english \brief Resume BLE interface
        */
        public void Resume()
        {
            if (streamDevice != null) streamDevice.Resume();
        }
        /**
         * \fn public void Shutdown()
         * \~english \brief Shutdown BLE interface
        */
        public void Shutdown()
        {
            if (streamDevice != null) streamDevice.Shutdown();
        }
        /**
         * \fn public void ChangeKey(AuthMode TargetKey, byte[] NewKeyValue)
         * \~english \brief Change BLE Key
        * \param[in] TargetKey Key type
        * \param[in] NewKeyValue New Key
        */
        public void ChangeKey(AuthMode TargetKey, byte[] NewKeyValue)
        {
            // SetDeviceAuth builds a new parameter object in any case. A device already created
            // keeps the reference it was given, so only devices created afterwards receive the new
            // key.
            if (_secure != null)
            {
                _secure = null;
            }
            SetDeviceAuth(TargetKey, NewKeyValue);
        }

        /**
         * \fn public bool Control(byte[] Command, out byte[] Response)
         * \~english \brief Command for BLE stack
         * \param[in] Command command for the BLE interface
         * \param[out] Response response for the BLE interface
         * \return the error
        */
        public bool Control(byte[] Command, out byte[] Response)
        {
            // Returns false with a null Response when no device exists; otherwise the device's
            // result and response are passed through.
            Response = null;
            if (streamDevice != null) return streamDevice.Control(Command, out Response);
            return false;
        }

        /**
         * \fn public void InjectCardResponse(byte slot, byte[] rapdu)
         * \~english \brief Inject a response from a message card when status changes 
         * \param[in] slot slot number
         * \param[in] rapdu response from a message card
        */
        public void InjectCardResponse(byte slot, byte[] rapdu)
        {
            if (streamDevice != null)
            {
                // InjectPowerOnResponse makes the identical OnRawFakeBulkIn call, with the ATR
                // bytes in place of the response.
                streamDevice.OnRawFakeBulkIn(slot, rapdu);
            }
        }

        /**
         * \fn public void InjectPowerOnResponse(byte slot, byte[] atr)
         * \~english \brief Inject a response from a message card when slot is powered
         * \param[in] slot slot number
         * \param[in] atr response from the atr message card
        */
        public void InjectPowerOnResponse(byte slot, byte[] atr)
        {
            if (streamDevice != null)
            {
                streamDevice.OnRawFakeBulkIn(slot, atr);
            }
        }
        /**
         * \fn public void InjectCardRemove(byte slot)
         * \~english \brief Inject a message card when removing a message card
         * \param[in] slot slot number
        */
        public void InjectCardRemove(byte slot)
        {
            if (streamDevice != null)
            {
                // The bool selects the event for OnRawFakeIrqIn: true here for removal, false in
                // InjectCardInsert for insertion.
                streamDevice.OnRawFakeIrqIn(slot, true);
            }
        }
        /**
         * \fn public void InjectCardInsert(byte slot)
         * \~english \brief Inject a message card when adding a message card
         * \param[in] slot slot number
        */
        public void InjectCardInsert(byte slot)
        {
            if (streamDevice != null)
            {
                streamDevice.OnRawFakeIrqIn(slot, false);
            }
        }
        /**
        * \fn private void OnBleErrorConnection()
        * \~english \brief Invoker when an error occurs on Bluetooth connexion
        */
        private void OnBleErrorConnection()
        {
            // device_off is set before the event so the woken supervisor takes the rescan path;
            // with the order swapped it could wake, read false and exit.
            device_off = true;
            try
            {
                EventWaitHandle closeEvent = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                closeEvent.Set();
                closeEvent.Close();
                // Disconnect runs after the signal. If opening the event throws, the exception is
                // traced and Disconnect is skipped, while device_off stays set.
                Disconnect();
                TraceBle("OnBleErrorConnection");
            }
            catch (Exception ex)
            {
                TraceBle("OnBleErrorConnection: Exception " + ex.Message);
            }
        }

        /**
         * \fn private void OnBleProcess(BleDevice.DeviceState value)
         * \~english \brief Invoker when the device changes its process
         * \param[in] value the new process
        */
        private void OnBleProcess(BleDevice.DeviceState value)
        {
            try
            {
                // Only real changes are forwarded, so repeated reports of the same state raise
                // OnDeviceStateChange once.
                if (_device_state != value)
                {
                    _device_state = value;
                    if (OnDeviceStateChange != null) OnDeviceStateChange(value);
                }
            }
            catch (Exception ex)
            {
                TraceBle("OnBleProcess: Exception " + ex.Message);
            }
        }
        /**
         * \fn private void OnBleBattery(BleDevice.BatteryState value)
         * \~english \brief Invoker when the device changes its battery process
         * \param[in] value the new battery process
        */
        private void OnBleBattery(BleDevice.BatteryState value)
        {
            // Same change filter as OnBleProcess, but with no exception guard around the handler.
            if (_battery_state != value)
            {
                _battery_state = value;
                if (OnDeviceBatteryStateChange != null) OnDeviceBatteryStateChange(value);
            }
        }
        /**
         * \fn private void OnBleIsOff()
         * \~english \brief Invoker when the if off event occurs
        */
        private void OnBleIsOff()
        {
            // Same signal sequence as OnBleErrorConnection, with a null check on the opened event.
            // Disconnect is skipped here too if opening throws.
            device_off = true;
            try
            {
                EventWaitHandle closeEvent = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                if (closeEvent != null)
                {
                    closeEvent.Set();
                    closeEvent.Close();
                }
                Disconnect();
            }
            catch (Exception ex)
            {
                TraceBle("OnBleIsOff: Exception " + ex.Message);
            }
            TraceBle("device is OFF");
        }
        /**
         * \fn private void OnBleBatteryLevel(uint level)
         * \~english \brief Invoker when battery level of the device has changed
         * \param[in] level the new level
        */
        private void OnBleBatteryLevel(uint level)
        {
            // Every report is traced with three digits, for example 7 as "007 %"; the delegate
            // fires only when the level changes.
            TraceBle(string.Format("Battery level {0:D3} %", level));
            if (_battery_level != level)
            {
                _battery_level = level;
                if (OnDeviceBatteryLevelChange != null) OnDeviceBatteryLevelChange(level);
            }
        }
        /**
         * \fn private bool OnBleCardCommand(BleDevice device, byte slot, byte[] command)
         * \~english \brief Invoker when a command has been sent to a message card
         * \param[in] device BLE device
         * \param[in] slot the slot number
         * \param[in] command the new command
        */
        private bool OnBleCardCommand(BleDevice device, byte slot, byte[] command)
        {
            // A null device yields true without calling the handler; otherwise the public
            // handler's answer goes back to the device. The adapters below follow the same rule.
            if (device == null) return true;
            if (OnCardCommand != null) return OnCardCommand(this, slot, command);
            return true;
        }
        /**
         * \fn private bool OnBleCardResponse(BleDevice device, byte slot, byte[] answer)
         * \~english \brief Invoker when a response has been sent from a message card
         * \param[in] device BLE device
         * \param[in] slot the slot number
         * \param[in] answer the new response
        */
        private bool OnBleCardResponse(BleDevice device, byte slot, byte[] answer)
        {
            if (device == null) return true;
            if (OnCardResponse != null) return OnCardResponse(this, slot, answer);
            return true;

        }
        /**
         * \fn private bool OnBleControlCommand(BleDevice device, byte slot, byte[] command)
         * \~english \brief Invoker when a command has been sent to the BLE interface
         * \param[in] device BLE device
         * \param[in] slot the slot number
         * \param[in] command the new command
        */
        private bool OnBleControlCommand(BleDevice device, byte slot, byte[] command)
        {
            if (device == null) return true;
            if (OnControlCommand != null) return OnControlCommand(this, slot, command);
            return true;
        }
        /**
        * \fn private bool OnBleControlResponse(BleDevice device, byte slot, byte[] answer)
        * \~english \brief Invoker when a response has been sent from the BLE interface
        * \param[in] device BLE device
        * \param[in] slot the slot number
        * \param[in] answer the new response
        */
        private bool OnBleControlResponse(BleDevice device, byte slot, byte[] answer)
        {
            if (device == null) return true;
            if (OnControlResponse != null) return OnControlResponse(this, slot, answer);
            return true;
        }
        /**
         * \fn private bool OnBlePowerOnCommand(BleDevice device, byte slot)
         * \~english \brief Invoker when power ON command has been sent
         * \param[in] device BLE device
         * \param[in] slot the slot number
        */
        private bool OnBlePowerOnCommand(BleDevice device, byte slot)
        {
            if (device == null) return true;
            if (OnPowerOnCommand != null) return OnPowerOnCommand(this, slot);
            return true;
        }
        /**
         * \fn private bool OnBlePowerOffCommand(BleDevice device, byte slot)
         * \~english \brief Invoker when power OFF has been sent
         * \param[in] device BLE device
         * \param[in] slot the slot number
        */
        private bool OnBlePowerOffCommand(BleDevice device, byte slot)
        {
            if (device == null) return true;
            if (OnPowerOffCommand != null) return OnPowerOffCommand(this, slot);
            return true;
        }
        /**
         * \fn private bool OnBlePowerOnResponse(BleDevice device, byte slot, byte[] answer)
         * \~english \brief Invoker when ATR has been sent from a message card
         * \param[in] device BLE device
         * \param[in] slot the slot number
         * \param[in] answer the ATR
        */
        private bool OnBlePowerOnResponse(BleDevice device, byte slot, byte[] answer)
        {
            if (device == null) return true;
            if (OnPowerOnResponse != null) return OnPowerOnResponse(this, slot, answer);
            return true;
        }
        /**
         * \fn private bool OnBleCardInsert(BleDevice device, byte slot)
         * \~english \brief Invoker when a message card is inserted
         * \param[in] device BLE device
         * \param[in] slot the slot number
        */
        private bool OnBleCardInsert(BleDevice device, byte slot)
        {
            if (device == null) return true;
            if (OnCardInsert != null) return OnCardInsert(this, slot);
            return true;
        }
        /**
         * \fn private bool OnBleCardRemove(BleDevice device, byte slot)
         * \~english \brief Invoker when a message card is removed
         * \param[in] device BLE device
         * \param[in] slot the slot number
        */
        private bool OnBleCardRemove(BleDevice device, byte slot)
        {
            if (device == null) return true;
            if (OnCardRemove != null) return OnCardRemove(this, slot);
            return true;
        }
    }
}
