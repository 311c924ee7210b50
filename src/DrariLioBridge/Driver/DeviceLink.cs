/*
 * Drives a CCID smart-card reader reached through a DevicePcscServer channel, using USB-style
 * messages tagged with an endpoint byte. Outgoing requests go through SendControl (control
 * endpoint 0x00) or PC_to_RDR (bulk endpoint 0x02). Both end in SendToReader, which prefixes the
 * endpoint and hands the bytes to the channel. Replies come back through OnAsyncChannelMessage and
 * are dispatched by the same endpoint codes into fields: RecvControl fills descriptors, names and
 * readerState, RecvBulk stores LastResponse, and RecvInterrupt updates slotState. GetDescriptors
 * and Control read those fields right after their send returns, so they see a reply only if it was
 * delivered by then.
 */
using System;
using VeldaNix.LibCs;
using VeldaNix.PCSC.ZeroDriver;
using System.IO.Pipes;
using VeldaNix.PCSC.ZeroDriver.CCID;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace DrariLioBridge.Driver
{
    /// <summary>
    /// The channel calls back into this object through IAsyncCallbacks once the constructor
    /// registers it with setChannelCallback.
    /// </summary>
    public class DeviceLink : DrariLioBridge.Device.DeviceChannel.IAsyncCallbacks
    {

        #region Traces

        private static void TraceDeviceLink(string message)
        {
        }
        #endregion

        #region Fields public get private set

        /// <summary>
        /// Timeout in milliseconds: 120 * 1000 is two minutes.
        /// </summary>
        public int CommandTimeout = 120 * 1000;

        /// <summary>
        /// RecvControl fills VendorName, ProductName and SerialNumber from USB string descriptors,
        /// Version from the device descriptor and SlotCount from the configuration descriptor.
        /// </summary>
        public string VendorName { get; protected set; }
        public string ProductName { get; protected set; }
        public string SerialNumber { get; protected set; }
        public string Version { get; protected set; }
        public int SlotCount { get; protected set; }

        /// <summary>
        /// Taken only when a card-event control message reports 0xFF; the other writes to
        /// readerState take no lock.
        /// </summary>
        private readonly object deviceLocker = new object();

        #endregion

        #region Callback definition

        /// <summary>
        /// A raw handler that returns true tells Recv the message was fully handled, so the
        /// built-in parsing is skipped.
        /// </summary>
        public delegate bool RawMessageReceivedCallback(byte[] Message);
        public delegate void DisconnectedCallback();

        #endregion

        #region RawMessageReceivedCallback instance
        public RawMessageReceivedCallback OnRawControlIn;
        public RawMessageReceivedCallback OnRawInterruptIn;
        public RawMessageReceivedCallback OnRawBulkIn;
        public DisconnectedCallback OnDisconnect;
        #endregion

        #region Variables

        /// <summary>
        /// Null once CloseReader has run, after which SendToReader returns false without sending.
        /// </summary>
        private DrariLioBridge.Device.DeviceChannel.DevicePcscServer readerPipe = null;

        /// <summary>
        /// DeviceDescriptor and ConfigurationDescriptor hold the payload after the 10-byte control
        /// header. LastControlAnswer keeps the whole last control reply, header included, for
        /// RawDescriptor.
        /// </summary>
        private byte[] DeviceDescriptor;
        private byte[] ConfigurationDescriptor;
        private byte[] LastControlAnswer;

        public enum DeviceState
        {
            NotActive,
            Active,
            Error
        }
        /// <summary>
        /// Changed only by RecvControl. A Set Configuration reply maps bStatus 0 to NotActive, 1 to
        /// Active and anything else to Error, and a card event with bStatus 0xFF forces Error.
        /// </summary>
        protected DeviceState readerState;
        private enum SlotState
        {
            CardAbsent,
            CardNewlyInserted,
            CardUnpowered,
            CardPowerUpPending,
            CardPowered
        }
        /// <summary>
        /// One state for the whole reader, not per slot: RecvInterrupt writes it for every changed
        /// slot, so the last changed slot decides the value.
        /// </summary>
        private SlotState slotState;
        /// <summary>
        /// True only between a successful OpenPcscDevice and the next StopReader or CloseReader.
        /// </summary>
        protected volatile bool ReadersReady = false;

        /// <summary>
        /// CCID sequence byte stamped into every bulk request; it wraps from 255 back to 0.
        /// </summary>
        private byte bSequence = 0;
        /// <summary>
        /// Last bulk-in reply parsed by RecvBulk; Control reads it after sending an escape.
        /// </summary>
        private RDR_to_PC_Block LastResponse = null;

        #endregion


        #region DeviceLink Connection,Disconnection, start, stop devices

        /// <summary>
        ///  Attaches to the remote device channel, opens it
        ///  and reads the device descriptors.
        /// </summary>
        /// <param name="Address">For example "127.0.0.1" for localhost</param>
        /// <param name="Port">For example 3999</param>
        public DeviceLink(
                    DrariLioBridge.Device.DeviceChannel.DevicePcscServer remoteDevice,
                    String Address,
                    ushort Port = 3999,
                    bool Start = true)
        {
            try
            {
                ReadersReady = false;

                // Open it...
                readerPipe = remoteDevice;
                readerPipe.setChannelCallback(this);
                if (readerPipe == null)
                    return;

                // If the channel cannot be opened, the object is left with ReadersReady false and
                // no descriptors.
                if (!readerPipe.OpenPcscDevice())
                    return;

                ReadersReady = true;

                // A device that fails to return any of the five descriptors is closed, which also
                // clears ReadersReady and drops readerPipe.
                if (!GetDescriptors())
                    CloseReader(true);
            }
            catch (Exception exc)
            {
                // Exceptions are only traced and the constructor still completes, so
                // GetReaderReady is how a caller learns whether the link is usable.
                TraceDeviceLink("Reader " + Address + ": " + String.Format("Exception {0}", exc.Message));
                return;
            }
                 
        }


  
        /// <summary>
        /// Asks the channel to refresh the PC/SC reader list only while slotState is CardAbsent. In
        /// any other slot state it returns 1 without contacting the channel.
        /// </summary>
        public int RefreshSCardReaderList_CcidOverNetwork()
        {
            // Updates the list of SCard readers known by PC/SC on top on the NS60/USB-CCID Network readers
            int retval = 1;
            if (slotState == SlotState.CardAbsent)
            {
                retval = readerPipe.RefreshPcscDevice();
            }
            return retval;
        }

        public void OnAsyncChannelDisconnect(DrariLioBridge.Device.DeviceChannel.DevicePcscServer pipe)
        {
            TraceDeviceLink("OnAsyncChannelDisconnect");
        }

        /// <summary>
        /// Only clears the ready flag; nothing is sent to the device and the channel stays open.
        /// </summary>
        public void StopReader()
        {
            TraceDeviceLink("Set Configuration OFF");
            ReadersReady = false;
        }

        /// <summary>
        /// A second call does nothing because readerPipe is already null. bAll is passed unchanged
        /// to ClosePcscDevice.
        /// </summary>
        public void CloseReader(bool bAll)
        {
            TraceDeviceLink("CloseReader");

            if (readerPipe != null)
            {
                ReadersReady = false;

                readerPipe.ClosePcscDevice(bAll);
                readerPipe = null;
            }
        }

        public DeviceState GetReaderState()
        {
            return readerState;
        }

        public bool GetReaderReady()
        {
            return ReadersReady;
        }
        #endregion


        #region CCDIo

        /// <summary>
        /// Fetches five descriptors in a fixed order and stops at the first failure. Each target
        /// field is nulled before its request, so a null afterwards means RecvControl stored no
        /// matching reply. String requests put the string index in the high byte of wValue and 3 in
        /// the low byte, e.g. product is 2*256+3 = 515.
        /// </summary>
        private bool GetDescriptors()
        {
            TraceDeviceLink("GetDescriptors");

            // Get the device descriptor
            DeviceDescriptor = null;
            if (!SendControl(6 /* Get Descriptor */,  1 /* Device descriptor */, 0, 0))
                return false;
            if (DeviceDescriptor == null)
                return false;

            // Get the configuration descriptor
            ConfigurationDescriptor = null;
            if (!SendControl(6 /* Get Descriptor */, 2/* Configuration descriptor */, 0, 0))
                return false;
            if (ConfigurationDescriptor == null)
                return false;

            // Get Vendor
            VendorName = null;
            if (!SendControl(6 /* Get Descriptor */, 1 /* Vendor */*256 + 3 /* String */, 0, 0))
                return false;
            if (VendorName == null)
                return false;

            // Get Product
            ProductName = null;
            if (!SendControl(6 /* Get Descriptor */, 2 /* Product */*256 + 3 /* String */, 0, 0))
                return false;
            if (ProductName == null)
                return false;

            // Get Serial Number
            SerialNumber = null;
            if (!SendControl(6 /* Get Descriptor */, 3 /* Serial Number */*256 + 3 /* String */, 0, 0))
                return false;
            if (SerialNumber == null)
                return false;

            return true;
        }

        /// <summary>
        /// Decodes a USB string descriptor: the first two bytes (length and type) are skipped and
        /// the low byte of each two-byte character is kept. Example: {8,3,0x41,0,0x42,0,0x43,0}
        /// gives "ABC", and a buffer of two bytes or fewer gives an empty string.
        /// </summary>
        private static String DescriptorString(byte[] buffer)
        {
            String str = "";
            for (int i = 2; i < buffer.Length; i += 2)
                str += ((char)(buffer[i])).ToString();
            return str;
        }

        /// <summary>
        /// Sends a caller-built control request unchanged with a 55-second timeout, then returns a
        /// copy of LastControlAnswer, the full reply with its 10-byte header.
        /// </summary>
        public bool RawDescriptor(byte[] c_ctrl, out byte[] r_ctrl)
        {
            r_ctrl = null;

            bool status = SendToReader(0 /* control endpoint */, c_ctrl, c_ctrl.Length,  55000, false);
            if (!status)
                return false;

            r_ctrl = new byte[LastControlAnswer.Length];
            Array.Copy(LastControlAnswer, 0, r_ctrl, 0, r_ctrl.Length);
            return true;
        }

        /// <summary>
        /// Sends an all-zero control request; true only means the send succeeded, and no reply is
        /// checked.
        /// </summary>
        public bool Probe()
        {
            return SendControl(0, 0, 0, 0);
        }

        /// <summary>
        /// Send buffer to CCID reader
        /// </summary>
        protected UInt32 PC_to_RDR(byte slot, byte command, byte[] data = null)
        {
            // A bulk message is the 10-byte CCID header followed by the data bytes.
            byte[] buf;
            if (data != null)
                buf = new byte[10 + data.Length];
            else
                buf = new byte[10];

            // Header
            buf[0] = command;
            // Only the two low bytes of the length field are filled; bytes 3 and 4 stay zero.
            // Example: 300 data bytes give buf[1] = 44 and buf[2] = 1.
            buf[1] = (byte)((buf.Length - 10) % 256);
            buf[2] = (byte)((buf.Length - 10) / 256);
            buf[5] = slot;
            buf[6] = bSequence;
            // The sequence advances even when the send below fails.
            if (bSequence < 255)
                bSequence++;
            else
                bSequence = 0;

            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                    buf[i + 10] = data[i];
            }

            TraceDeviceLink("PC_to_RDR> " + BinConvert.ToHex(buf, 10));
            bool status = SendToReader(0x02, buf, buf.Length, 5000, false);
            // Any send failure maps to SCARD_E_COMM_DATA_LOST; success only means the request was
            // handed to the channel.
            if (!status)
                return 0x8010002F; /* SCARD_E_COMM_DATA_LOST */

            return ErrorCodes.SCARD_S_SUCCESS;
        }

        /// <summary>
        /// Wraps c_ctrl in a PC_to_RDR_Escape for the given slot and returns the data of
        /// LastResponse, which must be an escape answer (0x83). Otherwise r_ctrl stays null and
        /// SCARD_E_UNEXPECTED is returned.
        /// </summary>
        public UInt32 Control(byte slot, byte[] c_ctrl, out byte[] r_ctrl)
        {
            TraceDeviceLink("Control");

            r_ctrl = null;
            UInt32 status = PC_to_RDR(slot, 0x6B /* PC_to_RDR_Escape */, c_ctrl);
            if (status != ErrorCodes.SCARD_S_SUCCESS)
                return status;

            // RDR_to_PC_Escape:
            if (LastResponse.Message != 0x83 /* RDR_to_PC_Escape */)
            {
                TraceDeviceLink("Control Wait_RDR_to_PC: Wrong code");
                return 0x8010001F; /* SCARD_E_UNEXPECTED */
            }

            r_ctrl = LastResponse.Data;

            return status;
        }

        /// <summary>
        /// Applies an already parsed control reply to the object's state, chosen by request code
        /// and then by wValue or bStatus.
        /// </summary>
        private  void RecvControl(
                                        byte bRequest,
                                        UInt16 wValue = 0,
                                        UInt16 wIndex = 0,
                                        byte bStatus = 0,
                                        byte [] abData = null)
        {
            switch (bRequest)
            {
                case 6 /* Get Descriptor */:
                    switch (wValue)
                    {
                        case 1 /* Device descriptor */:
                            DeviceDescriptor = abData;
                            // Bytes 12 and 13 form the version, high byte first in the text:
                            // abData[13] = 0x01 and abData[12] = 0x05 give "1.05".
                            if (abData.Length > 13)
                                Version = String.Format("{0:X}.{1:X02}", abData[13], abData[12]);
                            break;
                        case 2 /* Configuration descriptor */:
                            ConfigurationDescriptor = abData;

                            if (abData.Length > 22)
                            {
                                // The count is byte 22 plus one, so 0 there means one slot;
                                // SlotCount also bounds the slot loop in RecvInterrupt.
                                SlotCount = abData[22] + 1;
                                TraceDeviceLink(String.Format("SlotCount {0:X} {1:X}", (int)abData[21], (int)abData[22]));
                            }
                            break;
                        case (1 /* Vendor */ * 256) + 3 /* String */:
                            VendorName = DescriptorString(abData);
                            break;
                        case (2 /* Product */ * 256) + 3 /* String */:
                            ProductName = DescriptorString(abData);
                            break;
                        case (3 /* Serial Number */ * 256) + 3 /* String */:
                            SerialNumber = DescriptorString(abData);
                            break;
                    }
                    break;

                case 9 /* Set Configuration */:
                    switch (bStatus)
                    {
                        case 0:
                            readerState = DeviceState.NotActive;
                            break;
                        case 1:
                            readerState = DeviceState.Active;
                            break;
                        default:
                            readerState = DeviceState.Error;
                            break;
                    }
                    break;
                // Only bStatus 0xFF has an effect here: it marks the reader as in error.
                case 0 /* Card Insertion/Removal Event */:
                    if (bStatus == 0xFF)
                    {
                        lock (deviceLocker)
                        {
                            readerState = DeviceState.Error;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Parses the 10-byte control header as SendControl lays it out: request at 0,
        /// little-endian wValue at 5-6 and wIndex at 7-8, status at 9. abData is what BinUtils.Copy
        /// returns from offset 10.
        /// </summary>
        private void RecvControl(byte[] buffer)
        {
            byte bRequest = buffer[0];
            UInt16 wValue = (ushort)(buffer[5] + 256 * buffer[6]);
            UInt16 wIndex = (ushort)(buffer[7] + 256 * buffer[8]);
            byte bStatus = buffer[9];
            byte[] abData = BinUtils.Copy(buffer, sizeof(byte) * 10, 0);
            LastControlAnswer = buffer;

            RecvControl(bRequest, wValue, wIndex, bStatus, abData);
        }

        /// <summary>
        /// Builds a header-only control request in which bytes 1 to 4 stay zero. Example: wValue
        /// 515 gives buffer[5] = 3 and buffer[6] = 2, which RecvControl reads back as 3 + 256*2.
        /// </summary>
        protected bool SendControl(
                                    byte bRequest,
                                    UInt16 wValue = 0,
                                    UInt16 wIndex = 0,
                                    byte bOption = 0)
        {
            byte[] buffer = new byte[10];
            buffer[0] = bRequest;
            buffer[5] = (byte)(wValue % 256);
            buffer[6] = (byte)(wValue / 256);
            buffer[7] = (byte)(wIndex % 256);
            buffer[8] = (byte)(wIndex / 256);
            buffer[9] = bOption;


            return SendToReader(0x00 /* control endpoint */, buffer, buffer.Length, 10000, false);
        }

        private void RecvBulk(byte[] buffer)
        {
            LastResponse = new RDR_to_PC_Block(buffer);
        }

        /// <summary>
        /// Handles CCID slot-change notifications (type 0x50). Each data byte carries four slots of
        /// two bits each: bit 0 is card present and bit 1 is changed.
        /// </summary>
        private void RecvInterrupt(byte[] buffer)
        {
            byte bNotificationType = buffer[0];
            byte[] abData = BinUtils.Copy(buffer, sizeof(byte) * 10, 0);

            if ((bNotificationType == 0x50) && (abData != null))
            {
                int j = 0;

                for (int i = 0; i < abData.Length; i++)
                {
                    byte value = abData[i];
                    int l = 0;

                    while (l < 4)
                    {
                        // j counts slots across all bytes; once it passes SlotCount the remaining
                        // slots are not read.
                        if (j > (SlotCount))
                            break;

                        // Unchanged slots leave slotState alone. Example: byte 0x0B reads slot 0
                        // as 11 (changed, present, so CardNewlyInserted) and slot 1 as 10
                        // (changed, absent), so slotState ends as CardAbsent.
                        if ((value & 2) != 0)
                        {
                            if ((value & 1) != 0)
                                slotState = SlotState.CardNewlyInserted;
                            else
                                slotState = SlotState.CardAbsent;
                        }

                        // Dividing by 4 shifts the next slot's two bits into the low position.
                        value /= 4;
                        j++;
                        l++;
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches by endpoint. Control (0x80) and bulk-in (0x81) go first to their raw handler,
        /// which can claim them by returning true. Interrupt (0x83) is always parsed and then
        /// passed to its raw handler, whose result is ignored.
        /// </summary>
        protected void Recv(byte endpoint, byte[] buffer)
        {
            switch (endpoint)
            {
                case 0x80 /* Control response */:
                    if ((OnRawControlIn != null) && (OnRawControlIn(buffer)))
                        break;        // Call is done (handled) in upper level, stop this function here
                    RecvControl(buffer);
                    break;

                case 0x81 /* Bulk in */:
                    if ((OnRawBulkIn != null) && (OnRawBulkIn(buffer)))
                        break;        // Call is done (handled) in upper level, stop this function here
                    RecvBulk(buffer);
                    break;
                case 0x83 /* Interrupt in */:
                    RecvInterrupt(buffer);
                    if (OnRawInterruptIn != null)
                        OnRawInterruptIn(buffer);
                    break;

                default:
                    TraceDeviceLink("Error Recv: " + BinConvert.ToHex(endpoint) + " < " + BinConvert.ToHex(buffer, 10));
                    break;
            }
        }

        public void OnAsyncChannelMessage(byte endpoint, byte[] buffer)
        {
            Recv(endpoint, buffer);
        }

        /// <summary>
        /// Same dispatch as Recv for messages whose first byte is the endpoint, matching the prefix
        /// SendToReader adds. The endpoint byte is stripped, so the buffer needs at least one byte.
        /// </summary>
        public void OnAsyncChannelMessage(byte[] buffer)
        {
            byte[] buf = new byte[buffer.Length - 1];
            Array.Copy(buffer, 1, buf, 0, buffer.Length - 1);

            switch (buffer[0])
            {
                case 0x80 /* Control response */:
                    if ((OnRawControlIn != null) && (OnRawControlIn(buf)))
                        break;        // Call is done (handled) in upper level, stop this function here
                    RecvControl(buf);
                    break;

                case 0x81 /* Bulk in */:
                    if ((OnRawBulkIn != null) && (OnRawBulkIn(buf)))
                        break;        // Call is done (handled) in upper level, stop this function here
                    RecvBulk(buf);
                    break;
                case 0x83 /* Interrupt in */:
                    RecvInterrupt(buf);
                    if (OnRawInterruptIn != null)
                        OnRawInterruptIn(buf);
                    break;

                default:
                    
                    TraceDeviceLink("Recv: < " + BinConvert.ToHex(buf, 10));
                    break;
            }
        }

        /// <summary>
        /// Sending message to USB-CCID after header with endpoint to close loop.
        /// </summary>
        /// <param name="endpoint"></param> is the endpoint to identifly corresponding virtual pipe
        /// <param name="buffer"></param> CCID request
        /// <param name="bulkLenght"></param> buffer size

        public bool SendToReader(byte endpoint, byte[] buffer, int bulkLenght, Int32 timeout, bool bFromDriver)
        {
            // Frames the request as one endpoint byte followed by the first bulkLenght bytes of
            // buffer.
            byte[] buf;
            buf = new byte[1 + bulkLenght];
            buf[0] = endpoint;
            Array.Copy(buffer, 0, buf, 1, bulkLenght);
           
            if (readerPipe == null)
                return false;

            // A false return and any exception from the channel both become false, so no exception
            // from sending reaches the caller.
            try
            {
                if (!readerPipe.SendPcscDevice(buf, timeout, bFromDriver))
                    return false;
            }
            catch (System.IO.FileNotFoundException exct)
            {
                TraceDeviceLink(exct.ToString() + ": " + exct.Message);
                return false;
            }
            catch (Exception exc)
            {
                TraceDeviceLink(exc.ToString() + ": " + exc.Message);
                return false;
            }
            return true;
           
        }


        #endregion

    }
}
