/*
 * Links one reader slot to the driver through a DataPcscServer named pipe and forwards traffic
 * between that pipe and the device channel. The constructor builds the pipe with this object as
 * its callback target, and Run starts the pipe. Each driver message reaches OnAsyncDriverMessage
 * and goes to the device's DoBulkOut with the slot id that came with it. Data for the driver goes
 * back through SendToDriver, which returns false instead of throwing. Dispose closes and disposes
 * the pipe at most once.
 */
using System;
using static daldaVan.Driver.FileCommunication;
using VeldaNix.LibCs;
using DevicePcscServer = daldaVan.Device.DeviceChannel.DevicePcscServer;
using System.Security;
using System.Security.Permissions;

namespace daldaVan.Driver
{
    public class DriverSlotLink : IAsyncCallbacks, IDisposable
    {
        private DevicePcscServer streamDevice;
        byte readerSlot;
        string pipeName;
        private DataPcscServer _serverPipe;

        public DriverSlotLink(DevicePcscServer deviceChannel, byte readerSlot, string deviceName)
        {
            // Uses the same naming rule as the control link, so slot 1 gives
            // "VeldaNix-CCID-BLE-1".
            string name = string.Format("VeldaNix-CCID-BLE-{0}", readerSlot);
            this.readerSlot = readerSlot;
            this.pipeName = name;
            this.streamDevice = deviceChannel;

            TraceSlotLink(string.Format("{0} {1}", deviceName, name));

            // Passing this makes the link the pipe's IAsyncCallbacks handler, so disconnects and
            // messages on this pipe land in the methods below.
            _serverPipe = new DataPcscServer(".", name, this, deviceName, readerSlot);

        }

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            // The flag keeps a repeated Dispose from touching the pipe twice, and Dispose(true)
            // also suppresses the finalizer.
            if (!disposed)
            {
                // Cleanup
                TraceSlotLink("Dispose ");
                if (_serverPipe != null)
                {
                    _serverPipe.Close();

                    _serverPipe.Dispose();
                }
                // Note disposing has been done.
                disposed = true;
            }
        }

        // Destructor
        ~DriverSlotLink()
        {
            Dispose(false);
        }

        static void TraceSlotLink(String message)           
        {
            Logger.Trace("[SLOT LINK]: {0} ...", message);
        }

        public void OnAsyncDriverDisconnect(DataPcscServer pipe)
        {
            TraceSlotLink(string.Format("DriveSlotLink: OnAsyncDisconnect DataPcscServer{0}", readerSlot));
        }

        public void OnAsyncDriverDisconnect(ControlPcscServer pipe)
        {
            TraceSlotLink(string.Format("DriveSlotLink: OnAsyncDisconnect ControlPcscServer{0}", readerSlot));
        }

        public void OnAsyncDriverMessage(byte slot_id, byte[] data, int bytes)
        {
            // The device is fed before any logging. It gets the slot id supplied by the pipe, not
            // the stored readerSlot, and bytes rather than data.Length as the count.
            streamDevice.DoBulkOut(slot_id, data, bytes);
            // A CCID bulk message header is 10 bytes, so a message shorter than that is logged in
            // hex for inspection after it has already been forwarded.
            if (bytes < 10)
            {
                TraceSlotLink(String.Format("CCID command < 10  {0}", BinConvert.ToHex(data)));
            }
        }

        public bool SendToDriver(byte[] data)
        {
            if (_serverPipe == null)
                return false;

            try
            {
                // This follows the same contract as the control link: a false write or any
                // exception becomes false. Here the length is passed as an int.
                if (!_serverPipe.Write(data, 0, data.Length))
                    return false;
            }
            catch (System.IO.FileNotFoundException fileEx)
            {
                TraceSlotLink(string.Format("{0}: {1}", fileEx, fileEx.Message));
                return false;
            }
            catch (Exception ex)
            {
                TraceSlotLink(string.Format("{0}: {1}", ex, ex.Message));
                return false;
            }

            return true;
        }

        public void Run()
        {
            // Starts the pipe server that the constructor only created.
            _serverPipe.Start();
        }
    }
}
