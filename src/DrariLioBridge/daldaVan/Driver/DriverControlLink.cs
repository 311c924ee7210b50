/*
 * Gives the bridge a control channel to the driver for one reader slot. The constructor opens a
 * ControlPcscServer on a local named pipe, SendToDriver pushes whole byte buffers through it, and
 * GetControlStatus reports the pipe's state. The disconnect callbacks from IAsyncCallbacks only
 * write trace lines. Dispose closes and then disposes the pipe at most once, whether it is called
 * directly or from the finalizer.
 */
using System;
using System.Security;
using System.Security.Permissions;
using static daldaVan.Driver.FileCommunication;
using VeldaNix.LibCs;

namespace daldaVan.Driver
{
    public class DriverControlLink : IAsyncCallbacks, IDisposable
    {
        private ControlPcscServer _driverPipe;
        private daldaVan.Device.DeviceChannel.DevicePcscServer remoteDevice;

        public DriverControlLink(daldaVan.Device.DeviceChannel.DevicePcscServer deviceChannel, byte slot, string deviceName)
        {
            // The pipe name comes from the slot number, so slot 2 gives "VeldaNix-CCID-BLE-2". The
            // "." server name opens the pipe on the local machine.
            _driverPipe = new ControlPcscServer(".", string.Format("VeldaNix-CCID-BLE-{0}", slot), deviceName);
            remoteDevice = deviceChannel;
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
            // The flag stops a second Dispose from closing the pipe again, and Dispose(true) also
            // suppresses the finalizer, so cleanup runs once.
            if (!disposed)
            {
                // Cleanup
                TraceControlLink("Dispose ");
                if (_driverPipe != null)
                {
                    // The pipe is closed before it is disposed, so it is shut down before its
                    // resources are released.
                    _driverPipe.Close();

                    _driverPipe.Dispose();
                }
                // Note disposing has been done.
                disposed = true;
            }
        }

        // Destructor
        ~DriverControlLink()
        {
            Dispose(false);
        }

        static void TraceControlLink(String message)      
        {
            Logger.Trace("[CTRL LINK]: {0} ...", message);
        }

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

        public bool SendToDriver(byte[] data)
        {
            if (_driverPipe == null)
                return false;

            try
            {
                // The whole buffer is written from offset 0, with its length cast to uint. A null
                // buffer throws inside the try and ends up as false.
                if (!_driverPipe.Write(data, 0, (uint)data.Length))
                    return false;
            }
            catch (System.IO.FileNotFoundException fileEx)
            {
                // A missing pipe surfaces as FileNotFoundException. It and every other exception
                // are logged and turned into false, so callers only ever see a bool.
                TraceControlLink(string.Format("{0}: {1}", fileEx, fileEx.Message));
                return false;
            }
            catch (Exception ex)
            {
                TraceControlLink(string.Format("{0}: {1}", ex, ex.Message));
                return false;
            }

            return true;
        }

        public bool GetControlStatus()
        {
            // The pipe's own state is passed straight through, and nothing is cached in this
            // class.
            return _driverPipe.ControlPcscServerState;
        }
    }
}
