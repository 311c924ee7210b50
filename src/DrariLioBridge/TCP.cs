/*
 * Manages one network smart-card reader bridge in three parts. Static methods install and remove
 * the Windows driver instance through DevconInstaller and discover readers through an Nddu
 * Manager. The discovery callbacks fill a shared static device list, and a two-party Barrier makes
 * the scanning caller wait for the scan-terminated callback. Start launches a supervisor thread
 * and blocks until that thread reports its first outcome through core_started. The supervisor
 * looks for the configured MAC address in the scan results, registers a runtime entry, starts a
 * TcpDevice, and then waits on a named event keyed by that address. Stop, and the device-loss
 * callbacks, set that event to wake it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrariLioBridge.Config;
using DrariLioBridge.Driver;
using DrariLioBridge.Common;
using System.Management;
using DrariLioBridge.Common.Nddu;
using DrariLioBridge.Device;

namespace DrariLioBridge
{
    /// <summary>
    /// The MAC address, instance number, credentials, device handler, supervisor thread and all
    /// scan state are static. A second TCP object therefore overwrites what the first one set, and
    /// both act on the same device handler.
    /// </summary>
    public class TCP : IDisposable
    {        /// <summary>
        /// List of error code
        /// </summary>
        public enum BridgeErrorState : int
        {
            /// <summary>
            /// Methods return these values cast to uint. The Scan_Tcp_* values come back from the
            /// scan paths through scanErrorReason. Several failure paths reuse general codes such
            /// as Error_Address_Error, so callers must check the bool result as well as the code.
            /// </summary>
            Error_No_Error = 0,               // No error to report
            Error_Parse_Error = 1,            // Malformed response from device (internal error)
            Error_Reader_Error = 2,           // The device reports an Internal Error
            Error_Card_Error = 3,             // The device reports an Invalid Command error
            Error_Driver_Error = 4,           // Driver error : fail to install ...
            Error_Registry_Error = 5,         // Registry error
            Scan_Tcp_No_Error = 6,          // No error to report scanning
            Scan_Tcp_Error_Interface = 7,   // Fails to get the interface used for scanning
            Scan_Tcp_No_Reader = 8,         // No reader at all ??
            Scan_Tcp_No_Compliant_Reader = 9, // No compliant reader found
            Error_Address_Error = 10,          // Address not provided
            Error_Already_Running = 11,       // Bridge is already running
            Error_Tcp_Error = 12,             // TCP Error connecting to device
            Error_Event_Error = 13,           // Error sending event to bridge
            Error_Instance_Error = 14,        // Instance number is invalid
            Error_Id_Error = 15,              // Fail to get device ID
            Error_LastId_Error = 16,              // Fail to get device last ID
            Error_Negid_Error = 17,              // Negative value ID     
            Error_Driver_Not_Exist = 18,  // Driver Instance does not exist
            Error_Bridge_Off = 19,              // Bridge is offline, so Stop was not succesful
            Error_Bridge_Join = 20              // Error while waiting for Bridge to stop

        };


        // bridge internal status
        public enum BridgeState
        {

            /// <summary>
            /// The supervisor thread writes OFF on entry and on exit, SCAN at the start of each
            /// pass, RUN once a device has started, and ERROR when setup fails. Start reports both
            /// SCAN and RUN as success.
            /// </summary>
            OFF,   // supervisor is stopped
            SCAN,  // supervisor is scanning for device
            RUN, // device is connected
            ERROR // error

        }

        /// <summary>
        /// The supervisor thread invokes this through OnBridgeStateChange, so handlers run on that
        /// thread and not on the caller of Start.
        /// </summary>
        public delegate void BridgeStateChange(BridgeState value);


        #region Private fields

        private string notify_title = "Core Manager";
        /// <summary>
        /// The supervisor indexes this array by position: 0 for event creation, 1 for registry
        /// access, 3 for a failed first start and 4 for a failed later start. Reordering the
        /// entries changes which message each failure shows.
        /// </summary>
        private string[] notify_error =
{ "Unable to create synchronisation event !!!",
                "Unable to create device runtime registry !!!",
                "No access to the TCP interface !!!",
                "Unable to start the device !!!",
                "Unable to get TCP services"
};

        /// <summary>
        /// Private variable
        /// </summary>
        private bool _bSuspend = false;

        /// <summary>
        /// Private variable
        /// </summary>
        private static UInt32 _instance_number;

        /// <summary>
        /// Private variable
        /// </summary>
        private static string _mac_address;

        /// <summary>
        /// Private variable
        /// </summary>
        private static SecureConnectionParameters _secure;

        /// <summary>
        /// driver or core feedback
        /// </summary>
        private IUserInterface _feedbackMsgToParent;

        // background device supervisor thread, and flag to shut it down
        volatile bool supervisor_running;
        /// <summary>
        /// Static, so Stop and Join wait on whichever thread the most recent Start created,
        /// regardless of which TCP object called them.
        /// </summary>
        static Thread coreBridgeThread;
        /// <summary>
        /// Auto-reset, so each Set releases exactly one waiter. The supervisor sets it at its first
        /// outcome (error, scan miss or run), and Start blocks on it. The supervisor sets it again
        /// on later scan misses, which only matters to a later Start.
        /// </summary>
        volatile AutoResetEvent core_started = new AutoResetEvent(false);

        // Status that device is power OFF
        volatile bool device_off;

        /// <summary>
        /// Volatile because the supervisor thread writes it while Start, Stop and
        /// GetSupervisorState read it from other threads.
        /// </summary>
        volatile BridgeState _BridgeState = BridgeState.OFF;

        /// <summary>
        /// A public delegate field rather than an event. Assigning it with = replaces every earlier
        /// handler.
        /// </summary>
        public BridgeStateChange OnBridgeStateChange;

       /// <summary>
       /// Created anew for every scan by LoadReaderListTCP. The scan-terminated callback stops it
       /// and sets it back to null.
       /// </summary>
       private static Manager ndduManager = null;
        /// <summary>
        /// Result code of the most recent scan. LoadReaderListTCP resets it before starting
        /// discovery, and it only changes when the scan-terminated callback finds no device.
        /// </summary>
        private static uint scanErrorReason = (uint)BridgeErrorState.Error_No_Error;
        /// <summary>
        /// Array copy of the devices found by the last scan. It stays null when nothing was found,
        /// because the callers clear it before scanning.
        /// </summary>
        private static Common.Nddu.Device[] scanFoundDevices = null;
        /// <summary>
        /// Kept apart from the synchronous results so that GetAsyncResult can read the outcome of
        /// the last ScanAsync after a later Scan has run.
        /// </summary>
        private static uint asyncScanErrorReason = (uint)BridgeErrorState.Error_No_Error;
        private static Common.Nddu.Device[] asyncScanFoundDevices = null;

        /// <summary>
        /// Replaced with a new TcpDevice every time the supervisor matches the address. The field
        /// is not cleared when the supervisor stops, so Disconnect, Control and the Inject methods
        /// still reach the last handler.
        /// </summary>
        private static TcpDevice streamDevice = null;

        /// <summary>
        /// Also serves as the lock object for the discovery callbacks. It is cleared before each
        /// scan and read directly by the supervisor when it matches the MAC address.
        /// </summary>
        private static List<Common.Nddu.Device> _deviceInfoList = new List<Common.Nddu.Device>();

        private bool disposed = false;

        // error code
        private UInt32 _bridge_state_error_code;

        /// <summary>
        /// Current device state
        /// </summary>
        private TcpDevice.DeviceState _device_state = TcpDevice.DeviceState.Missing;

        /// <summary>
        /// Starts with no participants. Each scan resets it to exactly two: the thread running
        /// LoadReaderListTCP and the scan-terminated callback. Scans share this barrier and the
        /// device list, so only one scan may run at a time.
        /// </summary>
        private static Barrier tcp_scan_barrier = new Barrier(0);

        #endregion // Private fields

        /// <summary>
        /// Returns the last state written by the supervisor thread. The value can change just after
        /// it is read.
        /// </summary>
        public BridgeState GetSupervisorState()
        {
            return _BridgeState;
        }

        public enum AuthMode
        {
            User,
            Admin
        }

        #region Public methods

        private static void TraceTcp(string message)
        {
        }

        /// <summary>
        /// This function returns TRUE if the supervisor needs to be restarted
        /// If it returns TRUE, the variable address will be filled with the address
        /// of the TCP device, and the variable instance will be filled with
        /// the driver's instance number
        /// </summary>
        /// <param name="address"></param>
        /// <param name="instance"></param>
        /// <returns>True if restart is neeeded, false if not</returns>
        public static bool IsRestartNeeded(out string address, out UInt32 instance)
        {
            // The outputs are set first so that every return leaves them defined. The address is
            // only meaningful when the method returns true.
            address = "";
            instance = 0;

            try
            {
                List<string> processList = new List<string>();

                DevconInstaller.Get_Processes_List_From_Registry(processList);

                string[] args = new string[3];
                foreach (string item in processList)
                {
                    // Each process entry is split on runs of '@'. The first part is the device
                    // address, and the second part ends in an ID whose digits after the last '#'
                    // give the instance. Example: "X@ROOT#SMARTCARDREADER#0003" gives address "X"
                    // and instance 3.
                    string[] Result = System.Text.RegularExpressions.Regex.Split(item, "[@]+");
                    args[2] = "run";
                    args[0] = String.Format("--device={0}", Result[0]);
                    int id = Result[1].LastIndexOf('#');
                    if (id != -1)
                    {
                        id += 1;
                        // An entry without '@' makes Result[1] throw, and a non-numeric suffix
                        // makes int.Parse throw. Either way the catch below returns false without
                        // looking at later entries.
                        id = int.Parse(Result[1].Substring(id));
                        args[1] = String.Format("--instance={0}", id);
                        TraceTcp(String.Format("Restart {0} {1}", args[0], args[1]));
                        address = Result[0];
                        instance = (uint)id;

                        // Only the first entry that contains a '#' is used. The args array serves
                        // only the trace message.
                        return true;
                    }
                }
            }
            catch (Exception Ex)
            {
                TraceTcp("Fails to read process list file : " + Ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Installe un lecteur DrariLio : TCP -> WIN
        /// </summary>
        /// <param name="DeviceName"></param>
        /// <param name="SlotNames"></param>
        /// <param name="InstanceNumber">0 to let the system choose, else a positive value</param>
        /// <param name="ErrorReason"></param>
        /// <returns></returns>
        public static bool DriverInstall(string DeviceName, string[] SlotNames, out UInt32 InstanceNumber, out UInt32 ErrorReason)
        {

            TraceTcp(String.Format("Installing TCP device {0}", DeviceName));
            // Preset so that every failure path returns 99 rather than an unset value. The
            // instance number is only meaningful when the method returns true.
            InstanceNumber = 99;

            if ((DeviceName == null) || (DeviceName.Length == 0))
            {
                TraceTcp("Device Name is null or empty");

                // An empty name returns false with Error_No_Error, so the bool is the only sign of
                // failure here. The same holds for empty slot names below.
                ErrorReason = (uint)BridgeErrorState.Error_No_Error;
                return false;
            }

            if ((SlotNames == null) || (SlotNames.Length == 0))
            {
                TraceTcp("Slot name is null or empty");

                ErrorReason = (uint)BridgeErrorState.Error_No_Error;
                return false;
            }

            List<string> driversDeviceList = new List<string>();
            // This snapshot of installed TCP driver IDs is compared with a second snapshot after
            // the install to find the ID the install created.
            DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.TCP, driversDeviceList);

            TraceTcp("Install Windows Driver");
            DevconInstaller devconInst = new DevconInstaller(DevconInstaller.eDriverType.TCP);
            if (devconInst != null)
            {
                // The slot count comes from SlotNames. An empty array returned by Install counts
                // as failure.
                if (devconInst.Install("0010", SlotNames.Length, 10000, DeviceName, SlotNames).Length == 0)
                {
                    TraceTcp("Fails to install static driver");

                    ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                    return false;
                }
            }
            else
            {
                TraceTcp("Fails to create static driver");

                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }
            TraceTcp("Windows Driver installed  ok");

            List<string> driversDeviceListAfter = new List<string>();
            // Second snapshot. Its growth over the first one identifies the new device ID.
            DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.TCP, driversDeviceListAfter);

            string Id = "ROOT#SMARTCARDREADER#0000";
            // Example: before {…#0000, …#0001}, after {…#0000, …#0001, …#0002}. The loop finds
            // "…#0002" as the one ID not present before. If the list did not grow, nothing new was
            // registered and Error_Id_Error is reported.
            if (driversDeviceListAfter.Count > driversDeviceList.Count)
            {
                if (driversDeviceList.Count > 0)
                {
                    for (int i = 0; i < driversDeviceListAfter.Count; i++)
                    {
                        if (!driversDeviceList.Contains(driversDeviceListAfter[i]))
                        {
                            Id = driversDeviceListAfter[i];
                            break;
                        }
                    }
                }
                else
                {
                    // With no earlier instances, the only entry after the install is the new one.
                    Id = driversDeviceListAfter[0];
                }
            }
            else
            {
                TraceTcp("No Driver ID found. ?????");
                ErrorReason = (uint)BridgeErrorState.Error_Id_Error;
                return false;

            }

            // The instance number is the text after the last '#'. For "ROOT#SMARTCARDREADER#0002",
            // index points at the final '#', and the substring from index+1 is "0002".
            int index = Id.LastIndexOf('#');
            if (index == -1)
            {
                ErrorReason = (uint)BridgeErrorState.Error_LastId_Error;
                return false;
            }

            index += 1;
            // "0002" parses to 2. A non-numeric suffix makes UInt32.Parse throw, and that
            // exception leaves this method uncaught.
            InstanceNumber = UInt32.Parse(Id.Substring(index));
            if (InstanceNumber < 0)
            {
                ErrorReason = (uint)BridgeErrorState.Error_Negid_Error;
                return false;
            }

            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            return true;
        }

        /// <summary>
        /// Enlève un lecteur DrariLio  TCP -> WIN
        /// </summary>
        /// <param name="InstanceNumber"></param>
        /// <param name="ErrorReason"></param>
        /// <returns></returns>
        public static bool DriverUninstall(UInt32 InstanceNumber, out UInt32 ErrorReason)
        {
            TraceTcp(String.Format("Removing Driver Instance {0}", InstanceNumber));

            // The read-only registry configuration is only used to check that the instance exists
            // and to look up its driver ID.
            TcpDriverConfig config = new TcpDriverConfig(TcpDriverConfig.Mode.ReadOnly);
            if (!config.Create())
            {
                // Unable to create the device configuration registry
                TraceTcp(String.Format("BLE instance {0} unable to access registry.", InstanceNumber));
                ErrorReason = (uint)BridgeErrorState.Error_Registry_Error;
                return false;
            }

            // D4 zero-pads the instance to four digits, so instance 7 gives
            // "ROOT#SMARTCARDREADER#0007". This matches the form DriverInstall parses and the form
            // the supervisor uses.
            string id = String.Format("ROOT#SMARTCARDREADER#{0:D4}", InstanceNumber);

            TcpDriverConfig.DeviceConfig deviceConfig = new TcpDriverConfig.DeviceConfig(config, id);
            // A missing registry key means no such instance was installed, which is reported as
            // Error_Driver_Error.
            if (deviceConfig.GetDeviceKey() == null)
            {
                TraceTcp("This driver instance does not exist.");
                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }

            DevconInstaller devconInst = new DevconInstaller(DevconInstaller.eDriverType.TCP);
            if (devconInst != null)
            {
                // Removal targets the driver ID stored in the device configuration, not the ID
                // string built above.
                devconInst.DeviceInstance = deviceConfig.DriverID;

                devconInst.Remove();
            }
            else
            {
                TraceTcp("Fails to create static driver");

                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }

            TraceTcp("Windows Driver removed ok");

            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            return true;
        }

        /// <summary>
        /// Look for an already installed driver instance
        /// </summary>
        /// <param name="InstanceNumber"></param>
        /// <returns></returns>
        public static bool IsDriverInstalled(UInt32 InstanceNumber, out string DeviceName, out string[] SlotNames)
        {
            DeviceName = null;
            SlotNames = null;

            // The outputs are preset to null before delegation, so a false result from the
            // registry lookup leaves them null unless the lookup sets them.
            return DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.TCP, InstanceNumber, out DeviceName, out SlotNames);
        }

        /// <summary>
        /// Run a network discovery and wait until it is terminated
        /// </summary>
        /// <param name="DurationMs">time spent while scanning, in milliseconds</param>
        /// <returns></returns>
        private static bool LoadReaderListTCP(UInt32 DurationMs = 3000)
        {
            // DurationMs is passed to the Manager as the scan time. The same four callbacks are
            // wired on every new Manager.
            ndduManager = new Manager(3999, (int)DurationMs);
            ndduManager.OnLookup = OnTcpLookup;
            ndduManager.OnDeviceData = OnTcpDeviceData;
            ndduManager.OnDeviceMessage = OnTcpDeviceMessage;
            ndduManager.OnNdduScanTerminated = OnTcpNdduScanTerminated;

            // After a completed round, ParticipantsRemaining equals the full count of two.
            // Removing those returns the barrier to zero before exactly two participants are added
            // again.
            if (tcp_scan_barrier.ParticipantsRemaining != 0)
            {
                tcp_scan_barrier.RemoveParticipants(tcp_scan_barrier.ParticipantsRemaining);
            }
            tcp_scan_barrier.AddParticipant();
            tcp_scan_barrier.AddParticipant();

            // The error code and the device list are reset before discovery starts, so that
            // callbacks from this scan fill a fresh list.
            scanErrorReason = (uint)BridgeErrorState.Error_No_Error;
            _deviceInfoList.Clear();

            ndduManager.StartManager();
            // The SignalAndWait that follows has no timeout. It returns only after
            // OnTcpNdduScanTerminated signals the barrier, at which point scanErrorReason and
            // scanFoundDevices hold this scan's result. The method itself returns true in every
            // case.
            ndduManager.Lookup();

            // wait for the end of the scan
            tcp_scan_barrier.SignalAndWait();

            return true;
        }

        public static void OnTcpLookup(string info)
        {
        }

        /// <summary>
        /// A device has answered the discovery
        /// </summary>
        /// <param name="device"></param>
        public static void OnTcpDeviceData(Common.Nddu.Device device)
        {
            try
            {
                // Locked because discovery callbacks and the scan-terminated callback can touch
                // the list while a scan runs.
                lock (_deviceInfoList)
                {
                    TraceTcp(String.Format("OnTcpDeviceData {0}", device.Ipv4Address));

                    // A device is ignored only when both its MAC and its IPv4 address are null. A
                    // device with a null MAC still takes part in the duplicate check below.
                    if ((device.MacAddress != null) || (device.Ipv4Address != null))
                    {
                        if (_deviceInfoList.Count == 0)
                        {
                            TraceTcp(String.Format("OnTcpDeviceData 0 {0}", device.Ipv4Address));
                            _deviceInfoList.Add(device);
                            showTCP(device);
                        }
                        else
                        {
                            int index = 0;
                            while (index < _deviceInfoList.Count)
                            {
                                // Linear search by MAC address. Reaching index == Count means no
                                // match. Example: with two devices listed and no match, index ends
                                // at 2 and the device is added as the third.
                                if (device.MacAddress == _deviceInfoList[index].MacAddress)
                                    break;
                                index++;
                            }

                            // add the device only if it is not already known
                            if (index == _deviceInfoList.Count)
                            {
                                TraceTcp(String.Format("OnTcpDeviceData {0} {1}", index, device.Ipv4Address));
                                _deviceInfoList.Add(device);
                                showTCP(device);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                TraceTcp(String.Format("OnTcpDeviceData {0}", Ex.Message));
            }
        }

        /// <summary>
        /// The discovery is over
        /// </summary>
        public static void OnTcpNdduScanTerminated()
        {
            // Stops the Manager and publishes the collected devices. The finally block signals the
            // barrier even when an exception occurs, which releases the thread waiting in
            // LoadReaderListTCP.
            try
            {
                TraceTcp("############ OnTcpNdduScanTerminated");

                lock (_deviceInfoList)
                {
                    // The Manager is stopped and dropped, so the next scan has to create a new
                    // one.
                    if (ndduManager != null)
                    {
                        ndduManager.Stop();
                        ndduManager = null;
                    }

                    if (_deviceInfoList != null)
                    {
                        if (_deviceInfoList.Count > 0)
                        {
                            // An array snapshot is published, so the caller's result does not
                            // change when the list is cleared for the next scan.
                            Common.Nddu.Device[] devices = new Common.Nddu.Device[_deviceInfoList.Count];
                            for (int i = 0; i < _deviceInfoList.Count; i++)
                                devices[i] = _deviceInfoList[i];
                            scanFoundDevices = devices;
                        }
                        else
                        {
                            TraceTcp("No compliant TCP reader found. Please verify that your device is turned ON and not already connected to another host.");
                            // An empty scan leaves scanFoundDevices as the caller set it (null)
                            // and reports Scan_Tcp_No_Compliant_Reader, which makes Scan return
                            // false.
                            scanErrorReason = (uint)BridgeErrorState.Scan_Tcp_No_Compliant_Reader;
                        }
                    }
                    else
                    {
                        TraceTcp("No compliant TCP reader found. Please verify that your device is turned ON and not already connected to another host.");
                        scanErrorReason = (uint)BridgeErrorState.Scan_Tcp_No_Compliant_Reader;
                    }
                }
            }
            catch (Exception Ex)
            {
                TraceTcp(String.Format("OnTcpScanTerminated {0}", Ex.Message));
            }
            finally
            {
                // release the waiting scanner
                tcp_scan_barrier.SignalAndWait();
            }
        }

        private static void showTCP(Common.Nddu.Device device)
        {
        }

        public static void OnTcpDeviceMessage(Common.Nddu.Device device, int code, string text)
        {
            TraceTcp(String.Format("OnTcpDeviceMessage {0} {1} {2}", device.Ipv4Address, code, text));
        }

        /// <summary>
        /// Scan for TCP readers on the network
        /// </summary>
        /// <param name="DurationMs">time spent while scanning, in milliseconds</param>
        /// <param name="FoundDevices">devices found</param>
        /// <param name="ErrorReason">error code, 0 if ok</param>
        /// <returns>true if one device was found at least</returns>
        /// 
        public static bool Scan(UInt32 DurationMs, out Common.Nddu.Device[] FoundDevices, out UInt32 ErrorReason)
        {
            // Outputs are preset. They are overwritten from the shared static fields once the scan
            // has ended.
            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            FoundDevices = null;


            // Cleared so that a scan that finds nothing returns null instead of the previous
            // scan's devices.
            scanFoundDevices = null;

            TraceTcp("TCP scan is running. Please wait");

            // Blocks for at least DurationMs, until the scan-terminated callback has run.
            LoadReaderListTCP(DurationMs);

            ErrorReason = scanErrorReason;
            FoundDevices = scanFoundDevices;

            // Success depends only on the error code. The terminated callback reports an empty
            // scan through the code, so true implies at least one device.
            if (ErrorReason != (uint)BridgeErrorState.Error_No_Error)
            {
                return false;
            }

            return true;
        }

        private static async Task<bool> HiddenScan(UInt32 DurationMs)
        {
            // The async results are reset, so GetAsyncResult called during the scan returns
            // no-error with no devices.
            asyncScanErrorReason = (uint)BridgeErrorState.Error_No_Error;
            asyncScanFoundDevices = null;


            scanFoundDevices = null;
            // The await yields, so the blocking scan below runs on a continuation instead of on
            // the thread that called HiddenScan.
            await Task.Delay(10);
            TraceTcp("TCP scan is running. Please wait");

            LoadReaderListTCP(DurationMs);

            // Copied out of the shared synchronous fields so that a later Scan call does not
            // change what GetAsyncResult returns.
            asyncScanErrorReason = scanErrorReason;
            asyncScanFoundDevices = scanFoundDevices;

            if (asyncScanErrorReason != (uint)BridgeErrorState.Error_No_Error)
            {
                return false;
            }

            return true;
        }

        public static Task<bool> ScanAsync(UInt32 DurationMs)
        {
            // Task.Run with a delegate that returns a Task<bool> unwraps it. The returned task
            // completes when the scan finishes, not when HiddenScan first yields.
            return (Task.Run(() =>
            {
                return HiddenScan(DurationMs);
            }
            ));
        }

        public static uint GetAsyncResult(out Common.Nddu.Device[] FoundDevices, out UInt32 ErrorReason)
        {
            // Reads whatever the last ScanAsync published. The returned value equals ErrorReason,
            // so 0 means devices were found.
            FoundDevices = asyncScanFoundDevices;
            ErrorReason = asyncScanErrorReason;
            return ErrorReason;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="InstanceNumber">driver/bridge instance number</param>
        /// <param name="inter">IUserInterface used for feedback</param>
        public TCP(UInt32 InstanceNumber, IUserInterface inter)
        {
            // Writes the static instance number shared by every TCP object.
            _instance_number = InstanceNumber;

            // Clearing the static credentials means a new TCP object discards any keys set through
            // an earlier one. SetDeviceAuth must be called again before Start.
            _secure = null;
            _bSuspend = false;
            _feedbackMsgToParent = inter;
        }

        public void Dispose()
        {
            // Leave the job to the overloaded method.
            Dispose(true);
            // Now suppress finalizer.
            GC.SuppressFinalize(this);
        }

        // The overloaded method strictly for cleaning up.
        protected virtual void Dispose(bool disposing)
        {
            // If you have already self disposed, do not try to do it again.
            if (disposed) return;

            // dispose managed resources.
            if (core_started != null)
            {
                // core_started is the only resource released here. It is nulled so that a repeated
                // dispose skips it.
                core_started.Dispose();
                core_started = null;
            }

            // notify Framework that self dispose work has been done for this thing.
            disposed = true;
        }

        /// <summary>
        /// The finalizer takes the same path as Dispose, so core_started is also disposed when the
        /// object is collected without Dispose having been called.
        /// </summary>
        ~TCP()
        {
            // Leave the job to the overloaded method.
            Dispose(false);
        }


        public void SetDeviceAddr(string MacAddress)
        {
            // The MAC address selects the device in scan results and also names the close event
            // that Stop and the device callbacks open. It must be set before Start, and it must
            // not change while the supervisor runs.
            _mac_address = MacAddress;
        }
        public string GetDeviceAddr()
        {
            return _mac_address;
        }
        public UInt32 GetDeviceDriverInstance()
        {
            return _instance_number;
        }
        public void SetDeviceAuth(AuthMode authMode, byte[] secretKey)
        {
            // Authent
            _secure = new SecureConnectionParameters();

            // Any other AuthMode value leaves KeyIndex at its default.
            if (authMode == AuthMode.User)
                _secure.KeyIndex = SecureConnectionParameters.AuthenticationKeyIndex.User;
            else if (authMode == AuthMode.Admin)
                _secure.KeyIndex = SecureConnectionParameters.AuthenticationKeyIndex.Admin;

            // Copying the key keeps later changes to the caller's array out of the stored
            // credentials. A null secretKey throws here.
            _secure.KeyValue = new byte[secretKey.Length];
            Array.Copy(secretKey, 0, _secure.KeyValue, 0, _secure.KeyValue.Length);
            // The mode is always AES-128 with secure communication. The TcpDevice created on the
            // next successful match receives this object.
            _secure.AuthMode = SecureConnectionParameters.AuthenticationMode.Aes128;
            _secure.CommMode = SecureConnectionParameters.CommunicationMode.Secure;
        }

        private void CoreSupervisorTcpProc()
        {
            TcpDriverConfig config;
            // Uses the same zero-padded form as DriverUninstall, so the runtime entry installed
            // and removed here belongs to this driver instance.
            string id = String.Format("ROOT#SMARTCARDREADER#{0:D4}", _instance_number);
            bool devicePresent = false;
            // On the first pass the supervisor does not scan itself. It matches against whatever
            // the last Scan left in _deviceInfoList, and every later pass runs its own scan.
            bool firstScan = true;

            // OFF is written on entry, so a state left over from a previous run is not read as
            // this run's outcome.
            _BridgeState = BridgeState.OFF;

            // set thread name if not set
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "DrariLioTcpBridge";

            TraceTcp("Core Process");
            TraceTcp(String.Format("TCP {0} device background supervisor is ON", _mac_address));

            // The process ID is recorded in the registry runtime entry next to the device address.
            System.Diagnostics.Process current_process = System.Diagnostics.Process.GetCurrentProcess();

            // named event used to signal the thread
            EventWaitHandle closeEvent = NamedEvent.Create(_mac_address, false, EventResetMode.AutoReset);
            // Failing to create the event ends the thread before it does any work. It still sets
            // core_started, so Start stops waiting and maps ERROR to Error_Tcp_Error.
            if (closeEvent == null)
            {

                TraceTcp("Unable to create synchronisation event");
                if (_feedbackMsgToParent != null)
                {
                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[0], "error");
                }

                supervisor_running = false;
                _BridgeState = BridgeState.ERROR;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange?.Invoke(_BridgeState);
                }
                TraceTcp("CORE ERROR EVENT");
                core_started.Set();
                return;
            }

            config = new TcpDriverConfig(TcpDriverConfig.Mode.ReadOnly);
            if (!config.Create())
            {
                config = null;
                TraceTcp("unable to create device runtime registry.");

                // The event is closed before returning, since the thread will not wait on it.
                closeEvent.Close();

                if (_feedbackMsgToParent != null)
                {
                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[1], "error");
                }

                supervisor_running = false;
                _BridgeState = BridgeState.ERROR;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange?.Invoke(_BridgeState);
                }
                TraceTcp("CORE ERROR REGISTRY");
                core_started.Set();
                return;
            }

            // Supplies the device name, MinimumScanTime and TimeBeforeNextScan used by the loop
            // below.
            TcpDriverConfig.DeviceConfig deviceConfig = new TcpDriverConfig.DeviceConfig(config, id);

            while (true)
            {
                // A pending signal is discarded at the start of each pass. A stop requested before
                // this line is still noticed, because supervisor_running is checked right after.
                closeEvent.Reset();

                // Stop clears supervisor_running, so a pass that begins after a stop request
                // leaves the loop here.
                if (!supervisor_running)
                {
                    // someone has signalled us --> stop the process
                    TraceTcp("Exit from core supervisor");
                    // The teardown after the loop stops the device, removes the runtime entry and
                    // reports OFF.
                    break;
                }

                // first, a TCP scan
                devicePresent = false;
                // Every pass, including each rescan after a lost device, publishes SCAN before
                // looking for the device.
                _BridgeState = BridgeState.SCAN;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange?.Invoke(_BridgeState);
                }

                // perform a TCP scan if it is not the first attempt
                if (!firstScan)
                {
                    // The list is cleared before the rescan, so only devices answering this scan
                    // can match.
                    _deviceInfoList.Clear();
                    LoadReaderListTCP((UInt32)deviceConfig.MinimumScanTime);
                }

                // look in scan results if one has the desired address
                for (int i = 0; i < _deviceInfoList.Count; i++)
                {
                    // Plain string equality, so the MAC address must match exactly as the scan
                    // reports it, including letter case. Once matched, a runtime entry recording
                    // this process and the device's IPv4 address is installed, and a new TcpDevice
                    // is created.
                    if (_deviceInfoList[i].MacAddress == _mac_address)
                    {
                        // this device is the one we are looking for

                        // create a device runtime inisdr the registry
                        config.InstallRuntime(deviceConfig.DeviceName, _mac_address.ToString(), id, current_process.Id.ToString(), _deviceInfoList[i].Ipv4Address);

                        // create a TCP device handler
                        streamDevice = new TcpDevice(_mac_address, new TcpDriverConfig.DeviceRuntime(config, id), new TcpDriverConfig.DeviceConfig(config, id), _feedbackMsgToParent);
                        // Every TcpDevice callback is routed to an instance method. Those methods
                        // forward the callback to the public delegates, passing this TCP object as
                        // the sender.
                        streamDevice.OnDeviceErrorConnection = OnTcpErrorConnection;
                        streamDevice.OnDeviceProcess = OnTcpProcess;
                        streamDevice.OnDeviceIsOff = OnTcpIsOff;
                        streamDevice.OnDeviceCardCommand = OnTcpCardCommand;
                        streamDevice.OnDeviceCardResponse = OnTcpCardResponse;
                        streamDevice.OnDeviceControlCommand = OnTcpControlCommand;
                        streamDevice.OnDeviceControlResponse = OnTcpControlResponse;
                        streamDevice.OnDevicePowerOnCommand = OnTcpPowerOnCommand;
                        streamDevice.OnDevicePowerOffCommand = OnTcpPowerOffCommand;
                        streamDevice.OnDevicePowerOnResponse = OnTcpPowerOnResponse;
                        streamDevice.OnDeviceCardInsert = OnTcpCardInsert;
                        streamDevice.OnDeviceCardRemove = OnTcpCardRemove;

                        // The address, IP, credentials and device info are assigned after
                        // construction but before Start, which the device uses when connecting.
                        streamDevice._macAddress = _mac_address;
                        streamDevice._tcpAddress = _deviceInfoList[i].Ipv4Address;
                        streamDevice._secureConnectionParameters = _secure;
                        streamDevice._deviceInfo = _deviceInfoList[i];

                        // Clears a power-off flag left by an earlier connection, so the inner loop
                        // does not rescan as soon as it is signalled.
                        device_off = false;

                        // A start failure is fatal only on the first pass. The thread then removes
                        // the runtime entry, reports ERROR and exits. On later passes a failure
                        // only triggers another scan.
                        if (firstScan)
                        {
                            if (!streamDevice.Start())
                            {
                                config.UninstallRuntime(id);

                                supervisor_running = false;
                                _BridgeState = BridgeState.ERROR;
                                if (OnBridgeStateChange != null)
                                {
                                    OnBridgeStateChange?.Invoke(_BridgeState);
                                }
                                TraceTcp("unable to start the device.");
                                // Start is released here with state ERROR, so it returns
                                // Error_Tcp_Error.
                                core_started.Set();

                                closeEvent.Close();

                                if (_feedbackMsgToParent != null)
                                {
                                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[3], "error");
                                }

                                return;
                            }
                            devicePresent = true;
                            firstScan = false;
                            break;
                        }

                        // After the first pass a failed start sends an info notice and falls
                        // through to the sleep-and-rescan path.
                        if (!streamDevice.Start())
                        {
                            if (_feedbackMsgToParent != null)
                            {
                                _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[4], "info");
                            }

                            devicePresent = false;
                            break;
                        }

                        devicePresent = true;
                        break;
                    }
                }

                // Reached when no scanned device matches the address, or when a later start
                // failed.
                if (!devicePresent)
                {
                    TraceTcp("unable to find TCP device from scan.");
                    TraceTcp("CORE SCAN AGAIN");
                    // Start is released with state SCAN and returns success, even though no device
                    // is connected yet. The thread keeps retrying in the background.
                    core_started.Set();

                    // Thread.Sleep takes milliseconds. While sleeping the thread does not check
                    // supervisor_running, so a stop request is noticed only after the sleep.
                    Thread.Sleep(deviceConfig.TimeBeforeNextScan);

                    firstScan = false;

                    continue;
                }

                // RUN is published before core_started is set, so a Start that is waiting reads
                // RUN.
                _BridgeState = BridgeState.RUN;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange?.Invoke(_BridgeState);
                }


                TraceTcp("CORE RUN");
                // signal the caller thread that we are runing well
                core_started.Set();

                // Set only when the device was lost rather than asked to stop. It sends the outer
                // loop back for a new scan instead of into teardown.
                bool scanAgain = false;

                // then loop while we are connected
                while (supervisor_running)
                {
                    try
                    {
                        // Waits with no timeout. Stop sets the event, and so do
                        // OnTcpErrorConnection and OnTcpIsOff when the device drops.
                        if (closeEvent.WaitOne())
                        {

                            // The device callbacks set device_off before signalling. That is how a
                            // lost device, which leads to a rescan, is told apart from a stop
                            // request, which leads to teardown.
                            if (device_off)
                            {
                                device_off = false;

                                // A pause before rescanning. The next pass begins by checking
                                // supervisor_running, so a stop made during the pause still ends
                                // the thread.
                                Thread.Sleep(deviceConfig.TimeBeforeNextScan);

                                firstScan = false;

                                scanAgain = true;
                                break;
                            }

                            TraceTcp("CoreSupervisorBleProc: signaled");

                            // A plain signal with device_off false means stop. scanAgain stays
                            // false and the outer loop ends.
                            break;

                        }
                    }
                    catch (Exception Ex)
                    {
                        // signal = stop
                        if (!(Ex is ThreadInterruptedException))
                        {
                            TraceTcp("CoreSupervisorBleProc: Exception " + Ex.Message);
                        }
                        else
                        {
                            TraceTcp("CoreSupervisorBleProc: Exception " + Ex.Message);
                        }

                        // After an exception the inner loop waits again as long as
                        // supervisor_running is still true.
                        if (_feedbackMsgToParent != null)
                        {
                            _feedbackMsgToParent.NotifyUser(1000, notify_title, Ex.Message, "error");
                        }

                    }

                }

                // Only a lost device returns to the top of the outer loop. Every other exit from
                // the inner loop leads to teardown.
                if (scanAgain)
                    continue;

                break;
            }

            // The event is closed before the device is stopped, so callbacks that open the event
            // by name from here on fail inside their try blocks.
            closeEvent.Close();


            if (streamDevice != null)
            {
                // A normal stop checks the battery if the device is Idle, then stops with true and
                // disconnects. Under Suspend, only Stop(false) runs.
                if (!_bSuspend)
                {
                    if (streamDevice.GetDeviceState() == TcpDevice.DeviceState.Idle)
                    {
                        streamDevice.CheckTcpBattery(true);
                    }
                    streamDevice.Stop(true);
                    streamDevice.Disconnect();
                }
                else
                {
                    streamDevice.Stop(false);
                }
            }

            // Under Suspend the runtime registry entry is left in place. Otherwise it is removed.
            if (!_bSuspend)
                config.UninstallRuntime(id);

            // OFF is published last, after the device and registry work is done. Stop with bJoin
            // waits for this point through Join.
            _BridgeState = BridgeState.OFF;
            if (OnBridgeStateChange != null)
            {
                OnBridgeStateChange?.Invoke(_BridgeState);
            }

            TraceTcp("CoreSupervisorBleProc: exiting");

        }

        bool check_driver_instance_status()
        {
            // The version is only used in the trace output.
            Version Ver = System.Reflection.Assembly.GetAssembly(typeof(BLE)).GetName().Version;

            // The WMI query lists every Plug and Play entity with its name and status.
            ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("Select Name, Status from Win32_PnPEntity");

            if (objectSearcher != null)
            {
                // The first PnP entity whose Name contains "VeldaNix" decides the result. Entities
                // with a null Name or Status throw at ToString and are skipped by the empty catch.
                foreach (ManagementObject queryObj in objectSearcher.Get())
                {
                    try
                    {
                        String name = queryObj.GetPropertyValue("Name").ToString();
                        String status = queryObj.GetPropertyValue("Status").ToString();

                        if (name.Contains("VeldaNix"))
                        {
                            TraceTcp(String.Format("Device name: {0}", name));
                            TraceTcp(String.Format("This is version {0}.", Ver));
                            TraceTcp(String.Format("\tStatus: {0}", status));
                            // "OK", "Degraded" and "Pred Fail" count as working, and every other
                            // status counts as disabled. Example: a device reporting "Error" gives
                            // false, and Start then returns Error_Address_Error.
                            bool ready = ((status == "OK") || (status == "Degraded") || (status == "Pred Fail"));
                            TraceTcp(String.Format("\tWorking ?: {0}", ready));
                            return ready;
                        }

                    }
                    catch
                    {

                    }
                }
            }

            // No matching entity, or a failed query, counts as not ready.
            return false;
        }

        /// <summary>
        /// The same checks as Start, with each code also stored in _bridge_state_error_code. It
        /// runs synchronously and returns a completed task, so StartAsync is what moves the
        /// blocking wait off the caller's thread.
        /// </summary>
        private Task<UInt32> StartA()
        {
            if ((_mac_address == null) || (_mac_address.Length == 0))
            {
                TraceTcp("TCP address is null or empty");

                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            if (_instance_number < 0)
            {
                TraceTcp("Driver Instance is negative");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Instance_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            try
            {
                List<string> driversDeviceList = new List<string>();
                // The false argument selects a variant of the registry listing. An empty list
                // means no TCP driver is installed.
                DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.TCP, driversDeviceList, false);
                TraceTcp("Start : List driver device");
                if (driversDeviceList.Count == 0)
                {
                    TraceTcp("Start : Driver does not exist");
                    // A missing driver is reported with Error_Address_Error, the same code as a
                    // missing address. An exception during the lookup gives Error_Driver_Error
                    // instead.
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                    return Task.FromResult(_bridge_state_error_code);
                }
            }
            catch
            {
                TraceTcp("Driver Instance does not exist");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Driver_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            // Runs the WMI status check. A disabled driver also returns Error_Address_Error.
            if (!check_driver_instance_status())
            {
                TraceTcp("Start : Driver is disabled");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            if (!supervisor_running)
            {
                TraceTcp("starting");

                // supervisor_running is set before the thread starts. The thread checks it at the
                // top of every pass and would exit at once if it were still false. A signal left
                // by a later pass of an earlier run is cleared first.
                core_started.Reset();
                coreBridgeThread = new Thread(CoreSupervisorTcpProc);
                supervisor_running = true;
                coreBridgeThread.Start();
                TraceTcp("starting wait");

                // Blocks until the supervisor's first outcome. The state mapping then turns SCAN
                // and RUN into success, and OFF or ERROR into Error_Tcp_Error.
                core_started.WaitOne();

                TraceTcp("starting done");

                if (_BridgeState == BridgeState.OFF)
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Tcp_Error;
                }
                else if (_BridgeState == BridgeState.SCAN)
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
                }
                else if (_BridgeState == BridgeState.RUN)
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
                }
                else
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Tcp_Error;
                }
            }
            else
            {
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Already_Running;
            }

            TraceTcp("StartA end");
            return Task.FromResult(_bridge_state_error_code);
        }

        public async Task<UInt32> StartAsync()
        {
            TraceTcp("StartAsync request");

            // Task.Run unwraps the Task<UInt32> returned by StartA, so the await yields the error
            // code itself.
            return await (Task.Run(() =>
            {
                return StartA();
            }
            ));
        }


        /// <summary>
        /// Performs the same checks and start sequence as StartA, but returns the code directly
        /// without storing it in _bridge_state_error_code.
        /// </summary>
        public UInt32 Start()
        {
            TraceTcp("Start request");

            if ((_mac_address == null) || (_mac_address.Length == 0))
            {
                TraceTcp("TCP address is null or empty");
                return (uint)BridgeErrorState.Error_Address_Error;
            }

            if (_instance_number < 0)
            {
                TraceTcp("Driver Instance is negative");
                return (uint)BridgeErrorState.Error_Instance_Error;
            }
            try
            {
                List<string> driversDeviceList = new List<string>();
                DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.TCP, driversDeviceList, false);
                TraceTcp("Start : List driver device");
                if (driversDeviceList.Count == 0)
                {
                    TraceTcp("Start : Driver does not exist");
                    return (uint)BridgeErrorState.Error_Address_Error;
                }
            }
            catch
            {
                TraceTcp("Driver Instance does not exist");
                return (uint)BridgeErrorState.Error_Driver_Error;
            }

            if (!check_driver_instance_status())
            {
                TraceTcp("Start : Driver is disabled");
                return (uint)BridgeErrorState.Error_Address_Error;
            }

            if (!supervisor_running)
            {
                TraceTcp("starting");

                core_started.Reset();
                coreBridgeThread = new Thread(CoreSupervisorTcpProc);
                supervisor_running = true;
                coreBridgeThread.Start();
                TraceTcp("starting wait");

                core_started.WaitOne();

                TraceTcp("starting done");

                // Example: if the supervisor found no device on its first pass, _BridgeState is
                // SCAN and this returns Error_No_Error while scanning continues in the background.
                if (_BridgeState == BridgeState.OFF)
                {
                    return (uint)BridgeErrorState.Error_Tcp_Error;
                }
                else if (_BridgeState == BridgeState.SCAN)
                {
                    return (uint)BridgeErrorState.Error_No_Error;
                }
                else if (_BridgeState == BridgeState.RUN)
                {
                    return (uint)BridgeErrorState.Error_No_Error;
                }
                else
                {
                    return (uint)BridgeErrorState.Error_Tcp_Error;
                }
            }

            return (uint)BridgeErrorState.Error_Already_Running;
        }


        private Task<uint> StopA(bool bJoin = false)
        {

            // Stores the outcome in _bridge_state_error_code and returns it as an already
            // completed task, the same way Stop returns it directly.
            EventWaitHandle closeEvent = null;
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;

            if (_mac_address == null)
            {
                TraceTcp("BlueTooth address is null or empty");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            try
            {
                // The event is opened by the same MAC-address name the supervisor created. If Open
                // throws or returns null, the exception lands in the catch and is reported as
                // Error_Event_Error.
                closeEvent = NamedEvent.Open(_mac_address.ToString(), false, EventResetMode.AutoReset);

                closeEvent.Set();
            }
            catch (Exception Ex)
            {
                TraceTcp("[BLE] Stop: " + Ex.Message);
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Event_Error;
                return Task.FromResult(_bridge_state_error_code);
            }

            // Cleared after signalling. A supervisor woken by the event leaves its inner loop
            // whether or not it sees this flag, and the flag stops it at the top of the next pass.
            supervisor_running = false;

            if (bJoin)
            {
                // The join happens only while the supervisor reports RUN or SCAN, and waits up to
                // 10 000 ms. In any other state the method reports Error_Bridge_Off and does not
                // wait.
                if ((_BridgeState == BridgeState.RUN) || (_BridgeState == BridgeState.SCAN))
                {
                    TraceTcp("Wait end of device background supervisor");

                    if ((coreBridgeThread != null) && (!coreBridgeThread.Join(10000)))
                    {
                        TraceTcp("device background supervisor Join Error");
                        _bridge_state_error_code = (uint)BridgeErrorState.Error_Bridge_Join;
                    }

                    TraceTcp("device background supervisor is OFF");

                    closeEvent.Close();
                }
                else
                {
                    TraceTcp("device background supervisor is OFFLINE");
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Bridge_Off;
                    closeEvent.Close();
                }
            }
            else
            {
                System.Diagnostics.Process[] appProcesses;

                int wait_count = 0;
                // Collects the running processes whose name matches the executing assembly's file
                // name without its extension. The registry process list is polled only when at
                // least one exists.
                appProcesses = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location));
                if (appProcesses.Length == 0)
                {
                    TraceTcp("No backgroung BLE APP running");
                }
                else
                {
                    // Polls the registry process list for an entry whose address equals this MAC.
                    // Each sighting sleeps 1 ms and retries, and the tenth sighting returns.
                    // Example: an entry that never disappears gives nine retries, then closes the
                    // event and returns Error_No_Error.
                    while (true)
                    {
                        bool retry = false;
                        try
                        {
                            List<string> processList = new List<string>();

                            DevconInstaller.Get_Processes_List_From_Registry(processList);

                            foreach (string item in processList)
                            {
                                string[] Result = System.Text.RegularExpressions.Regex.Split(item, "[@]+");
                                foreach (System.Diagnostics.Process p in appProcesses)
                                {
                                    // The test depends only on the entry's address, so the first
                                    // process in appProcesses already decides it. Splitting works
                                    // as in IsRestartNeeded.
                                    if ((_mac_address != null) && (Result[0].Equals(_mac_address)))
                                    {
                                        TraceTcp("device background supervisor is not ended yet");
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
                                if (retry)
                                    break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            // A failure to read the list ends polling, and the method then reports
                            // that the process was removed.
                            TraceTcp("Stop Fails to read process list file : " + Ex.Message);
                        }

                        if (retry)
                            continue;

                        break;

                    }

                }

                TraceTcp("device background process is removed");
                closeEvent.Close();
            }

            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;

            TraceTcp("StopA end");
            return Task.FromResult(_bridge_state_error_code);
        }

        public async Task<UInt32> StopAsync(bool bJoin = false)
        {
            TraceTcp("StopAsync request");

            // Task.Run unwraps the task returned by StopA, so callers await the code directly.
            return await (Task.Run(() =>
            {
                return StopA(bJoin);
            }
            ));
        }
        /// <summary>
        /// Stoper le background (si en cours)
        /// </summary>
        public UInt32 Stop(bool bJoin = false)
        {
            TraceTcp("Stop request");

            // Stop works like StopA but returns its codes directly. With bJoin, a join timeout is
            // only traced, and the method still returns Error_No_Error.
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;

            if (_mac_address == null)
            {
                TraceTcp("BlueTooth address is null or empty");
                return (uint)BridgeErrorState.Error_Address_Error;
            }

            EventWaitHandle closeEvent = null;
            try
            {
                // Opens the supervisor's event by the MAC-address name and sets it, waking the
                // inner wait so the thread can run its teardown.
                closeEvent = NamedEvent.Open(_mac_address, false, EventResetMode.AutoReset);

                closeEvent.Set();
            }
            catch (Exception Ex)
            {
                TraceTcp("[BLE] Stop: " + Ex.Message);
                return (uint)BridgeErrorState.Error_Event_Error;
            }

            // Cleared after signalling, so a pass that was already scanning leaves at the top of
            // its next iteration.
            supervisor_running = false;

            if (bJoin)
            {
                if ((_BridgeState == BridgeState.RUN) || (_BridgeState == BridgeState.SCAN))
                {
                    TraceTcp("Wait end of device background supervisor");

                    // Waits at most 10 000 ms. If the join times out, the method still closes its
                    // handle and returns no error.
                    if ((coreBridgeThread != null) && (!coreBridgeThread.Join(10000)))
                    {
                        TraceTcp("device background supervisor Join Error");
                    }

                    TraceTcp("device background supervisor is OFF");

                    closeEvent.Close();
                }
                else
                {
                    TraceTcp("device background supervisor is OFFLINE");
                    closeEvent.Close();
                }
            }
            else
            {
                System.Diagnostics.Process[] appProcesses;
                int wait_count = 0;
                // Uses the same process-name lookup and registry polling as StopA, with up to ten
                // 1 ms retries while this MAC address stays listed.
                appProcesses = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location));
                if (appProcesses.Length == 0)
                {
                    TraceTcp("No backgroung BLE APP running");
                }
                else
                {
                    while (true)
                    {
                        bool retry = false;
                        try
                        {
                            List<string> processList = new List<string>();

                            DevconInstaller.Get_Processes_List_From_Registry(processList);

                            foreach (string item in processList)
                            {
                                string[] Result = System.Text.RegularExpressions.Regex.Split(item, "[@]+");
                                foreach (System.Diagnostics.Process p in appProcesses)
                                {
                                    if ((_mac_address != null) && (Result[0].Equals(_mac_address)))
                                    {
                                        TraceTcp("device background supervisor is not ended yet");
                                        Thread.Sleep(1);
                                        wait_count++;
                                        if (wait_count < 10)
                                        {
                                            retry = true;
                                            break;
                                        }
                                        // The event is closed and nulled here, so the handle is
                                        // never closed twice on the early return path.
                                        if (closeEvent != null)
                                        {
                                            closeEvent.Close();
                                            closeEvent = null;
                                        }
                                        return (uint)BridgeErrorState.Error_No_Error;
                                    }
                                }
                                if (retry)
                                    break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            TraceTcp("Stop Fails to read process list file : " + Ex.Message);
                        }

                        if (retry)
                            continue;

                        break;
                    }
                }

                TraceTcp("device background process is removed");
                closeEvent.Close();
            }
            return (uint)BridgeErrorState.Error_No_Error;
        }

        public void Join()
        {
            TraceTcp("Wait end of device background supervisor");

            // Waits with no timeout for the last supervisor thread started by Start. It returns at
            // once if none was ever started.
            if (coreBridgeThread != null)
                coreBridgeThread.Join();

            TraceTcp("device background supervisor is OFF");
        }

        public void Restart()
        {
            try
            {
                // Reads the registry process list and starts a supervisor for each entry whose ID
                // has a '#' suffix. Each entry's address and instance are written to the static
                // fields before Start runs.
                List<string> processList = new List<string>();

                DevconInstaller.Get_Processes_List_From_Registry(processList);

                string[] args = new string[3];
                foreach (string item in processList)
                {
                    string[] Result = System.Text.RegularExpressions.Regex.Split(item, "[@]+");
                    args[2] = "run";
                    args[0] = String.Format("--device={0}", Result[0]);
                    int id = Result[1].LastIndexOf('#');
                    if (id != -1)
                    {
                        id += 1;
                        id = int.Parse(Result[1].Substring(id));
                        args[1] = String.Format("--instance={0}", id);
                        // Once a supervisor runs, the other entries are left, so its address and
                        // instance are not overwritten.
                        if (supervisor_running)
                            break;
                        TraceTcp(String.Format("Resume {0} {1}", args[0], args[1]));
                        _mac_address = Result[0];
                        _instance_number = (uint)id;
                        // Cleared so that a later stop removes the runtime entry again.
                        _bSuspend = false;
                        Start();
                    }
                }
            }
            catch (Exception Ex)
            {
                TraceTcp("Fails to read process list file : " + Ex.Message);
            }
        }

        public void Suspend()
        {
            try
            {
                List<string> processList = new List<string>();

                DevconInstaller.Get_Processes_List_From_Registry(processList);

                string[] args = new string[3];
                foreach (string item in processList)
                {
                    // Set before Stop(true), so the supervisor sees it during teardown, skips the
                    // battery check and disconnect, and keeps its runtime entry. It stays true
                    // until Restart clears it.
                    _bSuspend = true;
                    string[] Result = System.Text.RegularExpressions.Regex.Split(item, "[@]+");
                    args[2] = "stop";
                    args[0] = String.Format("--device={0}", Result[0]);
                    int id = Result[1].LastIndexOf('#');
                    if (id != -1)
                    {
                        id += 1;
                        id = int.Parse(Result[1].Substring(id));
                        args[1] = String.Format("--instance={0}", id);
                        TraceTcp(String.Format("Stop {0} {1}", args[0], args[1]));

                        _mac_address = Result[0];
                        _instance_number = (uint)id;
                        // Joins the supervisor with a 10 s limit, so Suspend returns only after
                        // teardown has run or the wait has timed out.
                        Stop(true);
                    }
                }
            }
            catch (Exception Ex)
            {
                TraceTcp("Fails to read process list file : " + Ex.Message);
            }
        }

        /// <summary>
        /// Get current device state
        /// </summary>
        /// <returns></returns>
        public TcpDevice.DeviceState GetDeviceState()
        {
            // Starts as Missing and is updated only by OnTcpProcess when the device reports a
            // different state.
            return _device_state;
        }

        /// <summary>
        /// Force the disconnection from the device
        /// </summary>
        public void Disconnect()
        {
            // A no-op until the supervisor has created a device handler. After the supervisor
            // stops, it still reaches the last handler.
            if (streamDevice != null)
                streamDevice.Disconnect();

        }


        /// <summary>
        /// Resume the device
        /// </summary>
        public void Resume()
        {
            if (streamDevice != null)
            {

                // Forwards to the last device handler created by the supervisor, if there is one.
                streamDevice.Resume();
            }
        }

        /// <summary>
        /// Shutdown the device
        /// </summary>
        public void Shutdown()
        {
            if (streamDevice != null)
            {

                // Forwards to the last device handler created by the supervisor, if there is one.
                streamDevice.Shutdown();
            }
        }

        /// <summary>
        /// Change authentication info
        /// </summary>
        /// <param name="TargetKey"></param>
        /// <param name="NewKeyValue"></param>
        public void ChangeKey(AuthMode TargetKey, byte[] NewKeyValue)
        {
            if (_secure != null)
            {
                _secure = null;
            }

            // SetDeviceAuth stores a new credentials object. A device handler that is already
            // running keeps the object it was given, so the new key is used only by the next
            // TcpDevice the supervisor creates.
            SetDeviceAuth(TargetKey, NewKeyValue);
        }

        /// <summary>
        /// send a DIRECT Command from HOST to DEVICE
        /// </summary>
        /// <param name="Command"></param>
        /// <param name="Response"></param>
        /// <returns></returns>
        public bool Control(byte[] Command, out byte[] Response)
        {
            // Response stays null and the result is false when no device handler exists yet.
            Response = null;

            /*************
            * CONTROL
            *************/
            if (streamDevice != null)
                return streamDevice.Control(Command, out Response);

            return false;
        }

        /// <summary>
        /// Inject a RAPDU in the middle of a card
        /// </summary>
        /// <param name="Slot"></param>
        /// <param name="RapduBytes"></param>
        public void InjectCardResponse(byte slot, byte[] rapdu)
        {
            // The response is fed into the device as if it had been received from the reader. The
            // same entry point serves ATR injection below.
            if (streamDevice != null)
                streamDevice.OnRawFakeBulkIn(slot, rapdu);
        }

        /// <summary>
        /// Inject a ATR in a slot
        /// </summary>
        /// <param name="Slot"></param>
        /// <param name="RapduBytes"></param>
        public void InjectPowerOnResponse(byte slot, byte[] atr)
        {
            // Uses the same fake bulk-in path as a card response. Only the content of the bytes
            // differs.
            if (streamDevice != null)
                streamDevice.OnRawFakeBulkIn(slot, atr);
        }

        /// <summary>
        /// Inject a Card removed in the middle of a communication
        /// </summary>
        /// <param name="Slot"></param>
        public void InjectCardRemove(byte slot)
        {
            // The second argument of the fake interrupt is true for removal, while
            // InjectCardInsert passes false.
            if (streamDevice != null)
                streamDevice.OnRawFakeIrqIn(slot, true);
        }
        /// <summary>
        /// Inject a Card inserted in the middle of a communication
        /// </summary>
        /// <param name="Slot"></param>
        public void InjectCardInsert(byte slot)
        {
            // The false flag marks an insertion, the opposite of InjectCardRemove.
            if (streamDevice != null)
                streamDevice.OnRawFakeIrqIn(slot, false);
        }
        #endregion // Public methods

        #region Private methods

        /// <summary>
        /// Call when TCP error, can be due to TCP error.
        /// TCP Bridge is exited in this case
        /// </summary>
        private void OnTcpErrorConnection()
        {
            // device_off is set before the event is signalled, so the woken supervisor takes the
            // rescan path instead of tearing down.
            device_off = true;
            try
            {
                // The event is opened by the MAC-address name. If the supervisor has already
                // closed it, the exception is caught below and only traced.
                EventWaitHandle closeEvent = NamedEvent.Open(_mac_address, false, EventResetMode.AutoReset);

                closeEvent.Set();
                closeEvent.Close();
                // Disconnects the current device handler after waking the supervisor. The
                // supervisor then sleeps TimeBeforeNextScan and rescans.
                Disconnect();


                // device is not selected any more
                TraceTcp("OnBleErrorConnection");
            }
            catch (Exception Ex)
            {
                TraceTcp("OnBleErrorConnection: Exception " + Ex.Message);
            }

        }

        /// <summary>
        /// Call when the device is responding but the proces function is busy
        /// </summary>
        /// <param name="value"></param>
        private void OnTcpProcess(TcpDevice.DeviceState value)
        {
            try
            {
                // OnDeviceStateChange is raised only when the state actually changes, so repeated
                // reports of the same state produce no callback.
                if (_device_state != value)
                {
                    _device_state = value;

                    if (OnDeviceStateChange != null)
                        OnDeviceStateChange(value);
                }
            }
            catch (Exception Ex)
            {
                TraceTcp("OnBleProcess: Exception " + Ex.Message);
            }
        }

        private void OnTcpIsOff()
        {
            // Handled like a connection error: set device_off, wake the supervisor so it rescans,
            // then disconnect.
            device_off = true;

            try
            {
                EventWaitHandle closeEvent = NamedEvent.Open(_mac_address.ToString(), false, EventResetMode.AutoReset);
                if (closeEvent != null)
                {
                    closeEvent.Set();
                    closeEvent.Close();
                }

                Disconnect();

            }
            catch (Exception Ex)
            {
                TraceTcp("OnBleIsOff: Exception " + Ex.Message);
            }

            TraceTcp("device is OFF");
        }

        /// <summary>
        /// CSB command was passed through a card
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool OnTcpCardCommand(TcpDevice device, byte slot, byte[] command)
        {
            // With no device or no subscriber the method returns true. Otherwise the subscriber's
            // result is returned to the TcpDevice, and the other forwarders below behave the same
            // way.
            if (device == null)
                return true;

            if (OnCardCommand != null)
                return OnCardCommand(this, slot, command);

            return true;
        }

        /// <summary>
        /// CSB answer was passed through a card
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool OnTcpCardResponse(TcpDevice device, byte slot, byte[] answer)
        {
            if (device == null)
                return true;

            if (OnCardResponse != null)
                return OnCardResponse(this, slot, answer);

            return true;
        }

        /// <summary>
        /// CSB command was passed by DIRECT
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool OnTcpControlCommand(TcpDevice device, byte slot, byte[] command)
        {
            if (device == null)
                return true;

            if (OnControlCommand != null)
                return OnControlCommand(this, slot, command);

            return true;
        }

        /// <summary>
        /// CSB answer was passed by DIRECT
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool OnTcpControlResponse(TcpDevice device, byte slot, byte[] answer)
        {
            if (device == null)
                return true;

            if (OnControlResponse != null)
                return OnControlResponse(this, slot, answer);

            return true;
        }

        /// <summary>
        /// Power On was requested
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        private bool OnTcpPowerOnCommand(TcpDevice device, byte slot)
        {
            if (device == null)
                return true;

            if (OnPowerOnCommand != null)
                return OnPowerOnCommand(this, slot);

            return true;
        }

        /// <summary>
        /// Power OFF was requested
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        private bool OnTcpPowerOffCommand(TcpDevice device, byte slot)
        {
            if (device == null)
                return true;

            if (OnPowerOffCommand != null)
                return OnPowerOffCommand(this, slot);

            return true;
        }

        /// <summary>
        /// Power On is done
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <param name="answer"></param>
        /// <returns></returns>
        private bool OnTcpPowerOnResponse(TcpDevice device, byte slot, byte[] answer)
        {
            if (device == null)
                return true;

            if (OnPowerOnResponse != null)
                return OnPowerOnResponse(this, slot, answer);

            return true;
        }

        /// <summary>
        /// Card was inserted
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        private bool OnTcpCardInsert(TcpDevice device, byte slot)
        {
            if (device == null)
                return true;

            if (OnCardInsert != null)
                return OnCardInsert(this, slot);

            return true;
        }

        /// <summary>
        /// Card was removed
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        private bool OnTcpCardRemove(TcpDevice device, byte slot)
        {
            if (device == null)
                return true;

            if (OnCardRemove != null)
                return OnCardRemove(this, slot);

            return true;
        }

        #endregion // Private methods


        #region Event handlers

        /// <summary>
        /// Delegate for CSB event - Card Insert / Remove
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public delegate bool CardMoveCallback(TCP device, Byte slot);

        /// <summary>
        /// Delegate for CSB event - Device State
        /// </summary>
        /// <param name="newState"></param>
        /// <returns></returns>
        public delegate void DeviceStateChange(TcpDevice.DeviceState newState);

        /// <summary>
        /// Delegate for CSB event (CONTROL, APDU, ATR, CARD Command, CARD Answer...)
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        public delegate bool ExchangeCallback(TCP device, Byte slot, Byte[] buffer);

        /// <summary>
        /// Delegate for CSB event Power On/Off command
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public delegate bool CardPowerCommandCallback(TCP device, Byte slot);

        /// <summary>
        /// Delegate for CSB event Power On response
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public delegate bool CardPoweredResponseCallback(TCP device, Byte slot, Byte[] atr);


        /// <summary>
        /// Card insertion event
        /// </summary>
        public CardMoveCallback OnCardInsert;

        /// <summary>
        /// Card removal event
        /// </summary>
        public CardMoveCallback OnCardRemove;

        /// <summary>
        /// Card send command event
        /// </summary>
        public ExchangeCallback OnCardCommand;

        /// <summary>
        /// Card response event
        /// </summary>
        public ExchangeCallback OnCardResponse;

        /// <summary>
        /// Dsc Control command event
        /// </summary>
        public ExchangeCallback OnControlCommand;

        /// <summary>
        /// SDC Control response event
        /// </summary>
        public ExchangeCallback OnControlResponse;

        /// <summary>
        /// Power On command event
        /// </summary>
        public CardPowerCommandCallback OnPowerOnCommand;

        /// <summary>
        /// Power Off command event
        /// </summary>
        public CardPowerCommandCallback OnPowerOffCommand;

        /// <summary>
        /// Power On response event
        /// </summary>
        public CardPoweredResponseCallback OnPowerOnResponse;

        /// <summary>
        /// Deivice State change event
        /// </summary>
        public DeviceStateChange OnDeviceStateChange;
        #endregion // Event handlers

    }
}
