/*
 * Wraps a ControlPcscServer pipe for one slot and lets callers write raw bytes to the driver
 * through SendToDriver, which reports any failure as false instead of throwing. The pipe is built
 * in the constructor and closed and disposed once through the IDisposable pattern, and the
 * IAsyncCallbacks handlers here only trace.
 */
using VeldaNix.LibCs;
using DrariLioBridge.Device;
using DevicePcscServer = DrariLioBridge.Device.DeviceChannel.DevicePcscServer;
using System;
using System.IO;
using static DrariLioBridge.Driver.FileCommunication;
using DrariLioBridge;

namespace DrariLioBridge.Driver
{

    public class DriverControlLink : IAsyncCallbacks, IDisposable
    {
        private DevicePcscServer remoteDevice;

        public DriverControlLink(DevicePcscServer deviceChannel, byte slot, string deviceName)
        {
            // The pipe name is "VeldaNix-CCID-TCP-" plus the slot number, so slot 3 gives
            // "VeldaNix-CCID-TCP-3". This is the same pattern DriverSlotLink uses.
            _driverPipe = new ControlPcscServer(".", string.Format("VeldaNix-CCID-TCP-{0}", slot), deviceName);

            remoteDevice = deviceChannel;
        }
        #region IDisposable

        private ControlPcscServer _driverPipe;

        // To detect redundant calls
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the pipe is already released, so the finalizer does not
            // need to run.
            GC.SuppressFinalize(this);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeated calls, including a later finalizer run, into a no-op, so the
            // pipe is closed only once.
            if (disposed)
            {
                return;
            }
            TraceControlLink("Dispose ");

            if (_driverPipe != null)
            {
                _driverPipe.Close();
                _driverPipe.Dispose();
            }

            // This is set even when the pipe was null, so a link without a pipe is still marked
            // disposed.
            disposed = true;
        }

        //Finalizer in case someone forget to call Dispose()
        ~DriverControlLink()
        {
            // The disposing argument is not checked in Dispose(bool), so this path also closes the
            // pipe.
            Dispose(false);
        }
        #endregion

        #region Tracing

        private static void TraceControlLink(string message)
        {
        }
        #endregion

        #region IAsyncCallbacks

        public void OnAsyncDriverDisconnect(DataPcscServer pipe)
        {
            TraceControlLink("OnAsyncDriverDisconnect DataPcscServer");
        }

        public void OnAsyncDriverDisconnect(ControlPcscServer pipe)
        {
            TraceControlLink("OnAsyncDriverDisconnect ControlPcscServer");
        }

        public void OnAsyncDriverMessage(byte slot, byte[] data, int bytes)
        {
        }


        #endregion


        /// <summary>
        /// Send a message to the driver through the control pipe.
        /// </summary>
        /// <param name="data"></param>
        public bool SendToDriver(byte[] data)
        {
            if (_driverPipe == null)
            {
                return false;
            }

            // Any exception from Write is traced and turned into false, so callers only ever see
            // the bool.
            try
            {
                // data.Length is read inside the try, so a null array throws here and the general
                // catch returns false.
                _driverPipe.Write(data, 0, data.Length);
            }
            catch (FileNotFoundException e)
            {
                TraceControlLink(e.ToString() + ": " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                TraceControlLink(e.ToString() + ": " + e.Message);
                return false;
            }

            // True only means Write returned without throwing.
            return true;
        }
    }
}
