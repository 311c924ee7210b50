using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DrariLioBridge;
using daldaVan.Config;
using daldaVan.Driver;
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BLE;
using VeldaNix.LibCs;

namespace daldaVan.Device
{
    /// <summary>
    /// A Bluetooth LE reader made to look like a local PC/SC reader. The link to the reader is a
    /// GATT connection of the BLE adapter: CCID frames ([endpoint][10-byte header][data]) are
    /// written to it and the reader's frames arrive as notifications. Commands from the driver
    /// come through one DriverSlotLink per slot (DoBulkOut) and their answers go back with
    /// SendToDriver; slot changes go to the driver through the DriverControlLink. Every callback
    /// returning false means the device does not pass that frame on: the caller does it itself
    /// (OnRawFakeBulkIn, OnRawFakeIrqIn).
    /// </summary>
    public class BleDevice : DeviceChannel.DevicePcscServer
    {
        public enum DeviceState
        {
            Missing,
            Connecting,
            Idle
        }

        public enum BatteryState
        {
            Unknown,
            NotCharging,
            Low
        }

        public delegate void DeviceEvent();
        public delegate void DeviceStateCallback(DeviceState state);
        public delegate void BatteryStateCallback(BatteryState state);
        public delegate void BatteryLevelCallback(uint level);
        public delegate bool ExchangeCallback(BleDevice device, byte slot, byte[] buffer);
        public delegate bool SlotCallback(BleDevice device, byte slot);

        /// <summary>
        /// The reader stopped answering (raised once per connection, on a pool thread).
        /// </summary>
        public DeviceEvent OnDeviceErrorConnection;
        /// <summary>
        /// The reader dropped the link (raised once per connection, on a pool thread).
        /// </summary>
        public DeviceEvent OnDeviceIsOff;
        public DeviceStateCallback OnDeviceProcess;
        public BatteryStateCallback OnDeviceBattery;
        public BatteryLevelCallback OnDeviceBatteryLevel;
        public ExchangeCallback OnDeviceCardCommand;
        public ExchangeCallback OnDeviceCardResponse;
        public ExchangeCallback OnDeviceControlCommand;
        public ExchangeCallback OnDeviceControlResponse;
        public SlotCallback OnDevicePowerOnCommand;
        public SlotCallback OnDevicePowerOffCommand;
        public ExchangeCallback OnDevicePowerOnResponse;
        public SlotCallback OnDeviceCardInsert;
        public SlotCallback OnDeviceCardRemove;

        public Adapter _bleAdapter;
        public BluetoothAddress _bleAddress;
        public BluetoothUuid _blePrimaryService;
        public bool _useBonding;
        public DeviceInfo _deviceInfo;
        public SecureConnectionParameters _secureConnectionParameters;

        private const int ControlTimeout = 5000;
        private const byte EndpointControl = 0x00;
        private const byte EndpointBulkOut = 0x02;

        private readonly string _address;
        private readonly BleDriverConfig.DeviceRuntime _runtime;
        private readonly BleDriverConfig.DeviceConfig _config;
        private readonly IUserInterface _feedback;
        private readonly object _exchangeLock = new object();
        private readonly object _recvLock = new object();
        private volatile GattConnection _connection;
        private volatile bool _lost;
        private volatile DeviceState _state = DeviceState.Missing;
        private DriverControlLink _controlLink;
        private DriverSlotLink[] _slotLinks = new DriverSlotLink[0];
        private byte[][] _lastCommand;
        private bool[] _present = new bool[0];
        private Timer _batteryTimer;
        private byte[] _pending = new byte[0];
        private byte[] _expected;
        private int _sequence;

        private static void TraceBleDevice(string message)
        {
            Logger.Trace("[BLE DEVICE]: {0} ...", message);
        }

        public BleDevice(string address, BleDriverConfig.DeviceRuntime runtime, BleDriverConfig.DeviceConfig config, IUserInterface feedback)
        {
            _address = address;
            _runtime = runtime;
            _config = config;
            _feedback = feedback;
        }

