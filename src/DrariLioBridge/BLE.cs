/*
 * Bridges one Bluetooth LE smart card reader to a root-enumerated driver instance and reports its
 * state, battery and card traffic to the host program. Static members install and remove driver
 * instances through DevconInstaller and run BLE scans, whose adapter callback meets the waiting
 * caller on a shared Barrier. Start launches a supervisor thread that scans, picks the result
 * whose address matches the configured one, builds a BleDevice wired to this class's handlers, and
 * then blocks on a named event keyed by that address. Stop, or a dropped connection, signals that
 * event to end or restart the pass. The address, instance number, security parameters, device,
 * adapter and scan results are static, so every BLE object shares them.
 */
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BLE;
using VeldaNix.LibCs;
using DrariLioBridge.Common;
using DrariLioBridge.Config;
using DrariLioBridge.Device;
using DrariLioBridge.Driver;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BleDevice = daldaVan.Device.BleDevice;
using BleDriverConfig = daldaVan.Config.BleDriverConfig;
using SecureConnectionParameters = daldaVan.Device.SecureConnectionParameters;

namespace DrariLioBridge
{
    /// <summary>
    /// Instances hold only the callback delegates, the cached device and battery values and the
    /// supervisor flags. Creating a second BLE rewrites the shared instance number and clears the
    /// shared security parameters that the first one uses.
    /// </summary>
    public class BLE : IDisposable
    {

        /// <summary>
        /// Chooses which key slot SetDeviceAuth writes into the security parameters; User and Admin
        /// map to the matching AuthenticationKeyIndex.
        /// </summary>
        public enum AuthMode
        {
            User,
            Admin
        }

        /// <summary>
        /// The supervisor thread writes this state and raises OnBridgeStateChange on each change.
        /// Start reads it after core_started is signalled and treats SCAN and RUN as success.
        /// </summary>
        public enum BridgeState
        {
            /// <summary>
            /// Device driver not ready.
            /// </summary>
            OFF,
            /// <summary>
            /// Device scanning.
            /// </summary>
            SCAN,
            /// <summary>
            /// Device driver ready.
            /// </summary>
            RUN,
            /// <summary>
            /// Device driver fail to start.
            /// </summary>
            ERROR
        }

        /// <summary>
        /// Results are returned as these members cast to uint. No member sets a value, so each
        /// number is its position in the list, which matches the values in the summaries.
        /// </summary>
        public enum BridgeErrorState
        {
            /// <summary>
            /// Value 0	No error
            /// </summary>
            Error_No_Error,
            /// <summary>
            /// Value 1	Parse error
            /// </summary>
            Error_Parse_Error,
            /// <summary>
            /// Value 2	Reader error
            /// </summary>
            Error_Reader_Error,
            /// <summary>
            /// Value 3	Card error
            /// </summary>
            Error_Card_Error,
            /// <summary>
            /// Value 4 Driver error
            /// </summary>
            Error_Driver_Error,
            /// <summary>
            /// Value 5 Registry error
            /// </summary>
            Error_Registry_Error,
            /// <summary>
            /// Value 6	Scan BLE no error
            /// </summary>
            Scan_Ble_No_Error,
            /// <summary>
            /// Value 7	Scan BLE error interface
            /// </summary>
            Scan_Ble_Error_Interface,
            /// <summary>
            /// Value 8	Scan BLE no reader
            /// </summary>
            Scan_Ble_No_Reader,
            /// <summary>
            /// Value 9 Scan BLE no compliant reader
            /// </summary>
            Scan_Ble_No_Compliant_Reader,
            /// <summary>
            /// Value 10 BT device not found or driver disabled
            /// </summary>
            Error_Address_Error,
            /// <summary>
            /// Value 11 Already started
            /// </summary>
            Error_Already_Running,
            /// <summary>
            /// Value 12 Ble error
            /// </summary>
            Error_Ble_Error,
            /// <summary>
            /// Value 13 Event error
            /// </summary>
            Error_Event_Error,
            /// <summary>
            /// Value 14 Instance 
            /// </summary>
            Error_Instance_Error,
            /// <summary>
            /// Value 15 Id error
            /// </summary>
            Error_Id_Error,
            /// <summary>
            /// Value 16
            /// </summary>
            Error_LastId_Error,
            /// <summary>
            /// Value 17
            /// </summary>
            Error_Negid_Error,
            /// <summary>
            /// Value 18 no driver
            /// </summary>
            Error_Driver_Not_Exist,
            /// <summary>
            /// Value 19 Already Stoped
            /// </summary>
            Error_Bridge_Off,
            /// <summary>
            /// Value 20  Process join Error
            /// </summary>
            Error_Bridge_Join
        }

        /// <summary>
        /// Handler type for OnBridgeStateChange. It is called synchronously on the supervisor
        /// thread, so a slow handler delays the scan or connection step that follows it.
        /// </summary>
        public delegate void BridgeStateChange(
            BridgeState value
            );
        /// <summary>
        /// Returns the volatile state last written by the supervisor thread; it can change between
        /// two calls while that thread runs.
        /// </summary>
        public BridgeState GetSupervisorState()
        { return _BridgeState; }

        /// <summary>
        /// Invoked on the supervisor thread with SCAN at the start of every pass, RUN on a
        /// connection, ERROR on a fatal setup failure and OFF on a normal exit. A null value is
        /// allowed and is checked before each call.
        /// </summary>
        public BridgeStateChange OnBridgeStateChange;

        /// <summary>
        /// Set by Suspend and cleared by Restart. When it is true at supervisor exit, the device is
        /// stopped without a disconnect and the runtime registry entry is kept.
        /// </summary>
        private bool _bSuspend;
        /// <summary>
        /// Static, so the constructor, Restart and Suspend all overwrite the one value from which
        /// the supervisor builds its driver name.
        /// </summary>
        private static uint _instance_number;
        /// <summary>
        /// Static address that the supervisor matches scan results against. Its string form also
        /// names the event that Stop and the connection callbacks signal.
        /// </summary>
        private static BluetoothAddress _bt_address;
        /// <summary>
        /// Primary service UUID string of the last matched scan result, stored when the supervisor
        /// builds the device.
        /// </summary>
        private static string _bt_uuid;
        /// <summary>
        /// Security parameters handed to each BleDevice the supervisor creates. They stay null
        /// until SetDeviceAuth is called, and the constructor resets them to null.
        /// </summary>
        private static SecureConnectionParameters _secure;
        /// <summary>
        /// Optional sink for user notifications; every use is guarded by a null check.
        /// </summary>
        private IUserInterface _feedbackMsgToParent;
        private string notify_title = "Core Manager";
        /// <summary>
        /// Messages for NotifyUser, picked by failure: event creation, driver registry, adapter
        /// open, device start on the first pass, and device start on a later pass. The last one is
        /// sent as info rather than error.
        /// </summary>
        private string[] notify_error =
        {
            "Unable to create synchronisation event !!!",    // 0
            "Unable to create device runtime registry !!!",  // 1
            "No access to the BLE interface !!!",            // 2
            "Unable to start the device !!!",                // 3
            "Unable to get Bluetooth services"                // 4
        };

        /// <summary>
        /// Static handle of the last supervisor thread started. Stop(true) and Join wait on it, and
        /// each new Start replaces it.
        /// </summary>
        private static Thread coreBridgeThread = null;
        /// <summary>
        /// True from just before the supervisor thread starts until Stop or a fatal setup error
        /// clears it. Start refuses to launch a second thread while it is set.
        /// </summary>
        private volatile bool supervisor_running = false;
        /// <summary>
        /// Signalled by the supervisor once it has an outcome for Start's caller: an error, a pass
        /// that found no device, or a connection. Because it is auto-reset, each wait consumes one
        /// signal.
        /// </summary>
        private volatile AutoResetEvent core_started = new AutoResetEvent(false);
        /// <summary>
        /// Set by the connection-error and device-off callbacks before they signal the event, so
        /// the supervisor's wait can tell a dropped device from a stop request.
        /// </summary>
        private volatile bool device_off = false;
        private volatile BridgeState _BridgeState = BridgeState.OFF;
        /// <summary>
        /// Result holder for StartA and StopA, which wrap it in an already-completed task.
        /// </summary>
        private uint _bridge_state_error_code;

        private static void TraceBle(string message)
        {
        }

