using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using DrariLioBridge.Config;
using DrariLioBridge.Driver;
using VeldaNix.LibCs;
using VeldaNix.PCSC.ZeroDriver;

namespace DrariLioBridge.Device
{
    /// <summary>
    /// One network reader seen through CCID over TCP (port 3999). DeviceLink drives the exchanges
    /// with the reader through this channel; one DriverSlotLink per slot and a DriverControlLink
    /// carry the frames to and from the virtual reader driver. Each relayed frame is shown to the
    /// owner's callbacks first, and a callback returning false keeps the device from passing that
    /// frame on. The callbacks get the data of the frames: command and response APDUs, the ATR,
    /// the Escape payloads.
    /// </summary>
    public class TcpDevice : DeviceChannel.DevicePcscServer
    {
        public enum DeviceState
        {
            Missing,          // no connection to the reader
            Connecting,       // TCP connection and descriptors
            Authenticating,   // AES-128 challenge with the reader
            Idle,             // connected, waiting for the driver
            Busy,             // a command is with the reader
            Off               // switched off by Shutdown: the driver gets forced answers
        }

        public delegate void DeviceEventCallback();
        public delegate void DeviceStateCallback(DeviceState state);
        public delegate bool ExchangeCallback(TcpDevice device, byte slot, byte[] buffer);
        public delegate bool SlotCallback(TcpDevice device, byte slot);

        public DeviceEventCallback OnDeviceErrorConnection;
        public DeviceEventCallback OnDeviceIsOff;
        public DeviceStateCallback OnDeviceProcess;
        public ExchangeCallback OnDeviceCardCommand;
        public ExchangeCallback OnDeviceCardResponse;
        public ExchangeCallback OnDeviceControlCommand;
        public ExchangeCallback OnDeviceControlResponse;
        public SlotCallback OnDevicePowerOnCommand;
        public SlotCallback OnDevicePowerOffCommand;
        public ExchangeCallback OnDevicePowerOnResponse;
        public SlotCallback OnDeviceCardInsert;
        public SlotCallback OnDeviceCardRemove;

        public string _macAddress;
        public string _tcpAddress;
        public SecureConnectionParameters _secureConnectionParameters;
        public Common.Nddu.Device _deviceInfo;

        private const int TcpPort = 3999;

        /// <summary>
        /// Header the driver's control interface expects before a NotifySlotChange frame (the check
        /// is in AsyncWriter.DeviceIoCompletionCallback).
        /// </summary>
        private static readonly byte[] DriverNotifyHeader = { 0x50, 0x83, 0xFF, 0x7F, 0x00, 0x00, 0x00, 0x00 };

        private readonly TcpDriverConfig.DeviceConfig deviceConfig;
        private readonly IUserInterface feedback;
        private readonly object exchangeLocker = new object();

        private TcpClient client;
        private NetworkStream readerStream;
        private DeviceLink link;
        private DriverControlLink controlLink;
        private DriverSlotLink[] slotLinks;
        private bool[] cardPresent;
        private byte[][] lastCommand;
        private volatile DeviceState state = DeviceState.Missing;
        private volatile bool running;
        private volatile bool relayToDriver;
        private volatile bool exchangeAnswered;
        private byte pendingCommand;
        private byte pendingSlot;
        private byte sequence;

        private static void TraceTcpDevice(string message)
        {
            Logger.Debug("{0}", message);
        }

        /// <summary>
        /// The runtime values are not needed for a network reader: it is connected at once and
        /// has nothing to probe.
        /// </summary>
        public TcpDevice(string macAddress, TcpDriverConfig.DeviceRuntime deviceRuntime, TcpDriverConfig.DeviceConfig deviceConfig, IUserInterface feedback)
        {
            _macAddress = macAddress;
            this.deviceConfig = deviceConfig;
            this.feedback = feedback;
        }

        public DeviceState GetDeviceState()
        {
            return state;
        }

