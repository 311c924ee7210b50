using DrariLioBridge.Device;
using DevicePcscServer = DrariLioBridge.Device.DeviceChannel.DevicePcscServer;
using System;
using System.IO;
using static DrariLioBridge.Driver.FileCommunication;
using VeldaNix.LibCs;
using DrariLioBridge;
namespace DrariLioBridge.Driver
{
    /// <summary>
    /// For each official Reader this class will create a IO unit.
    /// You now have a way to send and receive from the reader.
    /// </summary>
    public class DriverSlotLink : IAsyncCallbacks, IDisposable
    {

        private DevicePcscServer streamDevice;
        private byte readerSlot;
        private string pipeName;


        public DriverSlotLink(DevicePcscServer deviceChannel, byte readerSlot, string deviceName)
        {
            // One name per reader slot, e.g. slot 0 gives "VeldaNix-CCID-TCP-0", so each slot gets
            // its own pipe.
            string slotLinkName = string.Format("VeldaNix-CCID-TCP-{0}", readerSlot);
            this.readerSlot = readerSlot;
            pipeName = slotLinkName;
            this.streamDevice = deviceChannel;

            TraceSlotLink(string.Format("{0} {1}", deviceName, slotLinkName));

            // The pipe is created last, after the fields it may call back into are set. Passing
            // this as the callback target routes driver messages and disconnect notices to this
            // link.
            _serverPipe = new DataPcscServer(".", slotLinkName, this, deviceName, readerSlot);
        }
        #region IDisposable
        private DataPcscServer _serverPipe;

        // To detect redundant calls
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls, from code or from the finalizer, return here, so the pipe is closed
            // and disposed at most once.
            if (disposed)
            {
                return;
            }
            TraceSlotLink("Dispose ");

            if (_serverPipe != null)
            {
                // The pipe is closed, then disposed, whether the call comes from Dispose or the
                // finalizer.
                _serverPipe.Close();
                _serverPipe.Dispose();
            }

            disposed = true;
        }

        //Finalizer in case someone forget to call Dispose()
        ~DriverSlotLink()
        {
            Dispose(false);
        }
        #endregion


        #region Tracing

        private static void TraceSlotLink(string message)
        {
        }
        #endregion

        #region IAsyncCallbacks

        public void OnAsyncDriverDisconnect(DataPcscServer pipe)
        {
            TraceSlotLink(string.Format("DriveSlotLink: OnAsyncDisconnect DataPcscServer{0}", readerSlot));
        }

        public void OnAsyncDriverDisconnect(ControlPcscServer pipe)
        {
            TraceSlotLink(string.Format("DriveSlotLink: OnAsyncDisconnect ControlPcscServer{0}", readerSlot));
        }

        /// <summary>
        /// Forward a command received from the driver to the device.
        /// </summary>
        /// <param name="slot_id"></param>
        /// <param name="data"></param>
        /// <param name="bytes"></param>
        public void OnAsyncDriverMessage(byte slot_id, byte[] data, int bytes)
        {
            // Only the first bytes of data are meaningful. The slot sent is the one the pipe
            // reports, not readerSlot.
            streamDevice.DoBulkOut(slot_id, data, bytes);

            // A CCID bulk-out message has a 10-byte header, so anything shorter is traced. It has
            // already been forwarded by this point.
            if (bytes < 10)
            {
                TraceSlotLink(string.Format("CCID command < 10  {0}", BinConvert.ToHex(data)));
            }

        }

        /// <summary>
        /// Send a message to the driver through the slot pipe.
        /// </summary>
        /// <param name="data"></param>
        public bool SendToDriver(byte[] data)
        {
            if (_serverPipe == null)
            {
                return false;
            }

            try
            {
                // data must not be null. The whole array is written, starting at offset 0.
                _serverPipe.Write(data, 0, data.Length);
            }
            catch (FileNotFoundException e)
            {
                TraceSlotLink(e.ToString() + ": " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                TraceSlotLink(e.ToString() + ": " + e.Message);
                return false;
            }

            return true;
        }

        public void Run()
        {
            // Start is called only here, not from the constructor.
            _serverPipe.Start();
        }

        #endregion
    }
}
