// Stand-in for the maker's Bluetooth LE library (namespace VeldaNix.Bluetooth.BLE) and the Windows
// BLE stack under it. The peripherals are listed in VELDANIX_BLE_PERIPHERALS
// ("AA:BB:CC:DD:EE:01=127.0.0.1:4001[;...]", loopback hosts only). A scan finds each listed
// peripheral whose endpoint accepts a TCP connection; a connection is a TCP link to that endpoint
// speaking the reader stand-in's "BLE link" framing [op][len LE 2][payload]: 0x01 write,
// 0x02 notify, 0x03 battery level read. As the system's stack, the adapter keeps one link per
// peripheral: a new connection ends the one an earlier owner left open.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VeldaNix.Bluetooth.BLE
{
    public delegate void ScanTerminatedCallback(DeviceInfo[] devices);
    public delegate void NotificationCallback(byte[] value);
    public delegate void DisconnectedCallback();

    /// <summary>
    /// One peripheral seen by a scan.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Every stand-in peripheral advertises the reader's CCID service.
        /// </summary>
        public const string ReaderServiceUuid = "F91C914F-367C-4108-AC3E-3D30CFDD0A1A";

        internal DeviceInfo(BluetoothAddress address, string name, string status)
        {
            Address = address;
            Name = name;
            DeviceStatus = status;
            PrimaryServiceUuid = new BluetoothUuid(ReaderServiceUuid);
        }

        public BluetoothAddress Address { get; private set; }
        public string Name { get; private set; }
        public BluetoothUuid PrimaryServiceUuid { get; private set; }
        public string DeviceStatus { get; private set; }

        public string GetPrimaryServiceUuidString()
        {
            return PrimaryServiceUuid.ToString();
        }
    }

    /// <summary>
    /// A Bluetooth LE adapter: scan, then connect to a peripheral's primary service.
    /// </summary>
    public abstract class Adapter
    {
        public abstract bool Open();
        public abstract void Close();

        /// <summary>
        /// Scans for durationMs on a background thread, then calls callback with the devices found
        /// (null when the adapter is not open).
        /// </summary>
        public abstract void StartScan(uint durationMs, ScanTerminatedCallback callback);

        /// <summary>
        /// Connects to the peripheral and subscribes to its notifications; null on failure.
        /// onDisconnected is raised only when the peripheral drops the link.
        /// </summary>
        public abstract GattConnection Connect(BluetoothAddress address, BluetoothUuid primaryService,
                                               NotificationCallback onNotification, DisconnectedCallback onDisconnected);
    }

    public sealed class WindowsAdapter : Adapter
    {
        public static Adapter Instance { get; } = new WindowsAdapter();

        private const int ConnectTimeout = 5000;
        private volatile bool opened;
        private Dictionary<string, IPEndPoint> peripherals = new Dictionary<string, IPEndPoint>();
        private readonly Dictionary<string, GattConnection> links = new Dictionary<string, GattConnection>();

        private WindowsAdapter()
        {
        }

        /// <summary>
        /// Reads the peripheral list; fails when it is malformed or names a host that is not loopback.
        /// </summary>
        public override bool Open()
        {
            Dictionary<string, IPEndPoint> list = new Dictionary<string, IPEndPoint>();
            string setting = Environment.GetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS") ?? "";
            try
            {
                foreach (string entry in setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split('=');
                    int colon = parts[1].LastIndexOf(':');
                    IPAddress host = IPAddress.Parse(parts[1].Substring(0, colon).Trim());
                    if (!IPAddress.IsLoopback(host))
                        return false;
                    list[new BluetoothAddress(parts[0]).ToString()] = new IPEndPoint(host, Int32.Parse(parts[1].Substring(colon + 1)));
                }
            }
            catch (Exception)
            {
                return false;
            }
            peripherals = list;
            opened = true;
            return true;
        }

        /// <summary>
        /// Ends the use of the adapter; open connections stay with their owners.
        /// </summary>
        public override void Close()
        {
            opened = false;
        }

        public override void StartScan(uint durationMs, ScanTerminatedCallback callback)
        {
            bool scanning = opened;
            Dictionary<string, IPEndPoint> list = peripherals;
            Thread scan = new Thread(() =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                List<DeviceInfo> found = new List<DeviceInfo>();
                foreach (KeyValuePair<string, IPEndPoint> peripheral in list)
                {
                    TcpClient probe = Dial(peripheral.Value, Math.Max(100, (int)durationMs - (int)watch.ElapsedMilliseconds));
                    if (probe == null)
                        continue;
                    probe.Close();
                    found.Add(new DeviceInfo(new BluetoothAddress(peripheral.Key), "VeldaNix BLE Reader", "Advertising"));
                }
                int left = (int)durationMs - (int)watch.ElapsedMilliseconds;
                if (left > 0)
                    Thread.Sleep(left);
                callback(scanning ? found.ToArray() : null);
            });
            scan.IsBackground = true;
            scan.Start();
        }

        public override GattConnection Connect(BluetoothAddress address, BluetoothUuid primaryService,
                                               NotificationCallback onNotification, DisconnectedCallback onDisconnected)
        {
            IPEndPoint endpoint;
            if (primaryService == null || primaryService.ToString() != DeviceInfo.ReaderServiceUuid)
                return null;
            if (!peripherals.TryGetValue(address.ToString(), out endpoint))
                return null;
            GattConnection earlier;
            lock (links)
                if (links.TryGetValue(address.ToString(), out earlier))
                    earlier.Disconnect();
            TcpClient client = Dial(endpoint, ConnectTimeout);
            if (client == null)
                return null;
            GattConnection connection = new GattConnection(client, onNotification, onDisconnected);
            lock (links)
                links[address.ToString()] = connection;
            return connection;
        }

        private static TcpClient Dial(IPEndPoint endpoint, int timeout)
        {
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                if (client.ConnectAsync(endpoint.Address, endpoint.Port).Wait(timeout) && client.Connected)
                    return client;
            }
            catch (Exception)
            {
            }
            client.Close();
            return null;
        }
    }

    /// <summary>
    /// A connection to a peripheral's primary service: write characteristic, notifications,
    /// battery level.
    /// </summary>
    public class GattConnection
    {
        private const byte OpWrite = 0x01;
        private const byte OpNotify = 0x02;
        private const byte OpBattery = 0x03;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly NotificationCallback onNotification;
        private readonly DisconnectedCallback onDisconnected;
        private readonly object writeLock = new object();
        private readonly object readLock = new object();
        private readonly AutoResetEvent batteryAnswered = new AutoResetEvent(false);
        private volatile int batteryLevel = -1;
        private volatile bool closed;

        internal GattConnection(TcpClient client, NotificationCallback onNotification, DisconnectedCallback onDisconnected)
        {
            this.client = client;
            this.onNotification = onNotification;
            this.onDisconnected = onDisconnected;
            client.NoDelay = true;
            stream = client.GetStream();
            Thread receiver = new Thread(ReceiveProc);
            receiver.Name = "BleNotifications";
            receiver.IsBackground = true;
            receiver.Start();
        }

        /// <summary>
        /// Writes one value to the service's write characteristic.
        /// </summary>
        public bool Write(byte[] value)
        {
            return Send(OpWrite, value);
        }

        /// <summary>
        /// Reads the battery service's level (0..100); -1 when no answer comes within timeoutMs.
        /// </summary>
        public int ReadBatteryLevel(int timeoutMs)
        {
            lock (readLock)
            {
                batteryAnswered.Reset();
                if (!Send(OpBattery, new byte[0]) || !batteryAnswered.WaitOne(timeoutMs))
                    return -1;
                return batteryLevel;
            }
        }

        public void Disconnect()
        {
            closed = true;
            client.Close();
        }

        private bool Send(byte op, byte[] payload)
        {
            if (closed || payload.Length > 0xFFFF)
                return false;
            byte[] frame = new byte[3 + payload.Length];
            frame[0] = op;
            frame[1] = (byte)(payload.Length & 0xFF);
            frame[2] = (byte)(payload.Length >> 8);
            Array.Copy(payload, 0, frame, 3, payload.Length);
            try
            {
                lock (writeLock)
                {
                    stream.Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = stream.Read(buffer, done, buffer.Length - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }

        private void ReceiveProc()
        {
            try
            {
                byte[] header = new byte[3];
                while (ReadExactly(header))
                {
                    byte[] payload = new byte[header[1] + 256 * header[2]];
                    if (!ReadExactly(payload))
                        break;
                    if (header[0] == OpNotify && onNotification != null)
                    {
                        onNotification(payload);
                    }
                    else if (header[0] == OpBattery && payload.Length > 0)
                    {
                        batteryLevel = payload[0];
                        batteryAnswered.Set();
                    }
                }
            }
            catch (Exception)
            {
            }
            if (closed)
                return;
            closed = true;
            client.Close();
            if (onDisconnected != null)
                onDisconnected();
        }
    }
}
