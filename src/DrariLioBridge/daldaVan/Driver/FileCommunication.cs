/*
 * Exposes a driver device, opened by path, as two channels. DataPcscServer runs a background
 * thread that reads one message for its slot from the driver and hands it to
 * IAsyncCallbacks.OnAsyncDriverMessage. The thread then waits on writeEventTodo until Write
 * answers or Stop is called, so each message gets one reply before the next read. When that thread
 * ends it reports OnAsyncDriverDisconnect. ControlPcscServer sends synchronous device-IO requests
 * and marks itself stopped on the first failure. Both keep a volatile state that other threads
 * read through the *ServerState properties.
 */
using daldaVan.Config;
using VeldaNix.LibCs;
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace daldaVan.Driver
{
  public abstract class FileCommunication
  {
    /// <summary>
    /// The data channel calls these on its reader thread. After OnAsyncDriverMessage, that thread
    /// blocks until Write succeeds or Stop runs, so a message handler must lead to one of them or
    /// reading halts.
    /// </summary>
    public interface IAsyncCallbacks
    {
      void OnAsyncDriverDisconnect(DataPcscServer pipe);

      void OnAsyncDriverDisconnect(ControlPcscServer pipe);

      void OnAsyncDriverMessage(byte slot, byte[] data, int bytes);
    }

    public class DataPcscServer : IDisposable
    {
      private MySafeFileHandle _hpipe;
      private readonly string serverName;
      private Thread serverThread;
      /// <summary>
      /// Volatile because Stop writes it on the caller's thread and ServerProc reads and writes it
      /// on the reader thread. It starts as Stop, the enum's zero value.
      /// </summary>
      private volatile State dataPcscState;
      private readonly IAsyncCallbacks m_callback;
      private byte Slot;
      public bool DataPcscServerState
      {
        get
        {
          return this.dataPcscState != State.Stop;
        }
      }
      private const uint EXT_APDU_SIZE = 65600;
      private const uint CCID_CMDE_SIZE = 11;

      /// <summary>
      /// Auto-reset, so each Set releases one wait. It is the gate between a reply and the next
      /// read, set by a successful Write and by Stop.
      /// </summary>
      private AutoResetEvent writeEventTodo = new AutoResetEvent(false);
      private AutoResetEvent readerlink_started = new AutoResetEvent(false);

      private bool disposed = false;

      /// <summary>
      /// The handle is opened at once from DeviceFriendlyName; an invalid handle is only traced.
      /// Reading does not begin until Start.
      /// </summary>
      public DataPcscServer(string serverName, string pipename, IAsyncCallbacks callback, string DeviceFriendlyName, byte slot_id)
      {
        this.m_callback = callback;
        this.Slot = slot_id;
        this.serverName = DeviceFriendlyName;
        this.Connect();
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Repeated calls do nothing once disposed is set. Call Stop first, since a running
      /// ServerProc still uses writeEventTodo and the handle.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (this.disposed)
          return;

        TraceDataServer("Dispose");
        if (writeEventTodo != null)
        {
          writeEventTodo.Dispose();
          writeEventTodo = null;
        }

        if (readerlink_started != null)
        {
          readerlink_started.Dispose();
          readerlink_started = null;
        }

        if (this._hpipe != null && !this._hpipe.IsInvalid)
        {
          _hpipe.Dispose();
        }

        disposed = true;
      }

      ~DataPcscServer()
      {
        Dispose(false);
      }
      private static void TraceDataServer(string message)
      {
        if (message.Contains("[BUG]"))
          Logger.Error("[DATA SERVER]: {0} ...", message);
        else if (message.Contains("[ALERT]"))
          Logger.Warning("[DATA SERVER]: {0} ...", message);
        else
          Logger.Trace("[DATA SERVER]: {0} ...", message);
      }

      /// <summary>
      /// Close only stops the reader thread; the handle stays open until Dispose.
      /// </summary>
      public void Close()
      {
        TraceDataServer(String.Format("Close {0}", serverName));
        this.Stop();

      }

      public void Connect()
      {
        this._hpipe = NativeMethods.CreateFile(serverName, 0xC0000000u, FileShare.ReadWrite,
          IntPtr.Zero, FileMode.Open, 0x40000000u, IntPtr.Zero);
        if (_hpipe.IsInvalid)
        {
          TraceDataServer(string.Format("Invalid handle {0}", serverName));
        }
      }

      /// <summary>
      /// A zero count returns true without calling the driver or setting writeEventTodo, so the
      /// reader keeps waiting. The checked casts throw OverflowException for a negative offset or
      /// count. WriteInterface returning 0 counts as success; any other value returns false and
      /// also leaves the reader blocked.
      /// </summary>
      public bool Write(byte[] data, int offset, int count)
      {
        if (count == 0)
          return true;
        NativeMethods.SetInterfaceBuffer(this.Slot, data, checked((uint)offset), checked((uint)count));
        if (NativeMethods.WriteInterface(this._hpipe, this.Slot) == 0)
        {
          this.writeEventTodo.Set();
          return true;
        }
        return false;
      }

      private void ServerProc()
      {
        if (Thread.CurrentThread.Name == null)
          Thread.CurrentThread.Name = "DrariLioBleRead";
        try
        {
          // Signalled before the first read so that Start's wait returns even if ReadInterface
          // then blocks.
          readerlink_started.Set();

          while (this.dataPcscState != State.Stop)
          {
            if (NativeMethods.ReadInterface(this._hpipe, this.Slot))
            {
              this.m_callback.OnAsyncDriverMessage(this.Slot, NativeMethods.GetInterfaceResult(this.Slot), checked((int)NativeMethods.GetInterfaceResultSize(this.Slot)));
              this.writeEventTodo.WaitOne();
            }
            else
            {
              TraceDataServer("ReaderLink: ReadInterface fails !!!");
              // A failed read ends the loop at its next check.
              this.dataPcscState = State.Stop;
            }
          }
        }
        catch (ThreadInterruptedException ex)
        {
          TraceDataServer("ReaderLink: ThreadInterruptedException !!!!" + ex.Message);
        }
        catch (Exception ex)
        {
          TraceDataServer("ReaderLink: Exception !!!" + ex.Message);
        }
        // An exception can leave the state at Run; forcing Stop makes DataPcscServerState report
        // false before the disconnect callback.
        if (this.dataPcscState != State.Stop)
        {
          TraceDataServer("ReaderLink: State stop !!!");
          this.dataPcscState = State.Stop;
        }
        // This runs on every exit, including Stop. Because the state is already Stop here, a Stop
        // called from inside this callback skips the Join and never waits on its own thread.
        this.m_callback.OnAsyncDriverDisconnect(this);
      }

      public void Start()
      {
        TraceDataServer(String.Format("ReaderLink start {0} ", serverName));
        this.serverThread = new Thread(new ThreadStart(this.ServerProc));
        // Set before the thread starts, because the loop would exit at once if it still saw the
        // default Stop.
        this.dataPcscState = State.Run;
        this.serverThread.Start();

        TraceDataServer("ReaderLink wait");
        this.readerlink_started.WaitOne();
        TraceDataServer("ReaderLink done");
      }

      /// <summary>
      /// Setting the event wakes a reader waiting for a reply so it sees Stop. A reader blocked
      /// inside ReadInterface can make Join give up after 10 s, which is only traced. A
      /// never-started channel is already Stop, so nothing happens.
      /// </summary>
      public void Stop()
      {
        TraceDataServer(String.Format("ReaderLink stop {0} ", serverName));
        if (this.dataPcscState != State.Stop)
        {
          this.dataPcscState = State.Stop;
          this.writeEventTodo.Set();
          if (!this.serverThread.Join(10000))
          {
            TraceDataServer(String.Format("ReaderLink stop {0} Join Error", serverName));
          }
          this.serverThread = null;
        }
      }

      private enum State
      {
        Stop,
        Run
      }
    }

    public class ControlPcscServer : IDisposable
    {
      public string DeviceName { get; set; }
      private MySafeFileHandle _hpipe;
      private volatile State controlPcscState;
      public bool ControlPcscServerState
      {
        get
        {
          return this.controlPcscState != State.Stop;
        }
      }

      private bool disposed = false;
      /// <summary>
      /// pipename must hold at least 19 characters (the 18-character prefix plus one), or Substring
      /// throws.
      /// </summary>
      public ControlPcscServer(string serverName, string pipename, string DeviceFriendlyName)
      {
        string pipePrefix = "VeldaNix-CCID-BLE-";
        string name = pipename;
        TraceControlServer(string.Format("ControlPcscServer start {0} ", DeviceFriendlyName));
        name = name.Substring(pipePrefix.Length, 1);
        this.DeviceName = DeviceFriendlyName;
        this.Connect(1000);
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      
      [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
      protected virtual void Dispose(bool disposing)
      {
        if (this.disposed)
          return;

        TraceControlServer("NetPcscServer Dispose ");
        // With an invalid handle the state is already Stop, because Connect never set Run.
        if (this._hpipe != null && !this._hpipe.IsInvalid)
        {
          this._hpipe.Dispose();
          this.controlPcscState = State.Stop;
        }

        disposed = true;
      }

      ~ControlPcscServer()
      {
        Dispose(false);
      }

      private static void TraceControlServer(string message)
      {
        Logger.Trace("[CTRL SERVER]: {0} ...", message);
      }

      /// <summary>
      /// A failed DeviceIoInterface marks the channel stopped; later calls still reach the driver.
      /// </summary>
      public bool Write(byte[] data, uint offset, uint count)
      {
        NativeMethods.SetInterfaceDeviceIoBuffer(data, offset, count);
        if (NativeMethods.DeviceIoInterface(this._hpipe))
          return true;
        this.controlPcscState = State.Stop;
        return false;
      }

      /// <summary>
      /// Run is set only when the handle is valid.
      /// </summary>
      public void Connect(int timeout)
      {
        this._hpipe = NativeMethods.CreateFile(DeviceName, 0xC0000000u, FileShare.ReadWrite,
          IntPtr.Zero, FileMode.Open, 0x40000000u, IntPtr.Zero);
        if (_hpipe.IsInvalid)
        {
          TraceControlServer(string.Format("Connect Invalid handle {0}",  DeviceName));
          return;
        }

        controlPcscState = State.Run;
      }

      /// <summary>
      /// Only the state changes: the handle stays open and Write still works until Dispose.
      /// </summary>
      public void Close()
      {
        TraceControlServer(String.Format("Close {0}", DeviceName));
        this.controlPcscState = State.Stop;
      }

      private enum State
      {
        Stop,
        Run
      }
    }
  }
}