        /// <summary>
        /// Reports the address and instance of the first process-list entry whose second
        /// '@'-separated field contains '#'. For example, an entry X@ROOT#SMARTCARDREADER#0003
        /// yields address X and instance 3. If no entry qualifies, or reading or parsing throws, it
        /// returns false with an empty address and instance 0.
        /// </summary>
        public static bool IsRestartNeeded(out string address, out uint instance)
        {
            // The out values get their defaults first so that every false return leaves them empty
            // and zero.
            address = "";
            instance = 0;
            try
            {
                List<string> processList = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(processList);
                foreach (string item in processList)
                {
                    string[] words = Regex.Split(item, @"[@]+");
                    string[] args = new string[3];
                    args[2] = "run";
                    args[0] = string.Format("--device={0}", words[0]);
                    // An entry without '@' has no second field, so words[1] throws and the catch
                    // below ends the whole search. A second field without '#' is simply skipped.
                    int index = words[1].LastIndexOf('#');
                    if (-1 != index)
                    {
                        index++;
                        // Parses the digits after the last '#'. A non-numeric suffix throws and is
                        // caught in the same way.
                        index = Int32.Parse(words[1].Substring(index));
                        args[1] = string.Format("--instance={0}", index);
                        TraceBle(string.Format("Restart {0} {1}", args[0], args[1]));
                        address = words[0];
                        instance = (uint)index;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                TraceBle("Fails to read process list file : " + e.Message);
            }
            return false;
        }

        #region static BLE driver management functions

        /// <summary>
        /// Installs a new BLE driver instance with the given device and slot names and reports its
        /// number. It lists the BLE driver devices before and after Install, takes the entry that
        /// appeared, and parses the digits after its last '#'. On each failure return
        /// InstanceNumber still holds 99, and ErrorReason carries a BridgeErrorState value on every
        /// return.
        /// </summary>
        public static bool DriverInstall(string DeviceName, string[] SlotNames, out uint InstanceNumber, out uint ErrorReason)
        {
            TraceBle(string.Format("Installing BLE device {0}", DeviceName));
            InstanceNumber = 99;

            // Null or empty inputs return false before the registry is read or the driver is
            // touched.
            if ((DeviceName == null) || (DeviceName.Length == 0))
            {
                TraceBle("Device Name is null or empty");
                ErrorReason = (uint)BridgeErrorState.Error_No_Error;
                return false;
            }
            if ((SlotNames == null) || (SlotNames.Length == 0))
            {
                TraceBle("Slot name is null or empty");
                ErrorReason = (uint)BridgeErrorState.Error_No_Error;
                return false;
            }

            // Snapshot of the BLE driver devices taken before installing. It is compared with the
            // list taken afterwards to find the new instance's device name.
            List<string> driversDeviceList = new List<string>();
            DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceList, true, false);

            TraceBle("Install Windows Driver");
            DevconInstaller driver = new DevconInstaller(DevconInstaller.eDriverType.BLE);
            if (driver != null)
            {
                // Install returns an array, and an empty array counts as failure.
                if (0 == driver.Install("0010", SlotNames.Length, 10000, DeviceName, SlotNames).Length)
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

            List<string> driversDeviceListAfter = new List<string>();
            DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceListAfter, true, false);

            // Fallback name, used only when the list grew but every later entry was already
            // present before. It then parses to instance 0.
            string DriverDeviceName = "ROOT#SMARTCARDREADER#0000";
            // The list must have grown; otherwise the new instance cannot be told apart and
            // Error_Id_Error is returned. With an empty earlier list the first later entry is
            // taken; otherwise the first entry missing from the earlier list is taken.
            if (driversDeviceListAfter.Count > driversDeviceList.Count)
            {
                if (driversDeviceList.Count > 0)
                {
                    for (int i = 0; i < driversDeviceListAfter.Count; i++)
                    {
                        if (!driversDeviceList.Contains(driversDeviceListAfter[i]))
                        {
                            DriverDeviceName = driversDeviceListAfter[i];
                            break;
                        }
                    }
                }
                else
                {
                    DriverDeviceName = driversDeviceListAfter[0];
                }
            }
            else
            {
                TraceBle("No Driver ID found. ?????");
                ErrorReason = (uint)BridgeErrorState.Error_Id_Error;
                return false;
            }

            // The instance number is the text after the last '#', so ROOT#SMARTCARDREADER#0012
            // gives 12. A name with no '#' fails with Error_LastId_Error, and non-digit text makes
            // uint.Parse throw out of this method.
            int lastIndex = DriverDeviceName.LastIndexOf('#');
            if (-1 == lastIndex)
            {
                ErrorReason = (uint)BridgeErrorState.Error_LastId_Error;
                return false;
            }
            lastIndex++;
            InstanceNumber = uint.Parse(DriverDeviceName.Substring(lastIndex));
            if (InstanceNumber < 0)
            {
                ErrorReason = (uint)BridgeErrorState.Error_Negid_Error;
                return false;
            }

            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            return true;
        }
        /// <summary>
        /// Removes the driver instance whose device key exists in the read-only driver
        /// configuration; the key pads the number to four digits, so instance 7 becomes
        /// ROOT#SMARTCARDREADER#0007. The removal uses the DriverID stored in that configuration.
        /// Remove's own result is not checked, so success means the key was found and Remove
        /// returned.
        /// </summary>
        public static bool DriverUninstall(uint InstanceNumber, out uint ErrorReason)
        {
            TraceBle(string.Format("Removing Driver Instance {0}", InstanceNumber));

            BleDriverConfig driver_configuration = new BleDriverConfig(BleDriverConfig.Mode.ReadOnly);
            if (!driver_configuration.Create())
            {
                TraceBle(string.Format("BLE instance {0} unable to access registry.", InstanceNumber));
                ErrorReason = (uint)BridgeErrorState.Error_Registry_Error;
                return false;
            }

            BleDriverConfig.DeviceConfig driver_config = new BleDriverConfig.DeviceConfig(driver_configuration, string.Format("ROOT#SMARTCARDREADER#{0:D4}", InstanceNumber));

            // A missing device key means no such instance is configured. It is reported as
            // Error_Driver_Error without calling the installer.
            if (driver_config.GetDeviceKey() == null)
            {
                TraceBle("This driver instance does not exist.");
                ErrorReason = (uint)BridgeErrorState.Error_Driver_Error;
                return false;
            }

            DevconInstaller driver = new DevconInstaller(DevconInstaller.eDriverType.BLE);
            if (driver != null)
            {
                driver.DeviceInstance = driver_config.DriverID;
                driver.Remove();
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
        /// <summary>
        /// Answers from the registry alone through DevconInstaller. The out values are preset to
        /// null before the lookup fills them.
        /// </summary>
        public static bool IsDriverInstalled(uint InstanceNumber, out string DeviceName, out string[] SlotNames)
        {
            DeviceName = null;
            SlotNames = null;

            return DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, InstanceNumber, out DeviceName, out SlotNames);
        }
        #endregion
        #region Bridge functions

        /// <summary>
        /// Handler types for card and control traffic. Each receives the BLE object, the slot and
        /// the data, and its bool result goes back to the BleDevice through the forwarding methods
        /// at the end of the class.
        /// </summary>
        public delegate bool ExchangeCallback(
                        BLE device,
                    byte slot,
                        byte[] buffer
                        );
        public delegate bool CardMoveCallback(
                        BLE device,
                    byte slot
                    );
        public delegate bool CardPowerCommandCallback(
                        BLE device,
                    byte slot
                    );
        public delegate bool CardPoweredResponseCallback(
                        BLE device,
                    byte slot,
                        byte[] atr
                        );

        /// <summary>
        /// Handler types for device and battery changes. The forwarding callbacks call them only
        /// when the reported value differs from the cached one.
        /// </summary>
        public delegate void DeviceStateChange(
                        BleDevice.DeviceState newState
                        );

        public delegate void DeviceBatteryStateChange(
                        BleDevice.BatteryState newBatteryState
                        );
        public delegate void DeviceBatteryLevelChange(
                        uint level
                        );

        /// <summary>
        /// Public hooks raised from the BleDevice callbacks, with this BLE object in place of the
        /// device. When a hook is null, the matching forwarder returns true.
        /// </summary>
        public CardMoveCallback OnCardInsert;
        public CardMoveCallback OnCardRemove;
        public ExchangeCallback OnCardCommand;
        public ExchangeCallback OnCardResponse;
        public ExchangeCallback OnControlCommand;
        public ExchangeCallback OnControlResponse;
        public CardPowerCommandCallback OnPowerOnCommand;
        public CardPowerCommandCallback OnPowerOffCommand;
        public CardPoweredResponseCallback OnPowerOnResponse;
        public DeviceStateChange OnDeviceStateChange;
        public DeviceBatteryStateChange OnDeviceBatteryStateChange;
        public DeviceBatteryLevelChange OnDeviceBatteryLevelChange;
        /// <summary>
        /// Cached device state, Missing until the first OnBleProcess report; GetDeviceState returns
        /// it.
        /// </summary>
        private BleDevice.DeviceState _device_state = BleDevice.DeviceState.Missing;

        private BleDevice.BatteryState _battery_state = BleDevice.BatteryState.NotCharging;
        /// <summary>
        /// GetDeviceBatteryLevel returns this initial value until OnBleBatteryLevel reports a
        /// different level.
        /// </summary>
        private uint _battery_level = 101;
        /// <summary>
        /// Device built by the latest supervisor pass. It is static and never cleared on exit, so
        /// Disconnect, Resume, Control and the Inject methods keep reaching the last device
        /// created.
        /// </summary>
        private static BleDevice streamDevice = null;
        /// <summary>
        /// Compliant scan results, filled by OnBleScanTerminated and searched by the supervisor for
        /// its address. The supervisor clears it before each scan.
        /// </summary>
        private static List<DeviceInfo> _deviceInfoList = new List<DeviceInfo>();

        /// <summary>
        /// Stores the instance number and the notification sink. Because the instance number and
        /// security parameters are static, this resets them for every BLE object. The address is
        /// left as it was; Start fails with Error_Address_Error until SetDeviceAddr provides one.
        /// </summary>
        public BLE(uint InstanceNumber, IUserInterface inter)
        {
            _instance_number = InstanceNumber;
            _secure = null;
            _bSuspend = false;
            _feedbackMsgToParent = inter;
        }

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the core_started event is released here; the supervisor thread, the named event and
        /// the device are left alone. Start and the supervisor both use core_started, so neither
        /// can run after disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (core_started != null)
                {
                    core_started.Dispose();
                    core_started = null;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer runs the same release with disposing set to false; the disposed flag stops
        /// a second release.
        /// </summary>
        ~BLE()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Set once by Dispose, so repeated calls do nothing.
        /// </summary>
        protected bool disposed = false;

        /// <summary>
        /// Stop and the callbacks open the event named by the current address. Changing it while a
        /// supervisor runs therefore points them at a different event from the one the supervisor
        /// waits on.
        /// </summary>
        public void SetDeviceAddr(BluetoothAddress addr)
        {
            _bt_address = addr;
        }

        public BluetoothAddress GetDeviceAddr()
        {
            return _bt_address;
        }
        /// <summary>
        /// Holds the primary service UUID of the last matched scan result. It is null until a
        /// supervisor pass has matched the address.
        /// </summary>
        public string GetDeviceUuid()
        {
            return _bt_uuid;
        }

        public uint GetDeviceDriverInstance()
        {
            return _instance_number;
        }

        /// <summary>
        /// Builds fresh security parameters: the key index from authMode, a copy of secretKey so
        /// later changes to the caller's array have no effect, AES-128 authentication and secure
        /// communication. They reach the reader only when the supervisor next creates a BleDevice,
        /// so they must be set before Start or a rescan to apply. A null key throws.
        /// </summary>
        public void SetDeviceAuth(AuthMode authMode, byte[] secretKey)
        {
            _secure = new SecureConnectionParameters();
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
        /// Body of the supervisor thread. It creates the named event and opens the driver
        /// configuration, then loops: scan, reopen the adapter, build and start a BleDevice for the
        /// matching result, and wait on the event. A signal with device_off set closes the adapter,
        /// waits TimeBeforeNextScan and rescans; any other signal ends the loop. A fatal setup
        /// error sets ERROR, clears supervisor_running, releases core_started and returns at once.
        /// </summary>
        private void CoreSupervisorBleProc()
        {
            bool devicePresent = false;
            // Driver device name for this instance; instance 3 gives ROOT#SMARTCARDREADER#0003. It
            // keys both the runtime registry entry and the device configuration.
            string driverName = string.Format("ROOT#SMARTCARDREADER#{0:D4}", _instance_number);

            // Only a start failure on the first successful match is fatal. On later passes such a
            // failure is reported as info and the loop scans again.
            bool firstScan = true;

            _BridgeState = BridgeState.OFF;
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "DrariLioBleBridge";
            }
            TraceBle("Core Process");
            TraceBle(string.Format("BLE {0} device background supervisor is ON", _bt_address));
            Process currentProcess = Process.GetCurrentProcess();

            // Event named by the address. Stop, OnBleErrorConnection and OnBleIsOff open it by
            // that name to wake this thread.
            EventWaitHandle Event = NamedEvent.Create(_bt_address.ToString(), false, EventResetMode.AutoReset);
            if (Event == null)
            {
                TraceBle("Unable to create synchronisation event");
                if (_feedbackMsgToParent != null)
                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[0], "error");
                supervisor_running = false;
                _BridgeState = BridgeState.ERROR;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange(_BridgeState);
                }
                TraceBle("CORE ERROR EVENT");
                // Releases the thread blocked in Start, which reads ERROR and returns
                // Error_Ble_Error.
                core_started.Set();
                return;
            }

            BleDriverConfig driver_configuration = new BleDriverConfig(BleDriverConfig.Mode.ReadOnly);
            if (!driver_configuration.Create())
            {
                driver_configuration = null;
                TraceBle("unable to create device runtime registry.");
                Event.Close();
                if (_feedbackMsgToParent != null)
                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[1], "error");
                supervisor_running = false;
                _BridgeState = BridgeState.ERROR;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange(_BridgeState);
                }
                TraceBle("CORE ERROR REGISTRY");
                core_started.Set();
                return;
            }