        private void SetState(DeviceState value)
        {
            if (state == value)
                return;
            state = value;
            if (OnDeviceProcess != null)
                OnDeviceProcess(value);
        }

        #region Start, stop

        /// <summary>
        /// Connects (and authenticates) through DeviceLink, which also reads the descriptors,
        /// then opens the driver interfaces for the reader's slots. False leaves nothing open.
        /// </summary>
        public bool Start()
        {
            TraceTcpDevice(String.Format("Start {0} at {1}", _macAddress, _tcpAddress));
            SetState(DeviceState.Connecting);

            link = new DeviceLink(this, _tcpAddress, TcpPort);
            // A failed open leaves the link not ready; failed descriptors close the channel.
            if (!link.GetReaderReady() || readerStream == null || link.SlotCount == 0)
            {
                TraceTcpDevice("Start: reader not ready");
                Stop(true);
                return false;
            }
            link.OnRawBulkIn = OnReaderBulkIn;
            link.OnRawInterruptIn = OnReaderInterruptIn;

            try
            {
                string deviceName = deviceConfig.DeviceName;
                cardPresent = new bool[link.SlotCount];
                lastCommand = new byte[link.SlotCount][];
                controlLink = new DriverControlLink(this, 0, deviceName);
                DriverSlotLink[] links = new DriverSlotLink[link.SlotCount];
                for (int i = 0; i < links.Length; i++)
                {
                    links[i] = new DriverSlotLink(this, (byte)i, deviceName);
                    links[i].Run();
                }
                slotLinks = links;
            }
            catch (Exception e)
            {
                TraceTcpDevice(String.Format("Start: driver interface {0}", e.Message));
                Stop(true);
                return false;
            }

            // cards already in the reader are announced like insertions
            for (int slot = 0; slot < cardPresent.Length; slot++)
            {
                byte[] status = Exchange(Command(0x65 /* GetSlotStatus */, (byte)slot, null), deviceConfig.TimerTimeout);
                if ((status != null) && ((status[7] & 0x43) < 2) && ((OnDeviceCardInsert == null) || OnDeviceCardInsert(this, (byte)slot)))
                    NotifyDriver((byte)slot, true);
            }
            running = true;
            SetState(DeviceState.Idle);
            return true;
        }

        /// <summary>
        /// Ends the relay: the driver interfaces and the connection are closed. With bWait the
        /// receiver thread is also awaited (unless it is the caller).
        /// </summary>
        public void Stop(bool bWait)
        {
            TraceTcpDevice(String.Format("Stop {0}", bWait));
            running = false;

            DriverSlotLink[] links = slotLinks;
            slotLinks = null;
            if (links != null)
                foreach (DriverSlotLink slotLink in links)
                    slotLink.Dispose();
            if (controlLink != null)
                controlLink.Dispose();
            controlLink = null;

            if (link != null)
                link.CloseReader(bWait);
            else
                ClosePcscDevice(bWait);
            link = null;
            SetState(DeviceState.Missing);
        }

        /// <summary>
        /// Drops the connection and the driver interfaces at once; callable from any thread.
        /// </summary>
        public void Disconnect()
        {
            Stop(false);
        }

        /// <summary>
        /// A network reader is mains powered: there is no battery state to report.
        /// </summary>
        public void CheckTcpBattery(bool bForce)
        {
        }

        /// <summary>
        /// Switches the device off from the host: the cards are powered off and, until Resume,
        /// the driver's commands get forced answers without reaching the reader.
        /// </summary>
        public void Shutdown()
        {
            if (!running)
                return;
            for (int slot = 0; slot < cardPresent.Length; slot++)
                Exchange(Command(0x63 /* PC_to_RDR_IccPowerOff */, (byte)slot, null), deviceConfig.TimerTimeout);
            SetState(DeviceState.Off);
        }

        /// <summary>
        /// Leaves the Off state of Shutdown.
        /// </summary>
        public void Resume()
        {
            if (running && (state == DeviceState.Off))
                SetState(DeviceState.Idle);
        }

        #endregion

        #region Reader channel (called by DeviceLink)