        public DeviceState GetDeviceState()
        {
            return _state;
        }

        /// <summary>
        /// Connects to the reader, authenticates when _secureConnectionParameters ask for AES-128,
        /// reads the descriptors and the cards' presence, opens the driver links (one per slot) and
        /// reports the battery.
        /// </summary>
        public bool Start()
        {
            TraceBleDevice(String.Format("Start {0} ({1}) service {2} bonding {3}", _address,
                                         _deviceInfo != null ? _deviceInfo.Name : "", _blePrimaryService, _useBonding));
            SetState(DeviceState.Connecting);
            _lost = false;
            _pending = new byte[0];
            _connection = _bleAdapter.Connect(_bleAddress, _blePrimaryService, OnBleNotification, OnBleDisconnected);
            int slotCount;
            if (_connection == null || !Authenticate() || !ReadDescriptors(out slotCount))
            {
                TraceBleDevice("Start failed");
                Disconnect();
                return false;
            }

            bool[] present = new bool[slotCount];
            for (byte slot = 0; slot < slotCount; slot++)
            {
                byte[] status = Exchange(EndpointBulkOut, Frame(0x65, slot, (byte)Interlocked.Increment(ref _sequence), 0, new byte[0]), ControlTimeout, false);
                present[slot] = status != null && (status[7] & 0x43) < 2;
            }
            _present = present;

            string name = _config.DeviceName;
            _controlLink = new DriverControlLink(this, 0, name);
            _lastCommand = new byte[slotCount][];
            DriverSlotLink[] links = new DriverSlotLink[slotCount];
            for (byte slot = 0; slot < slotCount; slot++)
            {
                links[slot] = new DriverSlotLink(this, slot, name);
            }
            _slotLinks = links;
            foreach (DriverSlotLink link in links)
            {
                link.Run();
            }

            SetState(DeviceState.Idle);
            CheckBleBattery(true);
            int period = _runtime.ProbeBattery * 1000;
            _batteryTimer = new Timer(state => CheckBleBattery(true), null, period, period);
            return true;
        }

        /// <summary>
        /// Ends the relay: stops the battery probe and closes the driver links. With bNotifyDriver
        /// the driver is first told that every slot is empty (a normal stop); a suspend keeps the
        /// driver's view for the restart.
        /// </summary>
        public void Stop(bool bNotifyDriver)
        {
            TraceBleDevice(String.Format("Stop {0}", _address));
            if (_batteryTimer != null)
            {
                _batteryTimer.Dispose();
                _batteryTimer = null;
            }
            if (bNotifyDriver && _controlLink != null)
            {
                _controlLink.SendToDriver(SlotChange(-1, false));
            }
            DriverSlotLink[] links = _slotLinks;
            _slotLinks = new DriverSlotLink[0];
            // A slot thread waiting for the reader is released before its link is closed. Closing a
            // link waits (up to 10 s) for its thread blocked in the driver read, so the links are
            // closed side by side in the background.
            AbortExchange();
            foreach (DriverSlotLink link in links)
            {
                Thread closer = new Thread(link.Dispose);
                closer.IsBackground = true;
                closer.Start();
            }
            if (_controlLink != null)
            {
                _controlLink.Dispose();
                _controlLink = null;
            }
        }

        /// <summary>
        /// Drops the link to the reader and releases the driver links.
        /// </summary>
        public void Disconnect()
        {
            GattConnection connection = _connection;
            _connection = null;
            _lost = true;
            if (connection != null)
            {
                TraceBleDevice(String.Format("Disconnect {0}", _address));
                connection.Disconnect();
            }
            Stop(false);
            SetState(DeviceState.Missing);
        }

        /// <summary>
        /// Stops the relay for good and drops the link; Resume starts it again.
        /// </summary>
        public void Shutdown()
        {
            Stop(true);
            Disconnect();
        }