            // Per-device settings read once and reused on every pass, including MinimumScanTime
            // and TimeBeforeNextScan.
            BleDriverConfig.DeviceConfig driver_config = new BleDriverConfig.DeviceConfig(driver_configuration, driverName);

            while (true)
            {
                // Drops any signal left from an earlier pass, so only a signal raised after this
                // point can end the next wait.
                Event.Reset();
                // A Stop that cleared the flag before this check ends the loop here. A later Stop
                // is seen here on the next pass, by the inner while condition, or through its
                // signal.
                if (!supervisor_running)
                {
                    TraceBle("Exit from core supervisor");
                    break;
                }
                devicePresent = false;
                _BridgeState = BridgeState.SCAN;
                if (OnBridgeStateChange != null)
                {
                    OnBridgeStateChange(_BridgeState);
                }
                // Drops participants left by an earlier unfinished scan, so the count starts at
                // zero before this thread and the scan callback join.
                if (ble_scan_barrier.ParticipantsRemaining != 0)
                {
                    ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
                }
                _deviceInfoList.Clear();
                ble_scan_barrier.AddParticipant();
                // The return value is ignored. If the adapter fails to open, no participant is
                // added for the callback, so the wait below completes alone and the empty list
                // leads to a rescan.
                LoadReaderListBLE((uint)driver_config.MinimumScanTime);
                if (ble_scan_barrier.ParticipantsRemaining > 0)
                {
                    // Waits until OnBleScanTerminated also signals, which ends the phase.
                    ble_scan_barrier.SignalAndWait();
                }
                // timeout 
                if (ble_scan_barrier.ParticipantsRemaining != 0)
                {
                    // After a completed phase the remaining count equals the participant count, so
                    // this removes them all and returns the barrier to zero.
                    ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
                }

                // The scan callback closes the shared adapter, so it is opened again here for the
                // connection. Failure to open it is fatal.
                bleAdapter = WindowsAdapter.Instance;
                if (!bleAdapter.Open())
                {
                    TraceBle("No access to the BLE interface!");
                    bleAdapter = null;
                    Event.Close();
                    if (_feedbackMsgToParent != null)
                        _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[2], "error");
                    supervisor_running = false;
                    _BridgeState = BridgeState.ERROR;
                    if (OnBridgeStateChange != null)
                    {
                        OnBridgeStateChange(_BridgeState);
                    }
                    TraceBle("CORE ERROR BLE");
                    core_started.Set();
                    return;
                }