        /// <summary>
        /// Connects to the reader and starts the receiver; authenticates when the secure
        /// parameters ask for AES-128.
        /// </summary>
        public override bool OpenPcscDevice()
        {
            try
            {
                client = new TcpClient();
                client.Connect(_tcpAddress, TcpPort);
                readerStream = client.GetStream();
            }
            catch (Exception e)
            {
                TraceTcpDevice(String.Format("Connect {0}: {1}", _tcpAddress, e.Message));
                ClosePcscDevice(false);
                return false;
            }

            receiverThread = new Thread(ReceiverProc);
            receiverThread.IsBackground = true;
            receiverThread.Name = String.Format("TcpDevice {0}", _tcpAddress);
            receiverThread.Start(readerStream);

            if ((_secureConnectionParameters != null) && (_secureConnectionParameters.AuthMode == SecureConnectionParameters.AuthenticationMode.Aes128))
            {
                if (!Authenticate())
                {
                    TraceTcpDevice("Authentication failed");
                    if (feedback != null)
                        feedback.NotifyUser(1000, "TCP reader", String.Format("Authentication with {0} failed", _macAddress), "error");
                    ClosePcscDevice(true);
                    return false;
                }
            }
            return true;
        }

        public override void ClosePcscDevice(bool bKillTask)
        {
            TcpClient closing = client;
            client = null;
            readerStream = null;
            if (closing != null)
                closing.Close();

            // release an exchange still waiting for its answer
            if (syncEventWriteRead != null)
                syncEventWriteRead.Set();

            if (bKillTask && (receiverThread != null) && (receiverThread != Thread.CurrentThread))
                receiverThread.Join(1000);
        }

        /// <summary>
        /// Sends [endpoint][frame] and waits until the receiver has handed the answer to
        /// DeviceLink. bFromDriver makes the bulk answer go back to the driver.
        /// </summary>
        public override bool SendPcscDevice(byte[] t, int timeout, bool bFromDriver)
        {
            lock (exchangeLocker)
            {
                exchangeAnswered = false;
                NetworkStream stream = readerStream;
                if (stream == null)
                    return false;

                recv_pcsc_buffer = null;
                relayToDriver = bFromDriver;
                syncEventWriteRead.Reset();
                try
                {
                    stream.Write(t, 0, t.Length);
                    exchangeAnswered = syncEventWriteRead.WaitOne(timeout) && (recv_pcsc_buffer != null);
                }
                catch (Exception e)
                {
                    TraceTcpDevice(String.Format("Send: {0}", e.Message));
                }
                relayToDriver = false;
                return exchangeAnswered;
            }
        }