        public void Resume()
        {
            if (_connection == null)
            {
                Start();
            }
        }

        /// <summary>
        /// Reads the reader's battery level; with bNotify the level and the state derived from it
        /// are raised.
        /// </summary>
        public bool CheckBleBattery(bool bNotify)
        {
            GattConnection connection = _connection;
            int level = connection == null ? -1 : connection.ReadBatteryLevel(ControlTimeout);
            if (level < 0)
            {
                TraceBleDevice("Battery level unavailable");
                return false;
            }
            BatteryState state = level <= 10 ? BatteryState.Low : BatteryState.NotCharging;
            if (bNotify)
            {
                if (OnDeviceBatteryLevel != null) OnDeviceBatteryLevel((uint)level);
                if (OnDeviceBattery != null) OnDeviceBattery(state);
            }
            return true;
        }

        /// <summary>
        /// Direct command to the reader: PC_to_RDR_Escape on slot 0; true when the reader accepts it.
        /// </summary>
        public bool Control(byte[] Command, out byte[] Response)
        {
            Response = null;
            byte[] answer = Exchange(EndpointBulkOut, Frame(0x6B, 0, (byte)Interlocked.Increment(ref _sequence), 0, Command), ControlTimeout, false);
            if (answer == null || answer[0] != 0x83)
                return false;
            Response = Data(answer);
            return (answer[7] & 0x40) == 0;
        }

        /// <summary>
        /// Answers the slot's last driver command with data given by the caller (card answer or
        /// ATR), as the reader would.
        /// </summary>
        public void OnRawFakeBulkIn(byte slot, byte[] data)
        {
            DriverSlotLink[] links = _slotLinks;
            if (slot >= links.Length)
                return;
            byte[] command = _lastCommand[slot] ?? Frame(0x6F, slot, 0, 0, new byte[0]);
            byte type = (byte)(command[0] == 0x6B ? 0x83 : (command[0] == 0x63 || command[0] == 0x65) ? 0x81 : 0x80);
            links[slot].SendToDriver(Frame(type, slot, command[6], 0, data));
        }

        /// <summary>
        /// Tells the driver that a card was removed from or inserted in the slot.
        /// </summary>
        public void OnRawFakeIrqIn(byte slot, bool remove)
        {
            DriverControlLink link = _controlLink;
            if (link != null)
            {
                link.SendToDriver(SlotChange(slot, !remove));
            }
        }

        /// <summary>
        /// A command from the driver for one slot: raises its command callback, relays it to the
        /// reader and hands the answer back to the driver (force_answer's "no card" answer when
        /// the reader does not answer).
        /// </summary>
        public override void DoBulkOut(byte slotIndex, byte[] bulkData, int bytes)
        {
            DriverSlotLink[] links = _slotLinks;
            if (bytes < 10 || slotIndex >= links.Length)
            {
                TraceBleDevice(String.Format("Bulk out dropped, slot {0} length {1}", slotIndex, bytes));
                return;
            }
            byte[] command = new byte[bytes];
            Array.Copy(bulkData, command, bytes);
            _lastCommand[slotIndex] = command;

            bool forward = true;
            switch (command[0])
            {
                case 0x62: forward = Raise(OnDevicePowerOnCommand, slotIndex); break;
                case 0x63: forward = Raise(OnDevicePowerOffCommand, slotIndex); break;
                case 0x6F: forward = Raise(OnDeviceCardCommand, slotIndex, Data(command)); break;
                case 0x6B: forward = Raise(OnDeviceControlCommand, slotIndex, Data(command)); break;
            }
            if (!forward)
                return;

            byte[] answer = Exchange(EndpointBulkOut, command, _runtime.BleTimeout, true);
            if (answer == null)
            {
                byte[] t = new byte[1 + bytes];
                t[0] = EndpointBulkOut;
                Array.Copy(command, 0, t, 1, bytes);
                force_answer(ref t);
                answer = new byte[Math.Min(bytes, 10 + t[2] + 256 * t[3])];
                Array.Copy(t, 1, answer, 0, answer.Length);
            }
            else if (command[0] == 0x62 && (answer[7] & 0x40) == 0)
            {
                forward = Raise(OnDevicePowerOnResponse, slotIndex, Data(answer));
            }
            else if (command[0] == 0x6F)
            {
                forward = Raise(OnDeviceCardResponse, slotIndex, Data(answer));
            }
            else if (command[0] == 0x6B)
            {
                forward = Raise(OnDeviceControlResponse, slotIndex, Data(answer));
            }
            if (forward)
            {
                links[slotIndex].SendToDriver(answer);
            }
        }