                // Addresses are compared by their string form. The first match is used, and the
                // loop stops after it is started.
                for (int i = 0; i < _deviceInfoList.Count; i++)
                {
                    if (_deviceInfoList[i].Address.ToString() == _bt_address.ToString())
                    {
                        // A fresh address object is built from the result's raw bytes. The primary
                        // service UUID is kept both as a BluetoothUuid and as the string that
                        // GetDeviceUuid returns.
                        BluetoothAddress bleAddress = new BluetoothAddress((byte[])(_deviceInfoList[i].Address));

                        BluetoothUuid blePrimaryService = new BluetoothUuid(_deviceInfoList[i].GetPrimaryServiceUuidString());
                        _bt_uuid = _deviceInfoList[i].GetPrimaryServiceUuidString();

                        // Records the device name, address, driver name, this process id and the
                        // service UUID in the runtime registry before the device starts. The entry
                        // is removed again on a fatal start failure or a non-suspended exit.
                        driver_configuration.InstallRuntime(driver_config.DeviceName, _bt_address.ToString(), driverName, currentProcess.Id.ToString(), _deviceInfoList[i].GetPrimaryServiceUuidString());
                        // Each pass builds a new BleDevice bound to this class's handlers, the
                        // reopened adapter and the current security parameters, with bonding
                        // turned off.
                        streamDevice = new BleDevice(_bt_address.ToString(), new BleDriverConfig.DeviceRuntime(driver_configuration, driverName), new BleDriverConfig.DeviceConfig(driver_configuration, driverName), _feedbackMsgToParent);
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
                        streamDevice._bleAdapter = bleAdapter;
                        streamDevice._bleAddress = bleAddress;
                        streamDevice._blePrimaryService = blePrimaryService;
                        streamDevice._secureConnectionParameters = _secure;
                        streamDevice._useBonding = false;
                        streamDevice._deviceInfo = _deviceInfoList[i];
                        // Cleared before the start so that a device_off left by the previous
                        // connection does not turn the next wake into a rescan.
                        device_off = false;

                        if (firstScan)
                        {
                            // On the first pass a failed start closes the adapter, removes the
                            // runtime entry and ends the thread with ERROR.
                            if (!streamDevice.Start())
                            {
                                if (bleAdapter != null)
                                {
                                    bleAdapter.Close();
                                    bleAdapter = null;
                                }

                                driver_configuration.UninstallRuntime(driverName);

                                supervisor_running = false;
                                _BridgeState = BridgeState.ERROR;
                                if (OnBridgeStateChange != null)
                                {
                                    OnBridgeStateChange(_BridgeState);
                                }
                                TraceBle("unable to start the device.");
                                core_started.Set();
                                Event.Close();
                                if (_feedbackMsgToParent != null)
                                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[3], "error");
                                return;
                            }
                            // firstScan is cleared only after a successful start, so a pass with
                            // no matching result keeps the next start failure fatal.
                            devicePresent = true;
                            firstScan = false;
                            break;
                        }
                        else
                        {
                            // A failed start on a later pass notifies the user and falls through
                            // to the no-device path, which closes the adapter and waits before
                            // scanning again.
                            if (!streamDevice.Start())
                            {
                                if (_feedbackMsgToParent != null)
                                    _feedbackMsgToParent.NotifyUser(1000, notify_title, notify_error[4], "info");
                                devicePresent = false;
                                break;
                            }
                            devicePresent = true;
                            break;
                        }
                    }
                }
                // Covers no matching result and a failed non-fatal start. Start is released while
                // the state is SCAN, so it returns no error; the thread then sleeps
                // TimeBeforeNextScan and loops.
                if (!devicePresent)
                {
                    TraceBle("unable to find BT device from scan.");
                    if (bleAdapter != null)
                    {
                        bleAdapter.Close();
                        bleAdapter = null;
                    }
                    TraceBle("CORE SCAN AGAIN");
                    core_started.Set();
                    Thread.Sleep(driver_config.TimeBeforeNextScan);
                    continue;
                }
                else
                {
                    // On a connection this raises RUN, releases Start, and then blocks until the
                    // named event is signalled.
                    _BridgeState = BridgeState.RUN;
                    if (OnBridgeStateChange != null)
                    {
                        OnBridgeStateChange(_BridgeState);
                    }
                    TraceBle("CORE RUN");
                    core_started.Set();

                    bool bRescan = false;
                    // Waits without a timeout. The loop condition lets a Stop that arrived during
                    // the connection skip the wait entirely and fall through to teardown.
                    while (supervisor_running)
                    {
                        try
                        {
                            if (Event.WaitOne())
                            {
                                // device_off is set by the disconnect callbacks before they
                                // signal. With it set, the adapter is closed and a fresh pass
                                // starts after TimeBeforeNextScan.
                                if (device_off)
                                {
                                    device_off = false;

                                    if (bleAdapter != null)
                                    {
                                        bleAdapter.Close();
                                        bleAdapter = null;
                                    }
                                    Thread.Sleep(driver_config.TimeBeforeNextScan);
                                    bRescan = true;
                                    break;
                                }
                                else
                                {
                                    // Any other signal, including the one from Stop, leaves both
                                    // loops and goes to the teardown below.
                                    TraceBle("CoreSupervisorBleProc: signaled");
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception during the wait is traced and shown to the user, and
                            // the wait repeats while the flag stays set.
                            if (e is ThreadInterruptedException)
                            {
                                TraceBle("CoreSupervisorBleProc: Exception " + e.Message);
                            }
                            else
                            {
                                TraceBle("CoreSupervisorBleProc: Exception " + e.Message);
                            }
                            if (_feedbackMsgToParent != null)
                                _feedbackMsgToParent.NotifyUser(1000, notify_title, e.Message, "error");
                        }
                    }
                    // A rescan returns to the top of the outer loop, which resets the event and
                    // checks supervisor_running before scanning.
                    if (bRescan)
                        continue;
                    break;
                }
            }
            // Teardown when not suspended: an idle device first gets a battery check, then is
            // stopped and disconnected. After Suspend the device is only stopped, with false.
            Event.Close();
            if (streamDevice != null)
            {
                if (!_bSuspend)
                {
                    if (streamDevice.GetDeviceState() == BleDevice.DeviceState.Idle)
                        streamDevice.CheckBleBattery(true);
                    streamDevice.Stop(true);
                    streamDevice.Disconnect();
                }
                else
                {
                    streamDevice.Stop(false);
                }
            }
            if (bleAdapter != null)
            {
                bleAdapter.Close();
                bleAdapter = null;
            }
            // The runtime entry survives a suspended exit; every other exit removes it.
            if (!_bSuspend)
            {
                driver_configuration.UninstallRuntime(driverName);
            }

            // OFF is raised last, after the device and adapter have been released.
            _BridgeState = BridgeState.OFF;
            if (OnBridgeStateChange != null)
            {
                OnBridgeStateChange(_BridgeState);
            }
            TraceBle("CoreSupervisorBleProc: exiting");
        }