        /// <summary>
        /// Splits the byte stream into frames and hands each one, behind its endpoint, to
        /// DeviceLink. A closed or broken connection is reported once the device has started.
        /// </summary>
        private void ReceiverProc(object streamObject)
        {
            NetworkStream stream = (NetworkStream)streamObject;
            byte[] chunk = new byte[4096];
            byte[] pending = new byte[0];
            try
            {
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    pending = pending.Concat(chunk.Take(count)).ToArray();
                    int deal;
                    while ((pending.Length > 0) && CheckInCcidLength(pending, pending.Length, out deal))
                    {
                        if (deal < 0)
                        {
                            TraceTcpDevice("Receive: bad length, data dropped");
                            pending = new byte[0];
                            break;
                        }
                        int size = (deal > 0) ? deal : pending.Length;
                        Dispatch(pending.Take(size).ToArray());
                        pending = pending.Skip(size).ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                TraceTcpDevice(String.Format("Receive: {0}", e.Message));
            }

            TraceTcpDevice("Connection closed");
            if (!running)
                return;
            ClosePcscDevice(false);
            SetState(DeviceState.Missing);
            if (OnDeviceErrorConnection != null)
                OnDeviceErrorConnection();
        }

        /// <summary>
        /// Endpoints as DeviceLink reads them: 0x83 interrupt (NotifySlotChange), 0x80 control
        /// answers, 0x81 bulk answers. Only answers end a waiting exchange.
        /// </summary>
        private void Dispatch(byte[] frame)
        {
            byte endpoint;
            if (frame[0] == 0x50)
                endpoint = 0x83;
            else if ((frame[0] == 0x06) || (frame[0] == 0x09) || (frame[0] == 0x00))
                endpoint = 0x80;
            else
                endpoint = 0x81;

            if (endpoint != 0x83)
                recv_pcsc_buffer = frame;
            if (m_callback != null)
                m_callback.OnAsyncChannelMessage(Prefixed(endpoint, frame));
            if ((endpoint != 0x83) && (syncEventWriteRead != null))
                syncEventWriteRead.Set();
        }

        #endregion

        #region Own exchanges: authentication, power off

        private byte[] Command(byte type, byte slot, byte[] data)
        {
            return Frame(type, slot, sequence++, data);
        }

        private static byte[] Frame(byte type, byte slot, byte seq, byte[] data)
        {
            int length = (data != null) ? data.Length : 0;
            byte[] frame = new byte[10 + length];
            frame[0] = type;
            frame[1] = (byte)(length % 256);
            frame[2] = (byte)(length / 256);
            frame[5] = slot;
            frame[6] = seq;
            if (data != null)
                Array.Copy(data, 0, frame, 10, length);
            return frame;
        }

        /// <summary>
        /// The data after the 10-byte header, as long as dwLength says and the frame holds.
        /// </summary>
        private static byte[] Data(byte[] frame)
        {
            return frame.Skip(10).Take(BitConverter.ToInt32(frame, 1)).ToArray();
        }

        /// <summary>
        /// Sends one PC_to_RDR frame on the bulk endpoint; returns the answer frame or null.
        /// </summary>
        private byte[] Exchange(byte[] frame, int timeout)
        {
            return SendPcscDevice(Prefixed(0x02, frame), timeout, false) ? recv_pcsc_buffer : null;
        }

        private static byte[] Prefixed(byte endpoint, byte[] frame)
        {
            return new byte[] { endpoint }.Concat(frame).ToArray();
        }

        private static bool EscapeSucceeded(byte[] answer)
        {
            return (answer != null) && (answer.Length >= 10) && (answer[0] == 0x83) && ((answer[7] & 0x40) == 0);
        }

        /// <summary>
        /// Escape A0 asks the reader for a 16-byte challenge; escape A1 returns it encrypted with
        /// the key (AES-128 ECB). Key index: 0 user, 1 admin.
        /// </summary>
        private bool Authenticate()
        {
            SetState(DeviceState.Authenticating);
            byte index = (byte)((_secureConnectionParameters.KeyIndex == SecureConnectionParameters.AuthenticationKeyIndex.Admin) ? 1 : 0);
            try
            {
                byte[] answer = Exchange(Command(0x6B, 0, new byte[] { 0xA0, index }), deviceConfig.TimerTimeout);
                if (!EscapeSucceeded(answer) || (answer.Length < 10 + 16))
                    return false;

                byte[] proof = new byte[2 + 16];
                proof[0] = 0xA1;
                proof[1] = index;
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = _secureConnectionParameters.KeyValue;
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        encryptor.TransformFinalBlock(answer, 10, 16).CopyTo(proof, 2);
                }

                return EscapeSucceeded(Exchange(Command(0x6B, 0, proof), deviceConfig.TimerTimeout));
            }
            catch (Exception e)
            {
                TraceTcpDevice(String.Format("Authenticate: {0}", e.Message));
                return false;
            }
        }

        #endregion

        #region Driver to reader