        /// <summary>
        /// Writes t ([endpoint][frame]) to the reader and waits until the matching answer is in
        /// recv_pcsc_buffer ([endpoint][frame], endpoint 0x80 control, 0x81 bulk). A driver command
        /// left unanswered means the reader is gone: OnDeviceErrorConnection.
        /// </summary>
        public override bool SendPcscDevice(byte[] t, int timeout, bool bFromDriver)
        {
            GattConnection connection = _connection;
            if (connection == null)
                return false;
            verbose_send(t);
            lock (_recvLock)
            {
                _expected = t;
                recv_pcsc_buffer = null;
            }
            syncEventWriteRead.Reset();
            bool answered = connection.Write(t) && syncEventWriteRead.WaitOne(timeout) && recv_pcsc_buffer != null;
            lock (_recvLock)
            {
                _expected = null;
            }
            if (!answered && bFromDriver && _connection == connection)
            {
                TraceBleDevice("[ALERT] The reader does not answer");
                ReportLost(OnDeviceErrorConnection);
            }
            return answered;
        }

        /// <summary>
        /// One exchange at a time; returns the reader's answer frame without endpoint, or null.
        /// </summary>
        private byte[] Exchange(byte endpoint, byte[] frame, int timeout, bool bFromDriver)
        {
            byte[] t = new byte[1 + frame.Length];
            t[0] = endpoint;
            Array.Copy(frame, 0, t, 1, frame.Length);
            lock (_exchangeLock)
            {
                if (!SendPcscDevice(t, timeout, bFromDriver))
                    return null;
                byte[] answer = new byte[recv_pcsc_buffer.Length - 1];
                Array.Copy(recv_pcsc_buffer, 1, answer, 0, answer.Length);
                return answer;
            }
        }

        private byte[] SendControl(byte bRequest, ushort wValue)
        {
            byte[] request = new byte[10];
            request[0] = bRequest;
            request[5] = (byte)(wValue & 0xFF);
            request[6] = (byte)(wValue >> 8);
            return Exchange(EndpointControl, request, ControlTimeout, false);
        }

        /// <summary>
        /// Device and configuration descriptors (slot count at [22] of the latter), then the
        /// vendor, product and serial strings for the trace.
        /// </summary>
        private bool ReadDescriptors(out int slotCount)
        {
            slotCount = 0;
            byte[] device = SendControl(0x06, 0x0001);
            byte[] configuration = SendControl(0x06, 0x0002);
            if (device == null || device.Length < 24 || configuration == null || configuration.Length < 33)
            {
                TraceBleDevice("Descriptors unavailable");
                return false;
            }
            slotCount = Math.Min(configuration[10 + 22] + 1, _config.SlotCount);
            TraceBleDevice(String.Format("{0} {1} {2} version {3:X}.{4:X2}: {5} slots, driver has {6}",
                                         DescriptorString(SendControl(0x06, 0x0103)), DescriptorString(SendControl(0x06, 0x0203)),
                                         DescriptorString(SendControl(0x06, 0x0303)), device[10 + 13], device[10 + 12],
                                         configuration[10 + 22] + 1, _config.SlotCount));
            return true;
        }

