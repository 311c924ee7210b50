/*
 * Runs a message-mode named-pipe server that accepts clients asynchronously and passes each
 * incoming message to an IAsyncCallbacks implementation. Listen creates a pipe instance and waits
 * for a client. WaitForConnectionCallBack reports the connect, does one blocking read, then starts
 * the chain of asynchronous reads through WaitForReadCallBack, which starts the next read after
 * each message. A zero-byte read or a failed read goes to Disconnect, which closes the pipe,
 * reports it and calls Listen again until Close sets _closed. All pipes read into one shared
 * buffer.
 */
using daldaVan.Config;
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace daldaVan.Driver
{
  public abstract class PipeCommunication
  {
    /// <summary>
    /// The state object set in OnAsyncConnect is passed back unchanged to the message, raw-control
    /// and disconnect calls for that connection.
    /// </summary>
    public interface IAsyncCallbacks
    {
      void OnAsyncConnect(PipeStream pipe, out object state);

      void OnAsyncDisconnect(PipeStream pipe, object state);

      void OnAsyncMessage(PipeStream pipe, byte[] data, int bytes, object state);

      bool OnAsyncRawControlIn(PipeStream pipe, byte[] data, int bytes, object state);
    }

    public class PipeControl
    {
      public const int SERVER_IN_BUFFER_SIZE = 4096;
      public const int SERVER_OUT_BUFFER_SIZE = 4096;
      private readonly string _pipeName;
      private readonly PipeSecurity m_ps;
      private readonly IAsyncCallbacks _callback;
      /// <summary>
      /// Becomes true on a connection or a nonempty read, and nothing after the constructor sets it
      /// back to false.
      /// </summary>
      private volatile bool OnPrepareHardware;
      private volatile bool _closed;
      /// <summary>
      /// Holds every pipe Listen has created so that Close can close them all.
      /// </summary>
      private List<PipeStream> _pipelist;

      private static void TracePipeControl(string message)
      {
        Logger.Trace("[CTRL PIPE]: {0} ...", message);
      }

      public bool OnPrepareHardwareDriver => this.OnPrepareHardware;

      /// <summary>
      /// Each read copies its bytes into a new array of exact length before any callback sees them.
      /// </summary>
      private readonly byte[] buffer = new byte[4096];

      public PipeControl(string PipeName, IAsyncCallbacks callback, int instances = 1)
      {
        this._pipeName = PipeName;
        this._callback = callback;
        this.m_ps = new PipeSecurity();
        // The current user, creator owner and LocalSystem get full control. Authenticated,
        // built-in, self and local users get read/write. A deny rule stops network logons from
        // opening the pipe.
        this.m_ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.SelfSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        this.m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        this._pipelist = new List<PipeStream>();
        this.OnPrepareHardware = false;
      }

      public bool Listen()
      {
        try
        {
          TracePipeControl(string.Format("Listen {0}", this._pipeName));
          // In message mode each read returns at most one client message of up to 4096 bytes. Up
          // to 10 server instances may share the name.
          NamedPipeServerStream pipe = new NamedPipeServerStream(this._pipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Message, PipeOptions.WriteThrough | PipeOptions.Asynchronous, SERVER_IN_BUFFER_SIZE, SERVER_OUT_BUFFER_SIZE, this.m_ps);
          pipe.BeginWaitForConnection(new AsyncCallback(this.WaitForConnectionCallBack), pipe);
          // The pipe is recorded before any client connects, so Close also ends a pipe that is
          // still waiting.
          lock (this._pipelist)
            this._pipelist.Add(pipe);
          return true;
        }
        catch (Exception ex)
        {
          TracePipeControl(ex.Message);
          return false;
        }
      }

      private void WaitForReadCallBack(IAsyncResult iar)
      {
        Tuple<NamedPipeServerStream, object> connection = (Tuple<NamedPipeServerStream, object>) iar.AsyncState;
        NamedPipeServerStream pipe = connection.Item1;
        try
        {
          int numBytes = pipe.EndRead(iar);
          // EndRead returns zero when the client has closed its end.
          if (numBytes > 0)
          {
            this.OnPrepareHardware = true;
            byte[] data = new byte[numBytes];
            Array.Copy(this.buffer, 0, data, 0, numBytes);
            // A first byte of 107 sends the data to OnAsyncMessage. Any other first byte sends it
            // to OnAsyncRawControlIn.
            if (data[0] == 107)
            {
              this._callback.OnAsyncMessage(pipe, data, numBytes, connection.Item2);
            }
            else
            {
              this._callback.OnAsyncRawControlIn(pipe, data, numBytes, connection.Item2);
            }
            // The next read starts only after the callback returns, so messages on one pipe are
            // handled one at a time and in order.
            pipe.BeginRead(this.buffer, 0, SERVER_IN_BUFFER_SIZE, new AsyncCallback(this.WaitForReadCallBack), connection);
          }
          else
          {
            TracePipeControl("WaitForReadCallBack Error ### " + numBytes);
            this.Disconnect(pipe, connection.Item2);
          }
        }
        catch (Exception ex)
        {
          TracePipeControl("Fail WaitForReadCallBack " + ex.Message);
          this.Disconnect(pipe, connection.Item2);
        }
      }

      /// <summary>
      /// The client has gone (a read of zero bytes) or the read failed: the pipe is closed, the
      /// disconnect reported, and a new pipe listens for the next client, unless Close ended the pipes.
      /// </summary>
      private void Disconnect(NamedPipeServerStream pipe, object state)
      {
        pipe.Close();
        // The callback receives a pipe that is already closed.
        this._callback.OnAsyncDisconnect(pipe, state);
        // Listening again keeps a pipe instance open for the next client after each client leaves.
        if (!this._closed)
          this.Listen();
      }

      private void WaitForConnectionCallBack(IAsyncResult iar)
      {
        try
        {
          NamedPipeServerStream pipe = (NamedPipeServerStream) iar.AsyncState;
          pipe.EndWaitForConnection(iar);
          this.OnPrepareHardware = true;
          object state = new object();
          this._callback.OnAsyncConnect(pipe, out state);
          // The first message is read synchronously, which blocks this callback thread until it
          // arrives.
          int numBytes = pipe.Read(this.buffer, 0, SERVER_IN_BUFFER_SIZE);
          byte[] data = new byte[numBytes];
          Array.Copy(this.buffer, 0, data, 0, numBytes);
          // A zero-byte first read skips the callbacks but still starts an asynchronous read.
          if (numBytes != 0)
          {
            if (data[0] == 107)
            {
              this._callback.OnAsyncMessage(pipe, data, numBytes, state);
            }
            else
            {
              this._callback.OnAsyncRawControlIn(pipe, data, numBytes, state);
            }
          }
          // The tuple carries the pipe and the connection state to WaitForReadCallBack.
          pipe.BeginRead(this.buffer, 0, SERVER_IN_BUFFER_SIZE, new AsyncCallback(this.WaitForReadCallBack), Tuple.Create(pipe, state));
        }
        catch (System.IO.FileNotFoundException ex)
        {
          TracePipeControl(ex.ToString() + ": " + ex.Message);
        }
        catch (Exception ex)
        {
          TracePipeControl("Fail WaitForConnectionCallBack " + ex.Message);
        }
      }

      public void Close()
      {
        try
        {
          TracePipeControl(string.Format("Close {0}", this._pipeName));
          // This is set before the pipes are closed, so a Disconnect caused by their ended reads
          // does not call Listen again.
          this._closed = true;
          foreach (PipeStream pipe in this._pipelist)
            pipe.Close();
        }
        catch (Exception ex)
        {
          TracePipeControl(string.Format("Close {0} {1}", this._pipeName, ex.Message));
        }
      }
    }
  }
}