        /// <summary>
        /// Queries Win32_PnPEntity through WMI and judges only the first entity whose Name contains
        /// the name filter. A status of OK, Degraded or Pred Fail counts as working. Entities whose
        /// Name or Status is null throw on ToString and are skipped, and no match at all gives
        /// false.
        /// </summary>
        private bool check_driver_instance_status()
        {
            Version version = Assembly.GetAssembly(typeof(BLE)).GetName().Version;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Name, Status from Win32_PnPEntity");
            if (searcher != null)
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        string name = queryObj.GetPropertyValue("Name").ToString();
                        string status = queryObj.GetPropertyValue("Status").ToString();
                        if (name.Contains("VeldaNix"))
                        {
                            TraceBle(string.Format("Device name: {0}", name));
                            TraceBle(string.Format("This is version {0}.", version));
                            TraceBle(string.Format("\tStatus: {0}", status));
                            bool working = ((status == "OK") || (status == "Degraded") || (status == "Pred Fail")) ? true : false;
                            TraceBle(string.Format("\tWorking ?: {0}", working));
                            return working;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the same checks and launch as Start, but stores each result in
        /// _bridge_state_error_code and returns it as an already-completed task. The blocking wait
        /// happens on the calling thread.
        /// </summary>
        private Task<uint> StartA()
        {
            // A missing address fails before any registry or WMI access, since the supervisor
            // needs it both for the event name and for matching.
            if ((_bt_address == null) || (_bt_address.ToString().Length == 0))
            {
                TraceBle("BlueTooth address is null or empty");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error; // BT Device not found
                return Task.FromResult<uint>(_bridge_state_error_code);
            }
            if (_instance_number < 0)
            {
                TraceBle("Driver Instance is negative");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Instance_Error; // error on instance
                return Task.FromResult<uint>(_bridge_state_error_code);
            }
            List<string> driversDeviceList = new List<string>();
            try
            {
                // At least one BLE driver device must exist in the registry. An empty list is
                // reported as Error_Address_Error and a registry exception as Error_Driver_Error.
                DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceList, false, false);
                TraceBle("Start : List driver device");
                if (driversDeviceList.Count == 0)
                {
                    TraceBle("Start : Driver does not exist");
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error; // BT Device not found
                    return Task.FromResult<uint>(_bridge_state_error_code);
                }
            }
            catch
            {
                TraceBle("Driver Instance does not exist");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Driver_Error; // error on registry
                return Task.FromResult<uint>(_bridge_state_error_code);
            }
            // The installed driver must also be in a working Plug and Play state; otherwise the
            // result is Error_Address_Error.
            if (!check_driver_instance_status())
            {
                TraceBle("Start : Driver is disabled");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error; // BT Device not found
                return Task.FromResult<uint>(_bridge_state_error_code);
            }
            if (!supervisor_running)
            {
                TraceBle("starting");
                // A start signal left by a later pass of an earlier run is cleared first.
                core_started.Reset();
                // The flag is raised before the thread starts, because the supervisor loop exits
                // at once if it reads false.
                coreBridgeThread = new Thread(CoreSupervisorBleProc);
                supervisor_running = true;
                coreBridgeThread.Start();
                TraceBle("starting wait");
                // Blocks without a timeout until the supervisor signals ERROR, SCAN after an
                // unmatched pass, or RUN.
                core_started.WaitOne();
                TraceBle("starting done");
                // Maps the state seen after the signal. SCAN and RUN both mean success, because a
                // scan that found nothing keeps retrying in the background; OFF and ERROR give
                // Error_Ble_Error.
                if (_BridgeState == BridgeState.OFF)
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Ble_Error; // bridge fails error
                }
                else if (_BridgeState == BridgeState.SCAN)
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error; // scan is running
                }
                else if (_BridgeState == BridgeState.RUN)
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error; // bridge is running
                }
                else
                {
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Ble_Error; // bridge fails error
                }
            }
            else
            {
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Already_Running;       // already running
            }
            TraceBle("StartA end");

            return Task.FromResult<uint>(_bridge_state_error_code);
        }

        /// <summary>
        /// Runs StartA on a thread-pool thread so that the wait for core_started does not block the
        /// caller. The result is the same code StartA stores.
        /// </summary>
        public async Task<uint> StartAsync()
        {
            TraceBle("StartAsync request");
            return await Task.Run<uint>(() =>
            {
                return StartA();
            });
        }

        /// <summary>
        /// Synchronous form with the same checks and state mapping as StartA. It returns the code
        /// directly without storing it.
        /// </summary>
        public uint Start()
        {
            TraceBle("Start request");
            if ((_bt_address == null) || (_bt_address.ToString().Length == 0))
            {
                TraceBle("BlueTooth address is null or empty");
                return (uint)BridgeErrorState.Error_Address_Error; // BT Device not found
            }
            if (_instance_number < 0)
            {
                TraceBle("Driver Instance is negative");
                return (uint)BridgeErrorState.Error_Instance_Error; // error on instance
            }

            try
            {
                List<string> driversDeviceList = new List<string>();
                DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.BLE, driversDeviceList, false, false);
                TraceBle("Start : List driver device");
                if (driversDeviceList.Count == 0)
                {
                    TraceBle("Start : Driver does not exist");
                    return (uint)BridgeErrorState.Error_Address_Error; // BT Device not found
                }
            }
            catch
            {
                TraceBle("Driver Instance does not exist");
                return (uint)BridgeErrorState.Error_Driver_Error; // error on registry
            }

            if (!check_driver_instance_status())
            {
                TraceBle("Start : Driver is disabled");
                return (uint)BridgeErrorState.Error_Address_Error; // BT Device not found
            }
            // A second Start while a supervisor runs only returns Error_Already_Running; Restart
            // checks the same flag before calling Start.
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
                if (_BridgeState == BridgeState.OFF)
                {
                    return (uint)BridgeErrorState.Error_Ble_Error; // bridge fails
                }
                else if (_BridgeState == BridgeState.SCAN)
                {
                    return (uint)BridgeErrorState.Error_No_Error; // scan is running
                }
                else if (_BridgeState == BridgeState.RUN)
                {
                    return (uint)BridgeErrorState.Error_No_Error; // bridge is running
                }
                else
                {
                    return (uint)BridgeErrorState.Error_Ble_Error; // unknown state
                }
            }
            else
            {
                return (uint)BridgeErrorState.Error_Already_Running;        // already running
            }
        }

        /// <summary>
        /// Signals the supervisor through the named event and then clears supervisor_running. With
        /// bJoin it waits up to 10000 ms for the thread when the state is RUN or SCAN. Without it,
        /// it polls the runtime process list until this address's entry is gone. If opening the
        /// event throws, Error_Event_Error is returned.
        /// </summary>
        private Task<uint> StopA(bool bJoin = false)
        {
            EventWaitHandle Event = null;
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;

            if (_bt_address == null)
            {
                TraceBle("BlueTooth address is null or empty");
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Address_Error;      // BT Device not found
                return Task.FromResult<uint>(_bridge_state_error_code);
            }

            try
            {
                // Setting the event before clearing the flag wakes a supervisor blocked in its RUN
                // wait; its non-device_off branch then leaves both loops.
                Event = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                Event.Set();
            }
            catch (Exception e)
            {
                TraceBle("[BLE] Stop: " + e.Message);
                _bridge_state_error_code = (uint)BridgeErrorState.Error_Event_Error;        // event error
                return Task.FromResult<uint>(_bridge_state_error_code);
            }

            supervisor_running = false;

            if (bJoin)
            {
                // Only a supervisor in RUN or SCAN is joined; any other state is treated as
                // already off.
                if ((_BridgeState == BridgeState.RUN) || (_BridgeState == BridgeState.SCAN))
                {
                    TraceBle("Wait end of device background supervisor");
                    if (coreBridgeThread != null)
                    {
                        if (!coreBridgeThread.Join(10000))
                        {
                            TraceBle("device background supervisor Join Error");
                            _bridge_state_error_code = (uint)BridgeErrorState.Error_Bridge_Join; // join fails
                        }
                    }
                    TraceBle("device background supervisor is OFF");
                    Event.Close();
                }
                else
                {
                    TraceBle("device background supervisor is OFFLINE");
                    _bridge_state_error_code = (uint)BridgeErrorState.Error_Bridge_Off; // process off
                    Event.Close();
                }
            }
            else
            {
                Process[] appProcesses;
                int wait_count = 0;

                // Finds running processes that have this assembly's file name. If there are none,
                // the process list is not polled.
                appProcesses = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));
                if (appProcesses.Length == 0)
                {
                    TraceBle("No backgroung BLE APP running");
                }
                else
                {
                    while (true)
                    {
                        bool bRetry = false;
                        try
                        {
                            List<string> processList = new List<string>();
                            DevconInstaller.Get_Processes_List_From_Registry(processList);
                            foreach (string item in processList)
                            {
                                // The first '@'-separated field of each entry is its address.
                                // While this address is still listed, the loop sleeps 1 ms and
                                // retries. An entry seen on ten reads gives nine retries and then
                                // a return with no error at the tenth.
                                string[] words = Regex.Split(item, @"[@]+");
                                foreach (Process proc in appProcesses)
                                {
                                    if (_bt_address != null)
                                    {
                                        if (words[0].Equals(_bt_address.ToString()))
                                        {
                                            TraceBle("device background supervisor is not ended yet");
                                            Thread.Sleep(1);
                                            wait_count++;
                                            if (wait_count < 10)
                                            {
                                                bRetry = true;
                                                break;
                                            }
                                            Event.Close();
                                            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;
                                            return Task.FromResult<uint>(_bridge_state_error_code);
                                        }
                                    }
                                }
                                if (bRetry)
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            TraceBle("Stop Fails to read process list file : " + e.Message);
                        }

                        if (bRetry)
                            continue;
                        break;
                    }
                }
                TraceBle("device background process is removed");
                Event.Close();
            }
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error; // ok
            TraceBle("StopA end");
            return Task.FromResult<uint>(_bridge_state_error_code);
        }

        /// <summary>
        /// Runs StopA on a thread-pool thread, so a join of up to 10000 ms does not block the
        /// caller.
        /// </summary>
        public async Task<uint> StopAsync(bool bJoin = false)
        {
            TraceBle("StopAsync request");
            return await Task.Run<uint>(() =>
            {
                return StopA(bJoin);
            });
        }

        /// <summary>
        /// Synchronous form of StopA with the same signalling, join and polling. A join timeout is
        /// only traced, so apart from the early address and event failures it returns
        /// Error_No_Error.
        /// </summary>
        public uint Stop(bool bJoin = false)
        {
            TraceBle("Stop request");
            _bridge_state_error_code = (uint)BridgeErrorState.Error_No_Error;

            if (_bt_address == null)
            {
                TraceBle("BlueTooth address is null or empty");
                return (uint)BridgeErrorState.Error_Address_Error;      // BT Device not found
            }

            EventWaitHandle Event = null;
            try
            {
                Event = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                Event.Set();
            }
            catch (Exception e)
            {
                TraceBle("[BLE] Stop: " + e.Message);
                return (uint)BridgeErrorState.Error_Event_Error;        // event error
            }

            supervisor_running = false;

            if (bJoin)
            {
                if ((_BridgeState == BridgeState.RUN) || (_BridgeState == BridgeState.SCAN))
                {
                    TraceBle("Wait end of device background supervisor");
                    if (coreBridgeThread != null)
                    {
                        if (!coreBridgeThread.Join(10000))
                        {
                            TraceBle("device background supervisor Join Error");
                        }
                    }
                    TraceBle("device background supervisor is OFF");
                    Event.Close();
                }
                else
                {
                    TraceBle("device background supervisor is OFFLINE");
                    Event.Close();
                }
            }
            else
            {
                Process[] appProcesses;
                int wait_count = 0;

                appProcesses = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));
                if (appProcesses.Length == 0)
                {
                    TraceBle("No backgroung BLE APP running");
                }
                else
                {
                    while (true)
                    {
                        bool bRetry = false;
                        try
                        {
                            List<string> processList = new List<string>();
                            DevconInstaller.Get_Processes_List_From_Registry(processList);
                            foreach (string item in processList)
                            {
                                string[] words = Regex.Split(item, @"[@]+");
                                foreach (Process proc in appProcesses)
                                {
                                    if (_bt_address != null)
                                    {
                                        if (words[0].Equals(_bt_address.ToString()))
                                        {
                                            TraceBle("device background supervisor is not ended yet");
                                            Thread.Sleep(1);
                                            wait_count++;
                                            if (wait_count < 10)
                                            {
                                                bRetry = true;
                                                break;
                                            }
                                            // The event is closed here because this early return
                                            // skips the Close after the loop.
                                            if (Event != null)
                                            {
                                                Event.Close();
                                                Event = null;
                                            }
                                            return (uint)BridgeErrorState.Error_No_Error;
                                        }
                                    }
                                }
                                if (bRetry)
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            TraceBle("Stop Fails to read process list file : " + e.Message);
                        }

                        if (bRetry)
                            continue;
                        break;
                    }
                }
                TraceBle("device background process is removed");
                Event.Close();
            }
            return (uint)BridgeErrorState.Error_No_Error; // ok
        }

        /// <summary>
        /// Waits without a timeout for the last supervisor thread started. It returns at once if
        /// none was ever started.
        /// </summary>
        public void Join()
        {
            TraceBle("Wait end of device background supervisor");
            if (coreBridgeThread != null)
            {
                coreBridgeThread.Join();
            }
            TraceBle("device background supervisor is OFF");
        }

        /// <summary>
        /// Calls Start for the process-list entries in turn, each time overwriting the shared
        /// address and instance, until a supervisor runs; the later entries are left. Start's
        /// result is ignored.
        /// </summary>
        public void Restart()
        {
            // Reads the same '@'-separated process list as IsRestartNeeded and parses each entry
            // the same way.
            try
            {
                List<string> processList = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(processList);
                foreach (string item in processList)
                {
                    string[] words = Regex.Split(item, @"[@]+");
                    string[] args = new string[3];
                    args[2] = "run";
                    args[0] = string.Format("--device={0}", words[0]);
                    int index = words[1].LastIndexOf('#');
                    if (-1 != index)
                    {
                        index++;
                        index = Int32.Parse(words[1].Substring(index));
                        args[1] = string.Format("--instance={0}", index);
                        // Checked after parsing, so the first qualifying entry met while a
                        // supervisor is already running ends the walk without touching the shared
                        // address.
                        if (supervisor_running)
                            break;
                        TraceBle(string.Format("Resume {0} {1}", args[0], args[1]));
                        _bt_address = new BluetoothAddress(words[0]);
                        _instance_number = (uint)index;
                        // Clearing the suspend flag lets this supervisor's later exit disconnect
                        // the device and remove the runtime entry.
                        _bSuspend = false;
                        Start();
                    }
                }
            }
            catch (Exception e)
            {
                TraceBle("Fails to read process list file : " + e.Message);
            }
        }

        /// <summary>
        /// Stops the supervisor for each process-list entry with a join, keeping the runtime
        /// registry entry and skipping the disconnect. Each entry re-points the shared address and
        /// instance, so Stop opens the event named by that entry's address.
        /// </summary>
        public void Suspend()
        {
            try
            {
                List<string> processList = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(processList);
                foreach (string item in processList)
                {
                    // Set before parsing, so even a skipped or failing entry leaves the supervisor
                    // in suspend mode until Restart clears it.
                    _bSuspend = true;
                    string[] words = Regex.Split(item, @"[@]+");
                    string[] args = new string[3];
                    args[2] = "stop";
                    args[0] = string.Format("--device={0}", words[0]);
                    int index = words[1].LastIndexOf('#');
                    if (-1 != index)
                    {
                        index++;
                        index = Int32.Parse(words[1].Substring(index));
                        args[1] = string.Format("--instance={0}", index);

                        TraceBle(string.Format("Stop {0} {1}", args[0], args[1]));
                        _bt_address = new BluetoothAddress(words[0]);
                        _instance_number = (uint)index;
                        // Stop(true) joins only when the state is RUN or SCAN. The supervisor sees
                        // _bSuspend at exit and calls the device's Stop with false.
                        Stop(true);
                    }
                }
            }
            catch (Exception e)
            {
                TraceBle("Fails to read process list file : " + e.Message);
            }
        }
        #endregion

        #region Scan READERS

        /// <summary>
        /// Adapter shared by scans and the supervisor. LoadReaderListBLE opens it, the scan
        /// callback closes it, and the supervisor reopens it for the connection.
        /// </summary>
        private static Adapter bleAdapter;
        /// <summary>
        /// Outcome of the latest scan, reset by LoadReaderListBLE and written by
        /// OnBleScanTerminated. Scan copies it out, and HiddenScan copies it into the async fields
        /// below.
        /// </summary>
        private static uint scanErrorReason;
        private static DeviceInfo[] scanFoundDevices;
        private static uint asyncScanErrorReason;
        private static DeviceInfo[] asyncScanFoundDevices;
        /// <summary>
        /// Has zero participants at rest. A scan adds one for the waiting thread and, if the
        /// adapter opens, one for the callback; both call SignalAndWait and meet when the scan
        /// ends.
        /// </summary>
        private static Barrier ble_scan_barrier = new Barrier(0);
        private delegate void OnBleScanTerminatedInvoker(DeviceInfo[] deviceInfoList);

        /// <summary>
        /// Opens the shared adapter and starts a scan of DurationMs that calls OnBleScanTerminated
        /// when it ends. If the adapter fails to open, it records Scan_Ble_Error_Interface, adds no
        /// participant and returns false.
        /// </summary>
        private static bool LoadReaderListBLE(uint DurationMs = 3000)
        {
            bleAdapter = WindowsAdapter.Instance;
            scanErrorReason = (uint)BridgeErrorState.Error_No_Error;
            if (!bleAdapter.Open())
            {
                TraceBle("No access to the BLE interface!");
                bleAdapter.Close();
                bleAdapter = null;
                scanErrorReason = (uint)BridgeErrorState.Scan_Ble_Error_Interface;
                return false;
            }
            // The participant is added before StartScan so the callback never signals a barrier
            // that does not yet count it.
            ble_scan_barrier.AddParticipant();
            bleAdapter.StartScan(DurationMs, OnBleScanTerminated);
            return true;
        }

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
            catch { }

        }
 
        /// <summary>
        /// Writes the address, name, UUID and status, joined by '@', to the console when the entry
        /// has the same service UUID that the scan filter requires.
        /// </summary>
        private static void showBLE(DeviceInfo deviceInfo)
        {
             if (deviceInfo.PrimaryServiceUuid.ToString().Equals("F91C914F-367C-4108-AC3E-3D30CFDD0A1A"))
             {
                 Console.WriteLine("{0}@{1}@{2}@{3}", deviceInfo.Address, deviceInfo.Name, deviceInfo.PrimaryServiceUuid, deviceInfo.DeviceStatus);
             }
        }

        /// <summary>
        /// Null results give Scan_Ble_No_Reader; an empty array, or one with no compliant entry,
        /// gives Scan_Ble_No_Compliant_Reader. Otherwise it rebuilds the shared list from entries
        /// that have a name, the expected primary service UUID and a name containing one of two
        /// strings, and it publishes a copy in scanFoundDevices.
        /// </summary>
        private static void OnBleScanTerminated(DeviceInfo[] deviceInfoList)
        {
            try
            {
                if (deviceInfoList == null)
                {
                    TraceBle("No BLE readers available. Please verify the BLE interface and try again.");
                    scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Reader;
                }
                else if (deviceInfoList.Length == 0)
                {
                    TraceBle("No compliant BLE reader found. Please verify that your device is turned ON and not already connected to another host.");
                    scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Compliant_Reader;
                }
                else
                {
                    TraceBle("Detected BLE device");
                    // The shared list is rebuilt only when results arrive. On null or empty
                    // results it keeps what it held, which the supervisor has already cleared
                    // before scanning.
                    if (_deviceInfoList != null)
                        _deviceInfoList.Clear();
                    for (int i = 0; i < deviceInfoList.Length; i++)
                    {

                        if (_deviceInfoList !=null)
                        {
                            DeviceInfo device = deviceInfoList[i];
                            if ((deviceInfoList[i].Name != null)
                                && (deviceInfoList[i].PrimaryServiceUuid != null) 
                                && (deviceInfoList[i].PrimaryServiceUuid.ToString().Equals("F91C914F-367C-4108-AC3E-3D30CFDD0A1A")))
                            {
                                // Kept entries stay in scan order, and duplicates in the input are
                                // kept as well.
                                if((deviceInfoList[i].Name.Contains("CalvaRa")) || (deviceInfoList[i].Name.Contains("VeldaNix")))
                                    _deviceInfoList.Add(deviceInfoList[i]);
                                if ((device.Name.Contains("CalvaRa"))|| (device.Name.Contains("VeldaNix")))
                                {
                                    showBLE(device);
                                }
                            }
                        }
                    }
                    if (_deviceInfoList != null)
                    {
                        if (_deviceInfoList.Count > 0)
                        {
                            // An array copy, so later clearing of the list does not change what
                            // Scan returns.
                            DeviceInfo[] retInfoList = new DeviceInfo[_deviceInfoList.Count];
                            for (int i = 0; i < _deviceInfoList.Count; i++)
                            {
                                retInfoList[i] = _deviceInfoList[i];
                            }
                            scanFoundDevices = retInfoList;
                        }
                        else
                        {
                            TraceBle("No compliant BLE reader found. Please verify that your device is turned ON and not already connected to another host.");
                            scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Compliant_Reader;
                        }
                    }
                    else
                    {
                        TraceBle("No compliant BLE reader found. Please verify that your device is turned ON and not already connected to another host.");
                        scanErrorReason = (uint)BridgeErrorState.Scan_Ble_No_Compliant_Reader;
                    }
                }

                // The shared adapter is closed before this meets the thread waiting in Scan,
                // HiddenScan or the supervisor, which reopens it for the connection.
                if (bleAdapter != null)
                    bleAdapter.Close();

                // Signals only while a participant is still counted in the current phase, so after
                // the barrier has been emptied this returns without blocking.
                if (ble_scan_barrier.ParticipantsRemaining > 0)
                {
                    ble_scan_barrier.SignalAndWait();
                }

            }
            catch (Exception e)
            {
                TraceBle(string.Format("OnBleScanTerminated {0}", e.Message));
            }
        }

        /// <summary>
        /// Blocking scan for DurationMs. It adds the caller as a barrier participant, starts the
        /// scan, waits for the callback, and returns the recorded reason and devices. It returns
        /// false for any reason other than no error, and FoundDevices stays null unless compliant
        /// readers were found.
        /// </summary>
        public static bool Scan(uint DurationMs, out DeviceInfo[] FoundDevices, out uint ErrorReason)
        {
            ErrorReason = (uint)BridgeErrorState.Error_No_Error;
            FoundDevices = null;
            scanFoundDevices = null;

            // Joining before the scan starts gives the callback's SignalAndWait a partner. If the
            // adapter fails to open, this participant is alone and the wait returns at once.
            ble_scan_barrier.AddParticipant();

            TraceBle("BLE scan is running. Please wait");



            LoadReaderListBLE(DurationMs);
            if (ble_scan_barrier.ParticipantsRemaining > 0)
            {
                ble_scan_barrier.SignalAndWait();
            }
            // timeout 
            if (ble_scan_barrier.ParticipantsRemaining != 0)
            {
                ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
            }

            ErrorReason = scanErrorReason;
            FoundDevices = scanFoundDevices;
            if (ErrorReason != (uint)BridgeErrorState.Error_No_Error)
                return false;

            return true;
        }

        /// <summary>
        /// Runs the same sequence as Scan after a 10 ms delay and copies the results to the async
        /// fields for GetAsyncResult.
        /// </summary>
        private  static async Task<bool> HiddenScan(uint DurationMs)
        {
            asyncScanErrorReason = (uint)BridgeErrorState.Error_No_Error;
            asyncScanFoundDevices = null;
            scanFoundDevices = null;

            await Task.Delay(10);

            ble_scan_barrier.AddParticipant();

            TraceBle("BLE scan is running. Please wait");
            LoadReaderListBLE(DurationMs);
            if (ble_scan_barrier.ParticipantsRemaining > 0)
            {
                ble_scan_barrier.SignalAndWait();
            }
            // timeout 
            if (ble_scan_barrier.ParticipantsRemaining != 0)
            {
                ble_scan_barrier.RemoveParticipants(ble_scan_barrier.ParticipantsRemaining);
            }

            asyncScanErrorReason = scanErrorReason;
            asyncScanFoundDevices = scanFoundDevices;
            if (asyncScanErrorReason != (uint)BridgeErrorState.Error_No_Error)
                return false;

            return true;
        }

        /// <summary>
        /// Starts HiddenScan on the thread pool and returns its task; the devices are fetched
        /// afterwards with GetAsyncResult.
        /// </summary>
        public static Task<bool> ScanAsync(uint DurationMs)
        {
            return Task.Run(async () => { return await HiddenScan(DurationMs); });
        }
        /// <summary>
        /// Returns the last async scan's results, with ErrorReason also given as the return value.
        /// Before any async scan the devices are null and the reason is 0, the no-error value.
        /// </summary>
        public static uint GetAsyncResult(out DeviceInfo[] FoundDevices, out uint ErrorReason)
        {
            FoundDevices = asyncScanFoundDevices;
            ErrorReason = asyncScanErrorReason;
            return ErrorReason;
        }
        #endregion
        /// <summary>
        /// These getters return values cached by the BleDevice callbacks; they keep their last
        /// value after the device disconnects.
        /// </summary>
        public BleDevice.DeviceState GetDeviceState()
        {
            return _device_state;
        }

        public BleDevice.BatteryState GetDeviceBatteryState()
        {
            return _battery_state;
        }

        public uint GetDeviceBatteryLevel()
        {
            return _battery_level;
        }

        /// <summary>
        /// Forwards to the last device created, if any. It does nothing before the supervisor has
        /// built one.
        /// </summary>
        public void Disconnect()
        {
            if (streamDevice != null)
            {
                streamDevice.Disconnect();
            }
        }

        /// <summary>
        /// Like Disconnect, this and Shutdown reach a device only once a supervisor pass has built
        /// one.
        /// </summary>
        public void Resume()
        {
            if (streamDevice != null)
            {
                streamDevice.Resume();
            }
        }

        public void Shutdown()
        {
            if (streamDevice != null)
            {
                streamDevice.Shutdown();
            }
        }

        /// <summary>
        /// Replaces the security parameters. A device already running keeps the object it was
        /// given, so the new key applies from the next device the supervisor creates.
        /// </summary>
        public void ChangeKey(AuthMode TargetKey, byte[] NewKeyValue)
        {
            if (_secure != null)
            {
                _secure = null;
            }
            SetDeviceAuth(TargetKey, NewKeyValue);
        }
        /// <summary>
        /// Sends a control command through the device and returns its result. Without a device it
        /// returns false with a null response.
        /// </summary>
        public bool Control(byte[] Command, out byte[] Response)
        {
            Response = null;

            if (streamDevice == null)
                return false;

            return streamDevice.Control(Command, out Response);
        }

        //
        // Summary:
        //     Inject a response card to be sent to the Bluetooth host ("reader" mode)
        public void InjectCardResponse(byte slot, byte[] rapdu)
        {
            // Card responses and power-on answers both go through OnRawFakeBulkIn with the slot;
            // only the data differs.
            if (streamDevice != null)
            {
                streamDevice.OnRawFakeBulkIn(slot, rapdu);
            }
        }

        //
        // Summary:
        //     Inject a card power-on response to be sent to the Bluetooth host ("reader" mode)
        //
        public void InjectPowerOnResponse(byte slot, byte[] atr)
        {
            // Uses the same path as InjectCardResponse, with the ATR as the data.
            if (streamDevice != null)
            {
                streamDevice.OnRawFakeBulkIn(slot, atr);
            }
        }

        //
        // Summary:
        //     Inject a card removed event to be sent to the Bluetooth host ("reader" mode)
        //
        public void InjectCardRemove(byte slot)
        {
            if (streamDevice != null)
            {
                // The flag passed to OnRawFakeIrqIn is true for removal and false for insertion.
                streamDevice.OnRawFakeIrqIn(slot, true);
            }
        }

        //
        // Summary:
        //     Inject a card inserted event to be sent to the Bluetooth host ("reader" mode)
        //
        public void InjectCardInsert(byte slot)
        {
            if (streamDevice != null)
            {
                // Makes the same call as InjectCardRemove, with the flag set to false.
                streamDevice.OnRawFakeIrqIn(slot, false);
            }
        }

        #region Callback events

        /// <summary>
        /// Called by the device on a connection error. device_off is set before the event is
        /// signalled, so the supervisor's wait closes the adapter and rescans instead of exiting.
        /// If opening the event by the current address throws, the failure is traced and Disconnect
        /// is skipped.
        /// </summary>
        private void OnBleErrorConnection()
        {
            device_off = true;
            try
            {
                EventWaitHandle Event = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                Event.Set();
                Event.Close();
                Disconnect();
                TraceBle("OnBleErrorConnection");
            }
            catch (Exception e)
            {
                TraceBle("OnBleErrorConnection: Exception " + e.Message);
            }
        }

        /// <summary>
        /// Raises OnDeviceStateChange only when the state differs from the cached one, so repeated
        /// reports of the same state are dropped. Handler exceptions are caught and traced.
        /// </summary>
        private void OnBleProcess(BleDevice.DeviceState value)
        {
            try
            {
                if (_device_state != value)
                {
                    _device_state = value;
                    if (OnDeviceStateChange != null)
                    {
                        OnDeviceStateChange(value);
                    }
                }
            }
            catch (Exception e)
            {
                TraceBle("OnBleProcess: Exception " + e.Message);
            }
        }

        /// <summary>
        /// Applies the same change filter to the battery state but has no exception handling, so a
        /// handler exception propagates out of this callback.
        /// </summary>
        private void OnBleBattery(BleDevice.BatteryState value)
        {
            if (_battery_state != value)
            {
                _battery_state = value;
                if (OnDeviceBatteryStateChange != null)
                {
                    OnDeviceBatteryStateChange(value);
                }
            }
        }

        /// <summary>
        /// Runs the same wake-for-rescan sequence as OnBleErrorConnection, for a device that
        /// reported it is off. The final trace runs whether or not opening the event succeeded.
        /// </summary>
        private void OnBleIsOff()
        {
            device_off = true;
            try
            {
                EventWaitHandle Event = NamedEvent.Open(_bt_address.ToString(), false, EventResetMode.AutoReset);
                if (Event != null)
                {
                    Event.Set();
                    Event.Close();
                }
                Disconnect();
            }
            catch (Exception e)
            {
                TraceBle("OnBleIsOff: Exception " + e.Message);
            }
            TraceBle("device is OFF");
        }

        /// <summary>
        /// Every report is traced with three digits, so level 7 shows as 007. The handler runs only
        /// when the level changes.
        /// </summary>
        private void OnBleBatteryLevel(uint level)
        {
            TraceBle(string.Format("Battery level {0:D3} %", level));
            if (_battery_level != level)
            {
                _battery_level = level;
                if (OnDeviceBatteryLevelChange != null)
                {
                    OnDeviceBatteryLevelChange(level);
                }
            }
        }

        /// <summary>
        /// Forwarders for card and control traffic follow one rule. A null device returns true
        /// without calling anything, and a missing handler also returns true. Otherwise the
        /// handler's result goes back to the device, with this BLE object as the sender.
        /// </summary>
        private bool OnBleCardCommand(
                        BleDevice device,
                        byte slot,
                        byte[] command
                        )
        {
            if (device == null)
                return true;
            if (OnCardCommand != null)
            {
                return OnCardCommand(this, slot, command);
            }
            return true;
        }

        /// <summary>
        /// Applies the same rule to card answers coming back from the reader.
        /// </summary>
        private bool OnBleCardResponse(
                        BleDevice device,
                        byte slot,
                        byte[] answer
                        )
        {
            if (device == null)
                return true;
             if (OnCardResponse != null)
            {
                return OnCardResponse(this, slot, answer);
            }
            return true;
        }

        /// <summary>
        /// Applies the same rule to control commands.
        /// </summary>
        private bool OnBleControlCommand(
                        BleDevice device,
                        byte slot,
                        byte[] command
                        )
        {
            if (device == null)
                return true;
            if (OnControlCommand != null)
            {
                return OnControlCommand(this, slot, command);
            }
            return true;
        }

        /// <summary>
        /// Applies the same rule to control answers.
        /// </summary>
        private bool OnBleControlResponse(
                        BleDevice device,
                        byte slot,
                        byte[] answer
                        )
        {
            if (device == null)
                return true;
            if (OnControlResponse != null)
            {
                return OnControlResponse(this, slot, answer);
            }
            return true;
        }

        /// <summary>
        /// Power commands carry only the slot, so the handler receives no data.
        /// </summary>
        private bool OnBlePowerOnCommand(
                        BleDevice device,
                        byte slot
                        )
        {
            if (device == null)
                return true;
            if (OnPowerOnCommand != null)
            {
                return OnPowerOnCommand(this, slot);
            }
            return true;
        }

        private bool OnBlePowerOffCommand(
                        BleDevice device,
                        byte slot
                        )
        {
            if (device == null)
                return true;

            if (OnPowerOffCommand != null)
            {
                return OnPowerOffCommand(this, slot);
            }
            return true;
        }

        /// <summary>
        /// Passes the power-on answer bytes as the handler's third argument.
        /// </summary>
        private bool OnBlePowerOnResponse(
                        BleDevice device,
                        byte slot,
                        byte[] answer
                        )
        {
            if (device == null)
                return true;

            if (OnPowerOnResponse != null)
            {
                return OnPowerOnResponse(this, slot, answer);
            }
            return true;
        }

        /// <summary>
        /// Card insert and remove events follow the same null and default-true rules.
        /// </summary>
        private bool OnBleCardInsert(
                        BleDevice device,
                        byte slot
                        )
        {
            if (device == null)
                return true;
            if (OnCardInsert != null)
            {
                return OnCardInsert(this, slot);
            }
            return true;
        }

        private bool OnBleCardRemove(
                        BleDevice device,
                        byte slot
                        )
        {
            if (device == null)
                return true;

            if (OnCardRemove != null)
            {
                return OnCardRemove(this, slot);
            }
            return true;
        }
        #endregion
    }
}
