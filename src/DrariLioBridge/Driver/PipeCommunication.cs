/*
 * Runs a named-pipe server for a driver process. Listen creates a pipe instance and waits
 * asynchronously for a client. WaitForConnectionCallBack reports the connection, reads the first
 * message synchronously, then starts an asynchronous read loop in WaitForReadCallBack. Each
 * message is routed by its first byte: 0x6B goes to OnAsyncMessage and anything else to
 * OnAsyncRawControlIn, together with the per-connection state object from OnAsyncConnect. When a
 * read returns nothing or fails, Disconnect closes the pipe, reports it and listens again unless
 * Close has run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Permissions;
using System.Security.Principal;
using System.Linq;

namespace DrariLioBridge.Driver
{
    public abstract class PipeCommunication
    {
        protected PipeCommunication() { }

        #region IAsyncCallbacks callback definition

        /// <summary>
        /// Definition of interface to implement from server side.
        /// </summary>
        public interface IAsyncCallbacks
        {
            /// <summary>
            /// When a driver connects.
            /// </summary>
            void OnAsyncConnect(PipeStream pipe, out object state);

            /// <summary>
            /// When driver sent a disconnect order.
            /// </summary>
            /// <param name="pipe"></param> is pipe sent.
            void OnAsyncDisconnect(PipeStream pipe, Object state);

            /// <summary>
            /// When receiving message from CCID driver.
            /// </summary>
            /// <param name="pipe"></param> about targeted connection.
            /// <param name="data"></param> byte* length = bytes.
            /// <param name="bytes"></param> buffer size.
            void OnAsyncMessage(PipeStream pipe, Byte[] data, int bytes, Object state);

            /// <summary>
            /// When receiving message from CCID driver.
            /// </summary>
            /// <param name="pipe"></param> about targeted connection.
            /// <param name="data"></param> byte* length = bytes.
            /// <param name="bytes"></param> buffer size.
            Boolean OnAsyncRawControlIn(PipeStream pipe, Byte[] data, int bytes, Object state);

        }
        #endregion

        public class PipeControl
        {
            private readonly string _pipeName;
            public const int SERVER_IN_BUFFER_SIZE = 4096;
            public const int SERVER_OUT_BUFFER_SIZE = 4096;

            private readonly PipeSecurity m_ps;

            private readonly IAsyncCallbacks _callback;

            /// <summary>
            /// Every pipe that Listen has created, so Close can reach them; additions take a lock
            /// on the list.
            /// </summary>
            private List<PipeStream> _pipelist;

            private static void TracePipeControl(string message)
            {
            }

            /// <summary>
            /// Set on the first connection or data and never cleared in this class; exposed as
            /// OnPrepareHardwareDriver.
            /// </summary>
            private volatile bool OnPrepareHardware;
            /// <summary>
            /// Set by Close so that Disconnect stops creating new listening pipes.
            /// </summary>
            private volatile bool _closed;
            public bool OnPrepareHardwareDriver { get { return OnPrepareHardware; } }

            /// <summary>
            /// One read buffer shared by every pipe of this object; each message is copied out of
            /// it before the next read is issued.
            /// </summary>
            private readonly byte[] buffer = new byte[4096];

            public PipeControl(string PipeName, IAsyncCallbacks callback, int instances = 1)
            {
                _pipeName = PipeName;
                _callback = callback;

                m_ps = new PipeSecurity();
                // Only this process's user (the pipe's owner), the driver host (LocalSystem) and the
                // administrators may open the pipe, and only to read and write it.
                m_ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                _pipelist = new List<PipeStream>();
                OnPrepareHardware = false;
            }

            public Boolean Listen()
            {
                try
                {
                    TracePipeControl(String.Format("Listen {0}", _pipeName));
                    // Allows up to 10 server instances. Message mode keeps client writes as
                    // separate messages, asynchronous options allow BeginWaitForConnection and
                    // BeginRead, and the pipe gets the access rules built in the constructor.
                    NamedPipeServerStream npss = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Message, PipeOptions.WriteThrough | PipeOptions.Asynchronous, SERVER_IN_BUFFER_SIZE, SERVER_OUT_BUFFER_SIZE, m_ps);
                    npss.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), npss);
                    // Listed whether it is still waiting or later connected, so Close can close it
                    // in either case.
                    lock (_pipelist) { _pipelist.Add(npss); }
                    return true;
                }
                catch (Exception exc)
                {
                    TracePipeControl(exc.Message);
                    return false;
                }
            }

            private void WaitForReadCallBack(IAsyncResult iar)
            {
                // The async state is a tuple of the pipe and the object OnAsyncConnect returned,
                // built in WaitForConnectionCallBack.
                Tuple<NamedPipeServerStream, object> connection = (Tuple<NamedPipeServerStream, object>)iar.AsyncState;
                NamedPipeServerStream npss = connection.Item1;
                try
                {
                    int NumBytes = 0;
                    NumBytes = npss.EndRead(iar);
                    if (NumBytes > 0)
                    {
                        OnPrepareHardware = true;

                        Byte[] data = new byte[NumBytes];
                        // Copied out before BeginRead below lets the shared buffer be overwritten.
                        Array.Copy(buffer, 0, data, 0, NumBytes);

                        if (data[0] == 0x6B /* SCardControl command */)
                        {
                            _callback.OnAsyncMessage(npss, data, NumBytes, connection.Item2);
                        }
                        else
                        {
                            _callback.OnAsyncRawControlIn(npss, data, NumBytes, connection.Item2);
                        }

                        // Each completed read schedules the next one, which keeps the loop running
                        // until a read ends it.
                        npss.BeginRead(buffer, 0, SERVER_IN_BUFFER_SIZE, new AsyncCallback(WaitForReadCallBack), connection);
                    }
                    else
                    {
                        // Zero bytes means the client closed its end.
                        TracePipeControl(String.Format("WaitForReadCallBack Error ### {0}", NumBytes));
                        Disconnect(npss, connection.Item2);
                    }
                }
                catch (Exception exc)
                {
                    TracePipeControl("Fail WaitForReadCallBack " + exc.Message);
                    Disconnect(npss, connection.Item2);
                }
            }

            /// <summary>
            /// The client has gone (a read of zero bytes) or the read failed: the pipe is closed,
            /// the disconnect reported, and a new pipe listens for the next client, unless Close
            /// ended the pipes.
            /// </summary>
            private void Disconnect(NamedPipeServerStream npss, object state)
            {
                npss.Close();
                _callback.OnAsyncDisconnect(npss, state);
                if (!_closed)
                    Listen();
            }

            private void WaitForConnectionCallBack(IAsyncResult iar)
            {
                try
                {
                    NamedPipeServerStream npss = (NamedPipeServerStream)iar.AsyncState;

                    npss.EndWaitForConnection(iar);

                    OnPrepareHardware = true;
                    object state= new object();
                    // state starts as a new object, but OnAsyncConnect's out value replaces it
                    // before use.
                    _callback.OnAsyncConnect(npss, out state);

                    int NumBytes = 0;
                    // The first message is read synchronously on this callback thread. If it has
                    // zero bytes, dispatch is skipped, but the read loop below is still started.
                    NumBytes = npss.Read(buffer, 0, SERVER_IN_BUFFER_SIZE);

                    Byte[] data = new byte[NumBytes];
                    Array.Copy(buffer, 0, data, 0, NumBytes);

                    if (NumBytes != 0)
                    {
                        if (data[0] == 0x6B /* SCardControl command */)
                        {
                            _callback.OnAsyncMessage(npss, data, NumBytes, state);
                        }
                        else
                        {
                            _callback.OnAsyncRawControlIn(npss, data, NumBytes, state);
                        }
                        
                    }

                    // The pipe and its connection state travel together as the read's async state.
                    npss.BeginRead(buffer, 0, SERVER_IN_BUFFER_SIZE, new AsyncCallback(WaitForReadCallBack), Tuple.Create(npss, state));
                }
                catch (FileNotFoundException exct)
                {
                    TracePipeControl(exct.ToString() + ": " + exct.Message);
                }
                catch (Exception exc)
                {
                    // Failures on this path are only traced.
                    TracePipeControl("Fail WaitForConnectionCallBack "+exc.Message);
                }
            }

        /// <summary>
        /// Marks the object closed first, so pipes that end up in Disconnect start no new listener,
        /// then closes every listed pipe. An exception stops the loop and is traced.
        /// </summary>
        public void Close()
            {
                try
                {
                    TracePipeControl(String.Format("Close {0}", _pipeName));
                    _closed = true;
                    foreach (PipeStream pipe in _pipelist)
                        pipe.Close();
                }
                catch (Exception exc)
                {
                    TracePipeControl(String.Format("Close {0} {1}", _pipeName, exc.Message));
                }
            }
        }
    }
}
