using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DrariLioBridge.Common.Nddu
{
    /// <summary>
    /// NDDU lookup of the network readers. Lookup sends "NDDU?" over UDP to each address of the
    /// NDDU_LOOKUP_ADDRESS setting (comma separated, default the LAN broadcast) on the given port.
    /// Every answer is handed to OnDeviceData, every "NDDU MSG" datagram to OnDeviceMessage, and
    /// once the duration has elapsed OnNdduScanTerminated is raised on its own thread. The socket
    /// is bound to an ephemeral port, so a reader on the same machine keeps the lookup port.
    /// </summary>
    public class Manager
    {
        public delegate void OnLookupCallback(string info);
        public delegate void OnDeviceDataCallback(Device device);
        public delegate void OnDeviceMessageCallback(Device device, int code, string text);
        public delegate void OnScanTerminatedCallback();

        public OnLookupCallback OnLookup;
        public OnDeviceDataCallback OnDeviceData;
        public OnDeviceMessageCallback OnDeviceMessage;
        public OnScanTerminatedCallback OnNdduScanTerminated;

        private const string LookupAddressSetting = "NDDU_LOOKUP_ADDRESS";
        private const string DefaultLookupAddress = "255.255.255.255";

        private readonly int _port;
        private readonly int _durationMs;
        private Socket _socket = null;

        private static void TraceNddu(string message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="port">UDP port the readers listen on (3999)</param>
        /// <param name="durationMs">time given to the readers to answer, in milliseconds</param>
        public Manager(int port, int durationMs)
        {
            _port = port;
            _durationMs = durationMs;
        }

        /// <summary>
        /// Opens the UDP socket and starts receiving the answers
        /// </summary>
        public void StartManager()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));

            Thread receiver = new Thread(ReceiveLoop);
            receiver.IsBackground = true;
            receiver.Start(_socket);
        }

        /// <summary>
        /// Sends the request to every lookup address, then raises OnNdduScanTerminated once the
        /// duration has elapsed. Returns at once.
        /// </summary>
        public void Lookup()
        {
            string setting = Environment.GetEnvironmentVariable(LookupAddressSetting);
            if (String.IsNullOrEmpty(setting))
                setting = DefaultLookupAddress;

            byte[] request = Encoding.ASCII.GetBytes("NDDU?");
            foreach (string item in setting.Split(','))
            {
                try
                {
                    IPAddress address = IPAddress.Parse(item.Trim());
                    if (address.Equals(IPAddress.Broadcast))
                        _socket.EnableBroadcast = true;

                    if (OnLookup != null)
                        OnLookup(String.Format("NDDU? {0}:{1}", address, _port));
                    _socket.SendTo(request, new IPEndPoint(address, _port));
                }
                catch (Exception ex)
                {
                    TraceNddu(String.Format("Lookup {0}: {1}", item, ex.Message));
                }
            }

            Thread terminator = new Thread(() =>
            {
                Thread.Sleep(_durationMs);
                TraceNddu("Lookup terminated");
                if (OnNdduScanTerminated != null)
                    OnNdduScanTerminated();
            });
            terminator.IsBackground = true;
            terminator.Start();
        }

        /// <summary>
        /// Closes the socket, which ends the reception. Does not wait for any thread, so it may be
        /// called from a callback.
        /// </summary>
        public void Stop()
        {
            Socket socket = _socket;
            _socket = null;
            if (socket != null)
                socket.Close();
        }

        private void ReceiveLoop(object state)
        {
            Socket socket = (Socket)state;
            byte[] buffer = new byte[1500];

            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref sender);
                }
                catch (Exception ex)
                {
                    TraceNddu(String.Format("ReceiveLoop ends: {0}", ex.Message));
                    return;
                }

                try
                {
                    OnDatagram(Encoding.ASCII.GetString(buffer, 0, length).Trim(), ((IPEndPoint)sender).Address.ToString());
                }
                catch (Exception ex)
                {
                    TraceNddu(String.Format("OnDatagram: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// "NDDU MSG code=N text=..." is a device message, "NDDU key=value ..." a lookup answer;
        /// anything else (our own request included) is ignored.
        /// </summary>
        private void OnDatagram(string text, string senderAddress)
        {
            TraceNddu(String.Format("{0} < {1}", senderAddress, text));

            if (!text.StartsWith("NDDU "))
                return;

            Device device = new Device();
            device.Ipv4Address = senderAddress;

            if (text.StartsWith("NDDU MSG "))
            {
                int code = 0;
                string message = "";
                int textIndex = text.IndexOf(" text=");
                string fields = (textIndex < 0) ? text : text.Substring(0, textIndex);
                if (textIndex >= 0)
                    message = text.Substring(textIndex + 6);

                foreach (string field in fields.Split(' '))
                {
                    if (field.StartsWith("code="))
                        Int32.TryParse(field.Substring(5), out code);
                    else if (field.StartsWith("mac="))
                        device.MacAddress = field.Substring(4);
                }

                if (OnDeviceMessage != null)
                    OnDeviceMessage(device, code, message);
                return;
            }

            foreach (string field in text.Split(' '))
            {
                int equal = field.IndexOf('=');
                if (equal < 0)
                    continue;

                string value = field.Substring(equal + 1);
                switch (field.Substring(0, equal))
                {
                    case "ip":
                        device.Ipv4Address = value;
                        break;
                    case "mac":
                        device.MacAddress = value;
                        break;
                    case "type":
                        device.Type = value;
                        break;
                    case "dhcp":
                        device.SupportsDhcp = (value == "1");
                        break;
                }
            }

            if (OnDeviceData != null)
                OnDeviceData(device);
        }
    }
}