        /// <summary>
        /// A PC_to_RDR command from the driver's slot interface: shown to the callbacks, then
        /// sent to the reader. Without a reader (gone, off, no answer) the driver gets a forced
        /// answer; a reader that stopped answering is reported as off.
        /// </summary>
        public override void DoBulkOut(byte slotIndex, byte[] bulkData, int bytes)
        {
            if (bytes < 10)
                return;
            byte[] command = bulkData.Take(bytes).ToArray();
            command[5] = slotIndex;
            byte[][] commands = lastCommand;
            if ((commands != null) && (slotIndex < commands.Length))
                commands[slotIndex] = command;

            bool passOn = true;
            switch (command[0])
            {
                case 0x62 /* IccPowerOn */:
                    passOn = (OnDevicePowerOnCommand == null) || OnDevicePowerOnCommand(this, slotIndex);
                    break;
                case 0x63 /* IccPowerOff */:
                    passOn = (OnDevicePowerOffCommand == null) || OnDevicePowerOffCommand(this, slotIndex);
                    break;
                case 0x6F /* XfrBlock */:
                    passOn = (OnDeviceCardCommand == null) || OnDeviceCardCommand(this, slotIndex, Data(command));
                    break;
                case 0x6B /* Escape */:
                    passOn = (OnDeviceControlCommand == null) || OnDeviceControlCommand(this, slotIndex, Data(command));
                    break;
            }
            if (!passOn)
                return;

            DeviceLink reader = link;
            if (running && (state != DeviceState.Off) && (reader != null))
            {
                lock (exchangeLocker)
                {
                    pendingCommand = command[0];
                    pendingSlot = slotIndex;
                    SetState(DeviceState.Busy);
                    reader.SendToReader(0x02, command, bytes, reader.CommandTimeout, true);
                    if (exchangeAnswered)
                    {
                        SetState(DeviceState.Idle);
                        return;
                    }
                }
            }

            TraceTcpDevice(String.Format("Forced answer slot {0}: {1}", slotIndex, BinConvert.ToHex(command, 10)));
            byte[] forced = Prefixed(0x02, command);
            force_answer(ref forced);
            if (forced[0] == 0x81)
                SendToSlot(slotIndex, forced.Skip(1).Take(10 + forced[2] + 256 * forced[3]).ToArray());

            // connected but silent: the reader is off
            if (running && (state == DeviceState.Busy) && (readerStream != null))
            {
                SetState(DeviceState.Idle);
                if (OnDeviceIsOff != null)
                    OnDeviceIsOff();
            }
        }

        #endregion

        #region Reader to driver

        /// <summary>
        /// Bulk answers to the driver's commands go back to its slot interface, the data of a
        /// successful one shown to the callbacks first. Other answers (Control, own exchanges)
        /// stay with DeviceLink.
        /// </summary>
        private bool OnReaderBulkIn(byte[] answer)
        {
            if (!relayToDriver)
                return false;

            byte slot = pendingSlot;
            bool passOn = true;
            // A failed answer carries no data: it goes on as it is.
            if ((answer[7] & 0x40) == 0)
            {
                switch (pendingCommand)
                {
                    case 0x62 /* IccPowerOn */:
                        passOn = (OnDevicePowerOnResponse == null) || OnDevicePowerOnResponse(this, slot, Data(answer));
                        break;
                    case 0x6F /* XfrBlock */:
                        passOn = (OnDeviceCardResponse == null) || OnDeviceCardResponse(this, slot, Data(answer));
                        break;
                    case 0x6B /* Escape */:
                        passOn = (OnDeviceControlResponse == null) || OnDeviceControlResponse(this, slot, Data(answer));
                        break;
                }
            }
            if (passOn)
                SendToSlot(slot, answer);
            return true;
        }

        /// <summary>
        /// NotifySlotChange: 2 bits per slot (bit 0 present, bit 1 changed). Each changed slot
        /// is shown to the insert/remove callbacks, then notified to the driver.
        /// </summary>
        private bool OnReaderInterruptIn(byte[] notification)
        {
            bool[] present = cardPresent;
            if ((notification.Length < 10) || (notification[0] != 0x50) || (present == null))
                return false;

            for (int slot = 0; slot < present.Length; slot++)
            {
                int index = 10 + (slot / 4);
                if (index >= notification.Length)
                    break;
                int bits = (notification[index] >> ((slot % 4) * 2)) & 3;
                if ((bits & 2) == 0)
                    continue;

                bool inserted = (bits & 1) != 0;
                SlotCallback callback = inserted ? OnDeviceCardInsert : OnDeviceCardRemove;
                if ((callback == null) || callback(this, (byte)slot))
                    NotifyDriver((byte)slot, inserted);
            }
            return true;
        }