        private static string DescriptorString(byte[] answer)
        {
            if (answer == null || answer.Length < 12)
                return "";
            return Encoding.Unicode.GetString(answer, 12, answer.Length - 12);
        }

        /// <summary>
        /// AES-128 challenge and answer (escapes 0xA0 and 0xA1) when _secureConnectionParameters
        /// ask for it; keyIndex 0 is the user key, 1 the admin key.
        /// </summary>
        private bool Authenticate()
        {
            SecureConnectionParameters secure = _secureConnectionParameters;
            if (secure == null || secure.AuthMode != SecureConnectionParameters.AuthenticationMode.Aes128)
                return true;
            byte keyIndex = (byte)(secure.KeyIndex == SecureConnectionParameters.AuthenticationKeyIndex.Admin ? 1 : 0);
            byte[] challenge;
            byte[] result;
            byte[] proof = new byte[18];
            proof[0] = 0xA1;
            proof[1] = keyIndex;
            try
            {
                if (Control(new byte[] { 0xA0, keyIndex }, out challenge) && challenge.Length == 16)
                {
                    using (Aes aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.ECB;
                        aes.Padding = PaddingMode.None;
                        aes.Key = secure.KeyValue;
                        using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        {
                            encryptor.TransformBlock(challenge, 0, 16, proof, 2);
                        }
                    }
                    if (Control(proof, out result))
                    {
                        TraceBleDevice("Authenticated");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceBleDevice(String.Format("Authentication: {0}", ex.Message));
            }
            TraceBleDevice("[ALERT] Authentication failed");
            if (_feedback != null) _feedback.NotifyUser(0, "Core Manager", "Authentication with the reader failed", "error");
            return false;
        }

        /// <summary>
        /// Notifications of the adapter: gathers them into whole frames.
        /// </summary>
        private void OnBleNotification(byte[] value)
        {
            byte[] buffer = new byte[_pending.Length + value.Length];
            Array.Copy(_pending, buffer, _pending.Length);
            Array.Copy(value, 0, buffer, _pending.Length, value.Length);
            int size;
            while ((size = FrameSize(buffer)) != 0)
            {
                if (size < 0)
                {
                    TraceBleDevice("[ALERT] Bad frame length, data dropped");
                    buffer = new byte[0];
                    break;
                }
                byte[] frame = new byte[size];
                byte[] rest = new byte[buffer.Length - size];
                Array.Copy(buffer, frame, size);
                Array.Copy(buffer, size, rest, 0, rest.Length);
                buffer = rest;
                OnReaderFrame(frame);
            }
            _pending = buffer;
        }

        private static bool IsControlAnswer(byte first)
        {
            return first == 0x00 || first == 0x06 || first == 0x09;
        }

        /// <summary>
        /// Length of the first whole frame, 0 while incomplete, -1 when its length is bad. Control
        /// answers start with the request code, which CheckInCcidLength does not know.
        /// </summary>
        private int FrameSize(byte[] buffer)
        {
            int deal;
            if (buffer.Length < 10)
                return 0;
            if (IsControlAnswer(buffer[0]))
            {
                int length = BitConverter.ToInt32(buffer, 1);
                if (length < 0 || length > 65536)
                    return -1;
                return buffer.Length >= 10 + length ? 10 + length : 0;
            }
            if (!CheckInCcidLength(buffer, buffer.Length, out deal))
                return 0;
            return deal == 0 ? buffer.Length : deal;
        }

        private void OnReaderFrame(byte[] frame)
        {
            if (frame[0] == 0x50)
            {
                OnSlotChange(frame);
                return;
            }
            byte[] r = new byte[1 + frame.Length];
            r[0] = (byte)(IsControlAnswer(frame[0]) ? 0x80 : 0x81);
            Array.Copy(frame, 0, r, 1, frame.Length);
            verbose_recv(r);
            lock (_recvLock)
            {
                // Control answers repeat the request code, bulk answers the slot and bSeq.
                byte[] t = _expected;
                if (t == null || (t[0] == EndpointControl ? frame[0] != t[1] : (frame[5] != t[6] || frame[6] != t[7])))
                {
                    TraceBleDevice("Unexpected frame dropped");
                    return;
                }
                recv_pcsc_buffer = r;
                _expected = null;
            }
            syncEventWriteRead.Set();
        }

        /// <summary>
        /// NotifySlotChange: two bits per slot (bit 0 present, bit 1 changed). Each changed slot is
        /// shown to its insert/remove callback, then notified to the driver.
        /// </summary>
        private void OnSlotChange(byte[] frame)
        {
            int slotCount = _slotLinks.Length;
            for (int slot = 0; slot < slotCount && 10 + slot / 4 < frame.Length; slot++)
            {
                int bits = frame[10 + slot / 4] >> (2 * (slot % 4));
                if ((bits & 2) == 0)
                    continue;
                bool inserted = (bits & 1) != 0;
                TraceBleDevice(String.Format("Slot {0} card {1}", slot, inserted ? "inserted" : "removed"));
                DriverControlLink link = _controlLink;
                if (Raise(inserted ? OnDeviceCardInsert : OnDeviceCardRemove, (byte)slot) && link != null)
                {
                    link.SendToDriver(SlotChange(slot, inserted));
                }
            }
        }

        private void OnBleDisconnected()
        {
            TraceBleDevice(String.Format("{0} dropped the link", _address));
            AbortExchange();
            ReportLost(OnDeviceIsOff);
        }

        private void ReportLost(DeviceEvent callback)
        {
            if (_lost)
                return;
            _lost = true;
            if (callback != null)
            {
                ThreadPool.QueueUserWorkItem(state => callback());
            }
        }

        private void SetState(DeviceState state)
        {
            if (_state == state)
                return;
            _state = state;
            if (OnDeviceProcess != null) OnDeviceProcess(state);
        }

        private bool Raise(SlotCallback callback, byte slot)
        {
            return callback == null || callback(this, slot);
        }

        private bool Raise(ExchangeCallback callback, byte slot, byte[] data)
        {
            return callback == null || callback(this, slot, data);
        }

        /// <summary>
        /// NotifySlotChange for one slot, or for every slot when slot is -1; the other slots keep
        /// their present bit.
        /// </summary>
        private byte[] SlotChange(int slot, bool present)
        {
            bool[] known = _present;
            int slotCount = Math.Max(known.Length, slot + 1);
            byte[] bitmap = new byte[(slotCount + 3) / 4];
            for (int i = 0; i < slotCount; i++)
            {
                bool changed = slot < 0 || slot == i;
                if (changed && i < known.Length)
                    known[i] = present;
                bool card = changed ? present : known[i];
                bitmap[i / 4] |= (byte)(((card ? 1 : 0) | (changed ? 2 : 0)) << (2 * (i % 4)));
            }
            return Frame(0x50, 0, 0, 0, bitmap);
        }

        /// <summary>
        /// [type][dwLength LE 4][bSlot][bSeq][status][0][0][data], both directions.
        /// </summary>
        private static byte[] Frame(byte type, byte slot, byte sequence, byte status, byte[] data)
        {
            byte[] frame = new byte[10 + data.Length];
            frame[0] = type;
            Array.Copy(BitConverter.GetBytes(data.Length), 0, frame, 1, 4);
            frame[5] = slot;
            frame[6] = sequence;
            frame[7] = status;
            Array.Copy(data, 0, frame, 10, data.Length);
            return frame;
        }

        private static byte[] Data(byte[] frame)
        {
            int length = Math.Max(0, Math.Min(frame.Length - 10, BitConverter.ToInt32(frame, 1)));
            byte[] data = new byte[length];
            Array.Copy(frame, 10, data, 0, length);
            return data;
        }
    }
}
