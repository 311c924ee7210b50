// Stand-in for the network smart-card reader (the hardware the bridge talks to). One process is one
// reader: it answers the NDDU lookup on UDP --address:3999, speaks CCID over TCP on --address:3999
// and the same CCID over the BLE adapter stand-in's link on --address:--ble-port. The card's answers
// are computed from the commands (XfrBlock: APDU reversed + 90 00, Escape: payload XOR FF); "insert N",
// "remove N", "msg CODE TEXT" (NDDU device message to the last lookup sender) and "quit" are read
// from standard input. With --key=HEX32 bulk commands are refused until the AES-128 challenge is passed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Reader
{
    internal static class Program
    {
        static string address = "127.0.0.1", mac = "AA:BB:CC:DD:EE:01", type = "NS60";
        static int slots = 2, blePort = 0, battery = 80;
        static byte[] key = null;
        static bool[] present, powered;
        static readonly byte[] Atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
        static readonly object locker = new object();
        static readonly List<Link> links = new List<Link>();
        static UdpClient udp;
        static IPEndPoint lastLookup = null;

        static void Log(string format, params object[] args)
        {
            lock (locker)
            {
                Console.WriteLine(format, args);
                Console.Out.Flush();
            }
        }

        static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                string name = arg.Split('=')[0], value = arg.Substring(name.Length).TrimStart('=');
                switch (name)
                {
                    case "--address": address = value; break;
                    case "--mac": mac = value; break;
                    case "--slots": slots = Int32.Parse(value); break;
                    case "--type": type = value; break;
                    case "--key": key = Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(2 * i, 2), 16)).ToArray(); break;
                    case "--ble-port": blePort = Int32.Parse(value); break;
                    case "--battery": battery = Int32.Parse(value); break;
                    default: Console.Error.WriteLine("unknown argument {0}", arg); Environment.Exit(2); break;
                }
            }
            present = Enumerable.Repeat(true, slots).ToArray();
            powered = new bool[slots];
            IPAddress ip = IPAddress.Parse(address);

            udp = new UdpClient(new IPEndPoint(ip, 3999));
            Start(() => LookupLoop());
            TcpListener tcpListener = Listen(ip, 3999);
            Start(() => AcceptLoop(tcpListener, false));
            if (blePort > 0)
            {
                TcpListener bleListener = Listen(ip, blePort);
                Start(() => AcceptLoop(bleListener, true));
            }
            Log("listening {0}:3999 mac={1} type={2} slots={3}{4}", address, mac, type, slots, blePort > 0 ? " ble-port=" + blePort : "");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3);
                if (words[0] == "quit")
                    Environment.Exit(0);
                else if ((words[0] == "insert" || words[0] == "remove") && words.Length > 1 && Int32.Parse(words[1]) < slots)
                    SlotChange(Int32.Parse(words[1]), words[0] == "insert");
                else if (words[0] == "msg" && words.Length > 1 && lastLookup != null)
                {
                    byte[] message = Encoding.ASCII.GetBytes(String.Format("NDDU MSG code={0} mac={1} text={2}", words[1], mac, words.Length > 2 ? words[2] : ""));
                    udp.Send(message, message.Length, lastLookup);
                    Log("msg to {0}", lastLookup);
                }
                else if (words[0] != "")
                    Log("unknown command {0}", line);
            }
            Thread.Sleep(Timeout.Infinite);   // standard input closed: keep serving until killed
        }

        static void Start(ThreadStart loop)
        {
            new Thread(loop) { IsBackground = true }.Start();
        }

        static void LookupLoop()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;   // ICMP error from an earlier answer
                }
                if (Encoding.ASCII.GetString(request).Trim() != "NDDU?")
                    continue;
                Log("lookup from {0}", from);
                lastLookup = from;
                byte[] answer = Encoding.ASCII.GetBytes(String.Format("NDDU ip={0} mac={1} type={2} dhcp=1", address, mac, type));
                udp.Send(answer, answer.Length, from);
            }
        }

        static TcpListener Listen(IPAddress ip, int port)
        {
            TcpListener listener = new TcpListener(ip, port);
            // A reader restarted on the same port must not wait for the old link's TIME_WAIT.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            return listener;
        }

        static void AcceptLoop(TcpListener listener, bool ble)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Link link = new Link(client.GetStream(), ble);
                    Log("connected {0} {1}", ble ? "ble" : "tcp", client.Client.RemoteEndPoint);
                    lock (links)
                        links.Add(link);
                    try
                    {
                        link.Serve();
                    }
                    catch (Exception ex)
                    {
                        Log("link error {0}", ex.Message);
                    }
                    lock (links)
                        links.Remove(link);
                    Log("disconnected {0}", ble ? "ble" : "tcp");
                }
            }
        }

        /// <summary>Card inserted or removed: NotifySlotChange (2 bits per slot) to every connected bridge.</summary>
        static void SlotChange(int slot, bool inserted)
        {
            byte[] bitmap = new byte[(slots + 3) / 4];
            lock (locker)
            {
                present[slot] = inserted;
                powered[slot] = false;
                for (int i = 0; i < slots; i++)
                    bitmap[i / 4] |= (byte)(((present[i] ? 1 : 0) | (i == slot ? 2 : 0)) << (2 * (i % 4)));
            }
            Log("{0} {1}", inserted ? "insert" : "remove", slot);
            byte[] notify = Frame(0x50, 0, 0, 0, 0, bitmap);
            lock (links)
                foreach (Link link in links)
                    link.Send(notify);
        }

        /// <summary>10-byte header [type][dwLength LE][b5..b9] + data.</summary>
        static byte[] Frame(byte first, byte b5, byte b6, byte b7, byte b8, byte[] data, byte b9 = 0)
        {
            byte[] frame = new byte[10 + data.Length];
            frame[0] = first;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 1);
            frame[5] = b5; frame[6] = b6; frame[7] = b7; frame[8] = b8; frame[9] = b9;
            data.CopyTo(frame, 10);
            return frame;
        }

        static byte[] StringDescriptor(string text)
        {
            return new byte[] { (byte)(2 + 2 * text.Length), 3 }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        /// <summary>Answer to a control request [bRequest][dwLength][wValue][wIndex][bOption].</summary>
        static byte[] Control(byte[] request)
        {
            byte[] data = new byte[0];
            byte status = 0;
            int wValue = request[5] + 256 * request[6];
            if (request[0] == 0x06 && wValue == 1)
                data = new byte[] { 0x12, 0x01, 0x10, 0x01, 0, 0, 0, 0x40, 0x34, 0x12, 0x01, 0x00, 0x00, 0x01, 1, 2, 3, 1 };
            else if (request[0] == 0x06 && wValue == 2)
            {
                data = new byte[9 + 9 + 54];
                new byte[] { 9, 2, (byte)data.Length, 0, 1, 1, 0, 0x80, 0x32, 9, 4, 0, 0, 0, 0x0B, 0, 0, 0, 0x36, 0x21, 0x10, 0x01, (byte)(slots - 1), 0x07, 0x03 }.CopyTo(data, 0);
            }
            else if (request[0] == 0x06 && wValue == 0x0103)
                data = StringDescriptor("VeldaNix");
            else if (request[0] == 0x06 && wValue == 0x0203)
                data = StringDescriptor(type);
            else if (request[0] == 0x06 && wValue == 0x0303)
                data = StringDescriptor(mac.Replace(":", ""));
            else if (request[0] == 0x09)
                status = 1;   // configuration active
            return Frame(request[0], request[5], request[6], request[7], request[8], data, status);
        }

        static byte IccStatus(int slot)
        {
            return (byte)(powered[slot] ? 0 : present[slot] ? 1 : 2);
        }

        /// <summary>One connected bridge: raw frames on TCP, [op][len LE 2][payload] on the BLE link.</summary>
        class Link
        {
            readonly Stream stream;
            readonly bool ble;
            bool authenticated = false, closing = false;
            byte[] challenge = null;

            public Link(Stream stream, bool ble)
            {
                this.stream = stream;
                this.ble = ble;
                authenticated = (key == null);
            }

            byte[] ReadExactly(Stream s, int count)
            {
                byte[] buffer = new byte[count];
                for (int done = 0, n; done < count; done += n)
                    if ((n = s.Read(buffer, done, count - done)) <= 0)
                        throw new EndOfStreamException("closed by peer");
                return buffer;
            }

            public void Send(byte[] frame)
            {
                lock (this)
                {
                    try
                    {
                        if (ble)
                            stream.Write(new byte[] { 0x02, (byte)frame.Length, (byte)(frame.Length >> 8) }, 0, 3);
                        stream.Write(frame, 0, frame.Length);
                    }
                    catch (Exception ex)
                    {
                        Log("send error {0}", ex.Message);
                    }
                }
            }

            public void Serve()
            {
                while (!closing)
                {
                    if (!ble)
                    {
                        Command(stream);
                        continue;
                    }
                    byte[] head = ReadExactly(stream, 3);
                    byte[] payload = ReadExactly(stream, head[1] + 256 * head[2]);
                    if (head[0] == 0x01)
                    {
                        MemoryStream writes = new MemoryStream(payload);
                        while (writes.Position < writes.Length && !closing)
                            Command(writes);
                    }
                    else if (head[0] == 0x03)
                    {
                        Log("battery {0}", battery);
                        lock (this)
                            stream.Write(new byte[] { 0x03, 1, 0, (byte)battery }, 0, 4);
                    }
                }
            }

            /// <summary>Reads one [endpoint][header][data] command from the source and answers it.</summary>
            void Command(Stream source)
            {
                byte[] head = ReadExactly(source, 11);
                byte[] command = head.Skip(1).Concat(ReadExactly(source, BitConverter.ToInt32(head, 2))).ToArray();
                Log("cmd {0} {1}", head[0].ToString("X2"), Hex(command));
                byte[] answer = (head[0] == 0x00) ? Control(command) : Bulk(command);
                Log("ans {0}", Hex(answer));
                Send(answer);
                if (closing)
                    stream.Close();
            }

            /// <summary>Answer to a PC_to_RDR message [type][dwLength][bSlot][bSeq][3][data].</summary>
            byte[] Bulk(byte[] command)
            {
                byte kind = command[0], slot = command[5], seq = command[6];
                byte[] data = command.Skip(10).ToArray();
                byte answerType = (byte)((kind == 0x62 || kind == 0x6F) ? 0x80 : (kind == 0x6B) ? 0x83 : 0x81);
                bool auth = kind == 0x6B && data.Length >= 2 && (data[0] == 0xA0 || data[0] == 0xA1);

                if (auth && data[0] == 0xA0)
                {
                    challenge = new byte[16];
                    new Random().NextBytes(challenge);
                    return Frame(0x83, slot, seq, 0, 0, challenge);
                }
                if (auth)
                {
                    bool ok = challenge != null && data.Length == 18 && (key == null || Encrypt(challenge).SequenceEqual(data.Skip(2)));
                    challenge = null;
                    authenticated |= ok;
                    closing = !ok;
                    Log("auth {0}", ok ? "success" : "failure");
                    return Frame(0x83, slot, seq, (byte)(ok ? 0 : 0x40), (byte)(ok ? 0 : 1), new byte[0]);
                }
                if (!authenticated)
                    return Frame(answerType, slot, seq, 0x40, 0x01, new byte[0]);
                if (slot >= slots)
                    return Frame(answerType, slot, seq, 0x42, 0x05, new byte[0]);

                lock (locker)
                {
                    switch (kind)
                    {
                        case 0x62:
                            powered[slot] = present[slot];
                            return present[slot] ? Frame(0x80, slot, seq, 0, 0, Atr) : Frame(0x80, slot, seq, 0x42, 0xFE, new byte[0]);
                        case 0x63:
                            powered[slot] = false;
                            return Frame(0x81, slot, seq, IccStatus(slot), 0, new byte[0]);
                        case 0x65:
                            return Frame(0x81, slot, seq, IccStatus(slot), 0, new byte[0]);
                        case 0x6F:
                            if (!powered[slot])
                                return Frame(0x80, slot, seq, (byte)(0x40 | IccStatus(slot)), 0xFE, new byte[0]);
                            return Frame(0x80, slot, seq, 0, 0, data.Reverse().Concat(new byte[] { 0x90, 0x00 }).ToArray());
                        case 0x6B:
                            return Frame(0x83, slot, seq, IccStatus(slot), 0, data.Select(b => (byte)(b ^ 0xFF)).ToArray());
                        default:
                            return Frame(0x81, slot, seq, (byte)(0x40 | IccStatus(slot)), 0x00, new byte[0]);
                    }
                }
            }

            static byte[] Encrypt(byte[] block)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    return aes.CreateEncryptor().TransformFinalBlock(block, 0, block.Length);
                }
            }
        }
    }
}