        /// <summary>
        /// Answers the slot's last driver command with the data given (card answer or ATR), as
        /// the reader would.
        /// </summary>
        public void OnRawFakeBulkIn(byte slot, byte[] data)
        {
            byte[][] commands = lastCommand;
            byte[] command = ((commands != null) && (slot < commands.Length)) ? commands[slot] : null;
            if (command == null)
                command = Frame(0x6F /* XfrBlock */, slot, 0, null);
            byte type = (byte)((command[0] == 0x6B) ? 0x83 : ((command[0] == 0x63) || (command[0] == 0x65)) ? 0x81 : 0x80);
            SendToSlot(slot, Frame(type, slot, command[6], data));
        }

        /// <summary>
        /// Tells the driver that the card of the slot was removed (true) or inserted (false).
        /// </summary>
        public void OnRawFakeIrqIn(byte slot, bool removed)
        {
            NotifyDriver(slot, !removed);
        }

        /// <summary>
        /// Returns the payload of an Escape answered by the reader for slot 0.
        /// </summary>
        public bool Control(byte[] Command, out byte[] Response)
        {
            Response = null;
            DeviceLink reader = link;
            if (!running || (state == DeviceState.Off) || (reader == null))
                return false;
            if ((OnDeviceControlCommand != null) && !OnDeviceControlCommand(this, 0, Command))
                return false;

            byte[] answer = null;
            bool answered = false;
            lock (exchangeLocker)
            {
                SetState(DeviceState.Busy);
                try
                {
                    answered = (reader.Control(0, Command, out answer) == ErrorCodes.SCARD_S_SUCCESS) && exchangeAnswered && ((recv_pcsc_buffer[7] & 0x40) == 0);
                }
                catch (Exception e)
                {
                    TraceTcpDevice(String.Format("Control: {0}", e.Message));
                }
                if (running)
                    SetState(DeviceState.Idle);
            }
            if (!answered)
                return false;

            if (answer == null)
                answer = new byte[0];
            if ((OnDeviceControlResponse != null) && !OnDeviceControlResponse(this, 0, answer))
                return false;
            Response = answer;
            return true;
        }

        private void SendToSlot(byte slot, byte[] frame)
        {
            DriverSlotLink[] links = slotLinks;
            if ((links != null) && (slot < links.Length))
                links[slot].SendToDriver(frame);
        }

        /// <summary>
        /// Sends a NotifySlotChange for one slot to the driver's control interface: the other
        /// slots keep their present bit, this one gets its new state and the changed bit.
        /// </summary>
        private void NotifyDriver(byte slot, bool inserted)
        {
            bool[] present = cardPresent;
            DriverControlLink control = controlLink;
            if ((present == null) || (control == null) || (slot >= present.Length))
                return;
            present[slot] = inserted;

            int length = (present.Length + 3) / 4;
            byte[] frame = new byte[DriverNotifyHeader.Length + 10 + length];
            Array.Copy(DriverNotifyHeader, frame, DriverNotifyHeader.Length);
            int header = DriverNotifyHeader.Length;
            frame[header] = 0x50;
            frame[header + 1] = (byte)length;
            for (int i = 0; i < present.Length; i++)
            {
                int bits = (present[i] ? 1 : 0) | ((i == slot) ? 2 : 0);
                frame[header + 10 + (i / 4)] |= (byte)(bits << ((i % 4) * 2));
            }
            TraceTcpDevice(String.Format("Slot {0} {1}", slot, inserted ? "inserted" : "removed"));
            control.SendToDriver(frame);
        }

        #endregion
    }
}
