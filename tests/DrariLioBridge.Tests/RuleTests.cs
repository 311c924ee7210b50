/*
 * Checks the low-level rules that the bridge jobs depend on, each against every class that carries
 * a copy of it: CCID frame completeness and forced answers in both DeviceChannel classes,
 * descriptor reading in DeviceLink, and whole-command filtering in the driver pipe reader. It also
 * checks the read order and defaults of the named events and registry settings, restart detection,
 * driver instance numbering, and the Utils helpers. Subclasses and reflection reach protected or
 * private members, and fake channels and sinks stand in for the reader and the driver so that each
 * rule runs without a device. A new instance per test calls World.Reset, and the "bridge"
 * collection keeps these tests from running in parallel with ProgramTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DrariLioBridge.Config;
using DrariLioBridge.Driver;
using Microsoft.Win32;
using Xunit;

namespace DrariLioBridge.Tests
{
    /// <summary>
    /// The rules the jobs rest on: CCID framing, descriptors, driver frames, registry, events.
    /// </summary>
    [Collection("bridge")]
    public class RuleTests
    {
        public RuleTests()
        {
            World.Reset();
        }

        /// <summary>
        /// Both DeviceChannel classes, their protected frame checks reached from a subclass.
        /// Result: -2 incomplete, else deal (0 one whole frame, n first frame ends at n, -1 bad length).
        /// Bytes after a '|' are stale ones of a reused receive buffer, past the received count.
        /// </summary>
        private class Channel001 : daldaVan.Device.DeviceChannel.DevicePcscServer
        {
            /// <summary>
            /// The incoming or outgoing check is chosen by the flag, and its deal is passed on only
            /// when the check reports a complete frame; otherwise the result is -2.
            /// </summary>
            public int Check(bool incoming, byte[] b, int received)
            {
                int offset, deal;
                return (incoming ? CheckInCcidLength(b, received, out deal) : CheckOutCcidLength(b, received, out offset, out deal)) ? deal : -2;
            }
        }

        private class Channel002 : Device.DeviceChannel.DevicePcscServer
        {
            public int Check(bool incoming, byte[] b, int received)
            {
                int offset, deal;
                return (incoming ? CheckInCcidLength(b, received, out deal) : CheckOutCcidLength(b, received, out offset, out deal)) ? deal : -2;
            }
        }

        /// <summary>
        /// Each row goes through both classes, which agree on every row except the control answer,
        /// which only Channel002 takes as one whole frame.
        /// </summary>
        [Theory]
        [InlineData(true, "80 02 00 00 00 00 00 00 00 00 90 00", 0, 0)]                        // one whole frame
        [InlineData(true, "80 02 00 00 00 00 00 00 00 00 90", -2, -2)]                          // data still missing
        [InlineData(true, "80 02 00 00", -2, -2)]                                               // header still missing
        [InlineData(true, "81 00 00 00 00 00 00 00 00 00 50 01 00 00 00 00 00 00 00 00 02", 10, 10)] // a second frame follows
        [InlineData(true, "FF 83 00 00 00 00 00 00 00 00 00", 0, 0)]                            // leading garbage skipped
        [InlineData(true, "80 00 00 02 00 00 00 00 00 00", -1, -1)]                             // length out of range
        [InlineData(true, "11 22 33 44", -2, -2)]                                               // no frame start
        [InlineData(true, "06 02 00 00 00 01 00 00 00 00 AA BB", -2, 0)]                        // control answer: DrariLioBridge.Device only
        [InlineData(false, "6F 03 00 00 00 00 01 00 00 00 01 02 03", 0, 0)]
        [InlineData(false, "6F 03 00 00 00 00 01 00 00 00 01", -2, -2)]
        [InlineData(false, "6F 03 00 00 | FF 00 00 00 00 00 00 00", -2, -2)]                    // header still missing, stale bytes after it
        public void DeviceChannel_FrameCompleteness(bool incoming, string hex, int expected001, int expected002)
        {
            // received counts only the bytes before '|', while the buffer passed holds all of
            // them; for "6F 03 00 00 | FF …" that is 4 received bytes in a 12-byte buffer, so the
            // stale bytes must not complete the header.
            int received = World.Bytes(hex.Split('|')[0]).Length;
            Assert.Equal(expected001, new Channel001().Check(incoming, World.Bytes(hex.Replace("|", "")), received));
            Assert.Equal(expected002, new Channel002().Check(incoming, World.Bytes(hex.Replace("|", "")), received));
        }

        [Theory]
        [InlineData("02 6B 02 00 00 00 00 05 00 00 00 AA BB", "81 83 02 00 00 00 00 05 02 00 00 6F 00")] // Escape
        [InlineData("02 6F 03 00 00 00 01 09 00 00 00 01 02", "81 80 02 00 00 00 01 09 02 00 00 6F 00")] // XfrBlock
        [InlineData("02 62 00 00 00 00 01 07 00 00 00", "81 80 00 00 00 00 01 07 02 00 00")]             // PowerOn
        [InlineData("02 65 00 00 00 00 01 07 00 00 00", "81 81 00 00 00 00 01 07 02 00 00")]             // GetSlotStatus
        [InlineData("02 6F 00 00 00 00 01 09 00 00 00 01", "02 6F 00 00 00 00 01 09 00 00 00 01")]       // too short: kept
        [InlineData("02 99 00 00 00 00 01 09 00 00 00", "02 99 00 00 00 00 01 09 00 00 00")]             // unknown: kept
        public void DeviceChannel_ForceAnswer(string request, string answer)
        {
            // Each class gets its own copy of the request because force_answer takes the array by
            // ref; requests that are unknown or too short must come back unchanged.
            byte[] t1 = World.Bytes(request), t2 = World.Bytes(request);
            new Channel001().force_answer(ref t1);
            new Channel002().force_answer(ref t2);
            Assert.Equal(answer, World.Hex(t1));
            Assert.Equal(answer, World.Hex(t2));
        }

        /// <summary>
        /// A reader channel that answers DeviceLink's requests at once, as the reader would.
        /// </summary>
        private class AnsweringChannel : Device.DeviceChannel.DevicePcscServer
        {
            /// <summary>
            /// Answer maps each request sent to the reply delivered at once through m_callback, and
            /// null means no reply; if Answer throws, SendPcscDevice throws with it.
            /// </summary>
            public Func<byte[], byte[]> Answer;
            public bool Closed;

            /// <summary>
            /// The reply is delivered synchronously, inside the send call, before true is returned.
            /// </summary>
            public override bool SendPcscDevice(byte[] t, int timeout, bool bFromDriver)
            {
                byte[] answer = Answer(t);
                if (answer != null)
                    m_callback.OnAsyncChannelMessage(answer);
                return true;
            }

            public override void ClosePcscDevice(bool bKillTask)
            {
                Closed = true;
            }
        }

        /// <summary>
        /// Byte 0 is the endpoint, byte 1 the first byte, bytes 2-5 the data length from
        /// BitConverter in the machine's byte order, bytes 6-10 the five header bytes, and the data
        /// starts at 11; two data bytes make a 13-byte frame.
        /// </summary>
        private static byte[] Frame(byte endpoint, byte first, byte[] header, byte[] data)
        {
            byte[] frame = new byte[11 + data.Length];
            frame[0] = endpoint;
            frame[1] = first;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 2);
            header.CopyTo(frame, 6);
            data.CopyTo(frame, 11);
            return frame;
        }

        private static byte[] Descriptor(byte[] request, ushort missing)
        {
            // The value is read from request bytes 6 and 7, low byte first: bytes 3 and 1 give
            // 0x0103, which is answered with "VeldaNix".
            ushort value = (ushort)(request[6] + 256 * request[7]);
            byte[] data;
            if (value == missing)
                return null;
            if (value == 1)
                data = new byte[18] { 18, 1, 0x10, 1, 0, 0, 0, 64, 0x34, 0x12, 1, 0, 0x07, 0x02, 1, 2, 3, 1 };
            else if (value == 2)
            {
                data = new byte[30];
                data[22] = 2;
            }
            else
            {
                string text = value == 0x0103 ? "VeldaNix" : value == 0x0203 ? "NS60" : "A1B2";
                // A string reply starts with its length, 2 plus 2 per character, then 3, then
                // UTF-16 text; "NS60" gives the length 10.
                data = new byte[] { (byte)(2 + 2 * text.Length), 3 }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
            }
            return Frame(0x80, 0x06, new byte[] { request[6], request[7], 0, 0, 0 }, data);
        }

        [Fact]
        public void DeviceLink_ReadsDescriptors_ControlTakesEscapeAnswers()
        {
            byte[] bulk = null;
            AnsweringChannel channel = new AnsweringChannel();
            // Requests whose first byte is 0x00 go to Descriptor, and all others get the current
            // bulk frame, which is null until the control part begins.
            channel.Answer = t => t[0] == 0x00 ? Descriptor(t, 0) : bulk;
            DeviceLink link = new DeviceLink(channel, "127.0.0.1");
            // The constructor already reads the descriptors, so the link arrives with its names
            // and slot count filled in and the channel still open.
            Assert.True(link.GetReaderReady());
            Assert.False(channel.Closed);
            Assert.Equal(new[] { "VeldaNix", "NS60", "A1B2", "2.07" }, new[] { link.VendorName, link.ProductName, link.SerialNumber, link.Version });
            Assert.Equal(3, link.SlotCount);

            byte[] answer;
            bulk = Frame(0x81, 0x83, new byte[5], new byte[] { 0xCA, 0xFE });
            // An answer framed with 0x83 returns its data with status 0, while one framed with
            // 0x80 gives 0x8010001F and no data.
            Assert.Equal(0u, link.Control(0, new byte[] { 0x01 }, out answer));
            Assert.Equal("CA FE", World.Hex(answer));
            bulk = Frame(0x81, 0x80, new byte[5], new byte[] { 0x90, 0x00 });
            Assert.Equal(0x8010001Fu, link.Control(0, new byte[] { 0x01 }, out answer));
            Assert.Null(answer);

            // a send that fails is no success
            channel.Answer = t => { throw new IOException("broken"); };
            // Once every send throws, RawDescriptor returns false and Control reports 0x8010002F.
            Assert.False(link.RawDescriptor(new byte[10], out answer));
            Assert.Equal(0x8010002Fu, link.Control(0, new byte[] { 0x01 }, out answer));

            // a reader that leaves a descriptor unanswered is closed again
            AnsweringChannel silent = new AnsweringChannel();
            // This channel answers every descriptor except value 0x0303, and the constructor alone
            // leaves it closed.
            silent.Answer = t => Descriptor(t, 0x0303);
            new DeviceLink(silent, "127.0.0.1");
            Assert.True(silent.Closed);
        }

        private class Sink : FileCommunication.IAsyncCallbacks
        {
            /// <summary>
            /// Frames records, as hex and in arrival order, each data buffer passed to
            /// OnAsyncDriverMessage; the disconnect callbacks are ignored.
            /// </summary>
            public readonly List<string> Frames = new List<string>();
            public void OnAsyncDriverDisconnect(FileCommunication.DataPcscServer pipe) { }
            public void OnAsyncDriverDisconnect(FileCommunication.ControlPcscServer pipe) { }
            public void OnAsyncDriverMessage(byte slot, byte[] data, int bytes) { Frames.Add(World.Hex(data)); }
        }

        /// <summary>
        /// A read completed by the DrariLioBridge.Driver I/O (Mono never completes them: its AsyncReader is fed here
        /// the way its completion would) reaches the slot only as one whole, new command.
        /// </summary>
        [Fact]
        public void DriverRead_PassesWholeNewCommandsOnly()
        {
            Sink sink = new Sink();
            FileCommunication.DataPcscServer server = new FileCommunication.DataPcscServer(".", "VeldaNix-CCID-TCP-0", sink, "Filter", 0);
            server.Start();
            // The private reader is reached by reflection, and its base type owns m_Buffer and
            // WriteBuffer; read copies bytes into that buffer and calls WriteBuffer with their
            // count, the way a finished read would.
            object reader = typeof(FileCommunication.DataPcscServer).GetField("m_StdReadIO", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            Type operation = reader.GetType().BaseType;
            byte[] buffer = (byte[])operation.GetField("m_Buffer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
            MethodInfo completed = operation.GetMethod("WriteBuffer", BindingFlags.NonPublic | BindingFlags.Instance);
            Action<string> read = hex =>
            {
                byte[] data = World.Bytes(hex);
                data.CopyTo(buffer, 0);
                completed.Invoke(reader, new object[] { data.Length });
            };

            read("62 00 00 00 00 00 01 3C 00 00");
            read("62 00 00 00 00 00 01 3C 00 00");              // the same command again
            read("6F 02 00 00 00 00 01 3D 00 00 AA");           // not whole yet
            read("6F 02 00 00 00 00 01 3D 00 00 AA BB");        // now whole
            // Only two frames reach the sink, because the repeat and the partial read add nothing.
            Assert.Equal(new[] { "62 00 00 00 00 00 01 3C 00 00", "6F 02 00 00 00 00 01 3D 00 00 AA BB" }, sink.Frames);

            // disposing the reader releases its driver handle; Close disposes the writer and its event
            Func<object, string, object> field = (o, name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
            ((IDisposable)reader).Dispose();
            Assert.True(((SafeHandle)field(reader, "m_StreamHandle")).IsClosed);
            server.Close();
            Assert.True(((WaitHandle)field(field(server, "m_StdWriteIO"), "m_Flushed")).SafeWaitHandle.IsClosed);
        }

        [Fact]
        public void NamedEvent_CreateOnceOpenExistingSignals()
        {
            // Both NamedEvent implementations go through the same steps, and each pair holds
            // Create first and then Open.
            var kinds = new[]
            {
                Tuple.Create<Func<string, bool, EventResetMode, EventWaitHandle>, Func<string, bool, EventResetMode, EventWaitHandle>>(Common.NamedEvent.Create, Common.NamedEvent.Open),
                Tuple.Create<Func<string, bool, EventResetMode, EventWaitHandle>, Func<string, bool, EventResetMode, EventWaitHandle>>(DrariLioBle.NamedEvent.Create, DrariLioBle.NamedEvent.Open)
            };
            foreach (var kind in kinds)
            {
                // The colon-holding prefix is followed by a fresh GUID, so no event from an
                // earlier run can already carry the name.
                string name = "AA:BB:" + Guid.NewGuid().ToString("N");
                // Open on a name that does not exist yet returns null, and so does a second Create
                // on an existing name; a handle opened by name and set wakes the auto-reset one
                // that was created.
                Assert.Null(kind.Item2(name, false, EventResetMode.AutoReset));
                using (EventWaitHandle created = kind.Item1(name, false, EventResetMode.AutoReset))
                {
                    Assert.NotNull(created);
                    Assert.Null(kind.Item1(name, false, EventResetMode.AutoReset));
                    using (EventWaitHandle opened = kind.Item2(name, false, EventResetMode.AutoReset))
                        opened.Set();
                    Assert.True(created.WaitOne(1000));
                }
            }
        }

        /// <summary>
        /// BleConfig has no subclass in the product: this one reads like the tray's configuration.
        /// </summary>
        private class BleSettings : daldaVan.Config.BleConfig
        {
            public BleSettings(bool global)
            {
                // Global mode reads and writes only the machine-wide branch; per-user mode reads
                // base values global-first, reads log values user-first, and writes to the user
                // branch.
                baseReadConfigMode = global ? ReadConfigMode.GlobalOnly : ReadConfigMode.GlobalThenUser;
                logReadConfigMode = global ? ReadConfigMode.GlobalOnly : ReadConfigMode.UserThenGlobal;
                writeBranch = global ? RegistryBranch.AppGlobal : RegistryBranch.AppUser;
            }
        }

        [Theory]
        [InlineData(@"SOFTWARE\VeldaNix\DrariLioTcpTray")]
        [InlineData(@"SOFTWARE\VeldaNix\DrariLioBleTray")]
        public void Settings_ReadOrderAndDefaults(string key)
        {
            // Both hives hold the same names with different values, so each result shows which
            // hive the read order picked.
            using (RegistryKey global = Registry.LocalMachine.CreateSubKey(key))
            {
                global.SetValue("ApplicationDirectory", "global");
                global.SetValue("LogFileName", "global.log");
                global.SetValue("LogFileLevel", 2);
                global.SetValue("ShowExit", 0);
            }
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(key))
            {
                user.SetValue("ApplicationDirectory", "user");
                user.SetValue("LogFileName", "user.log");
                user.SetValue("LogFileLevel", -1);
                user.SetValue("ConfirmExit", 0);
            }
            bool tray = key.EndsWith("TcpTray");
            // dynamic lets one set of assertions read the same properties from two config classes
            // that share no base type used here.
            dynamic mine = tray ? (object)new scBleTray.DrariLioTrayConfig(false) : new BleSettings(false);
            dynamic all = tray ? (object)new scBleTray.DrariLioTrayConfig(true) : new BleSettings(true);

            Assert.Equal("global", (string)mine.ApplicationDirectory);   // global, then user
            Assert.Equal("user.log", (string)mine.LogFileName);          // user, then global
            Assert.Equal(2, (int)mine.LogFileLevel);                     // -1 counts as missing
            Assert.Equal(3, (int)mine.SysLogLevel);                      // default
            Assert.Equal("global.log", (string)all.LogFileName);         // global only
            if (tray)
            {
                Assert.False((bool)mine.ShowExit);
                Assert.False((bool)mine.ConfirmExit);
                Assert.True((bool)mine.ShowSplashScreen);
                Assert.True((bool)all.ConfirmExit);
            }

            mine.LogFileDate = true;                                     // written to the user branch
            Assert.True((bool)mine.LogFileDate);
            // The global-only object reads nothing from the user branch, so it keeps the default.
            Assert.False((bool)all.LogFileDate);
            using (RegistryKey user = Registry.CurrentUser.OpenSubKey(key))
                Assert.Equal(1, user.GetValue("LogFileDate"));
        }

        [Fact]
        public void DriverSettings_StoredValueElseDefault()
        {
            const string id = "ROOT#SMARTCARDREADER#0004";
            // Under each root only MinimumScanTime (under Devices) and ProbeBattery (under
            // Runtime) are stored, so every other value asserted below must come from its default.
            foreach (string root in new[] { TcpDriverConfig._ServiceConfigKey, daldaVan.Config.BleDriverConfig._ServiceConfigKey })
            {
                using (RegistryKey device = Registry.LocalMachine.CreateSubKey(root + @"\Devices\" + id))
                    device.SetValue("MinimumScanTime", 250);
                using (RegistryKey runtime = Registry.LocalMachine.CreateSubKey(root + @"\Runtime\" + id))
                    runtime.SetValue("ProbeBattery", 5);
            }
            // Create must succeed in ReadOnly mode before the device and runtime readers are built
            // on it.
            TcpDriverConfig tcp = new TcpDriverConfig(TcpDriverConfig.Mode.ReadOnly);
            Assert.True(tcp.Create());
            TcpDriverConfig.DeviceConfig tcpDevice = new TcpDriverConfig.DeviceConfig(tcp, id);
            Assert.Equal(new[] { 250, 100, 1200, 1 }, new[] { tcpDevice.MinimumScanTime, tcpDevice.TimeBeforeNextScan, tcpDevice.TimerTimeout, tcpDevice.SlotCount });
            // ProbeAfterConnection was not stored, so 100 is its default; the ProbeBattery stored
            // under the TCP root is not read here.
            Assert.Equal(100, new TcpDriverConfig.DeviceRuntime(tcp, id).ProbeAfterConnection);

            daldaVan.Config.BleDriverConfig ble = new daldaVan.Config.BleDriverConfig(daldaVan.Config.BleDriverConfig.Mode.ReadOnly);
            Assert.True(ble.Create());
            daldaVan.Config.BleDriverConfig.DeviceConfig bleDevice = new daldaVan.Config.BleDriverConfig.DeviceConfig(ble, id);
            Assert.Equal(new[] { 250, 100, 1200, 1 }, new[] { bleDevice.MinimumScanTime, bleDevice.TimeBeforeNextScan, bleDevice.TimerTimeout, bleDevice.SlotCount });
            daldaVan.Config.BleDriverConfig.DeviceRuntime bleRuntime = new daldaVan.Config.BleDriverConfig.DeviceRuntime(ble, id);
            // The BLE runtime returns the stored 5 together with the default BleTimeout of 90000.
            Assert.Equal(new[] { 5, 90000 }, new[] { bleRuntime.ProbeBattery, bleRuntime.BleTimeout });
        }

        /// <summary>
        /// The three IsRestartNeeded take the first Runtime entry whose id ends in "#" and a number;
        /// an entry without '#' is passed over, a bad number ends the search.
        /// </summary>
        [Fact]
        public void IsRestartNeeded_TakesFirstEntryWithInstance()
        {
            var checks = new Func<Tuple<bool, string, uint>>[]
            {
                () => { string a; uint i; bool r = TCP.IsRestartNeeded(out a, out i); return Tuple.Create(r, a, i); },
                () => { string a; uint i; bool r = BLE.IsRestartNeeded(out a, out i); return Tuple.Create(r, a, i); },
                () => { string a; uint i; bool r = VeldaNix.PCSC.Bridge.BLE.IsRestartNeeded(out a, out i); return Tuple.Create(r, a, i); }
            };
            // All three classes are checked against entries under this one 64-bit runtime key of
            // the TCP config.
            string runtime = TcpDriverConfig._ServiceConfigRuntimeSubKey64 + @"\";
            Action<string, string> entry = (name, address) =>
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(runtime + name))
                    key.SetValue("DeviceAddress", address);
            };

            // With no entries, each class returns false, an empty address and instance 0.
            Assert.All(checks, check => Assert.Equal(Tuple.Create(false, "", 0u), check()));
            entry("AAA-NO-INSTANCE", "AA:BB:CC:DD:EE:70");
            entry("ROOT#SMARTCARDREADER#0003", "AA:BB:CC:DD:EE:73");
            entry("ROOT#SMARTCARDREADER#0005", "AA:BB:CC:DD:EE:75");
            // Of 0003 and 0005, the first is taken, giving address …73 and instance 3 parsed from
            // 0003.
            Assert.All(checks, check => Assert.Equal(Tuple.Create(true, "AA:BB:CC:DD:EE:73", 3u), check()));
            entry("ROOT#SMARTCARDREADER#0001X", "AA:BB:CC:DD:EE:71");
            // 0001X is reached before 0003 and its number does not parse, so the search stops and
            // no restart is reported.
            Assert.All(checks, check => Assert.False(check().Item1));
        }

        /// <summary>
        /// DriverInstall of each bridge class finds its new instance as the one id missing from the
        /// list taken before, wherever devcon put it; DriverUninstall finds instances past 9.
        /// </summary>
        [Theory]
        [InlineData(typeof(TCP))]
        [InlineData(typeof(BLE))]
        [InlineData(typeof(VeldaNix.PCSC.Bridge.BLE))]
        public void Drivers_NewInstanceIsTheAddedId_AnyNumberUninstalls(Type bridge)
        {
            // nodes 0000-0008 belong to other devices: devcon gives out 9 and 10 first
            for (int node = 0; node < 9; node++)
                Registry.LocalMachine.CreateSubKey(String.Format(@"SYSTEM\CurrentControlSet\Enum\ROOT\SMARTCARDREADER\{0:D4}", node)).Close();
            // The static DriverInstall is called by reflection, and the out values come back in
            // args: the instance at index 2 and the error at index 3, which the failure message
            // shows.
            Func<string, uint> install = name =>
            {
                object[] args = { name, new[] { "A", "B" }, null, null };
                Assert.True((bool)bridge.GetMethod("DriverInstall").Invoke(null, args), name + " error " + args[3]);
                return (uint)args[2];
            };
            // The error code comes back through args[1], and 0 means the instance was removed.
            Func<uint, uint> uninstall = instance =>
            {
                object[] args = { instance, null };
                bridge.GetMethod("DriverUninstall").Invoke(null, args);
                return (uint)args[1];
            };

            Assert.Equal(9u, install("R9"));
            Assert.Equal(10u, install("R10"));
            Assert.Equal(0u, uninstall(9));
            // The freed number 9 is given out again before any higher one.
            Assert.Equal(9u, install("R9bis"));
            object[] check = { 9u, null, null };
            // IsDriverInstalled returns, through its out values, the stored name and slot names of
            // instance 9.
            Assert.True((bool)bridge.GetMethod("IsDriverInstalled").Invoke(null, check));
            Assert.Equal("R9bis", check[1]);
            Assert.Equal(new[] { "A", "B" }, (string[])check[2]);

            Assert.Equal(0u, uninstall(10));
            Assert.Equal(4u, uninstall(10));                     // gone: Error_Driver_Error
            object[] empty = { "", new[] { "A" }, null, null };
            // An empty device name fails the install, and the test expects instance 99 with error
            // 0.
            Assert.False((bool)bridge.GetMethod("DriverInstall").Invoke(null, empty));
            Assert.Equal(new object[] { 99u, 0u }, new[] { empty[2], empty[3] });
        }

        [Fact]
        public void Utils_ComputeIdAndExec()
        {
            // The string and byte overloads must give the same id for the same ASCII text.
            Assert.Equal("kAFQmDzST7DWlj99KOF_cg", scBleService.Utils.ComputeId("abc"));
            Assert.Equal("kAFQmDzST7DWlj99KOF_cg", scBleService.Utils.ComputeId(Encoding.ASCII.GetBytes("abc")));
            // ExecToString returns the child's standard output, including its trailing newline.
            Assert.Equal("hello world\n", scBleService.Utils.ExecToString("/bin/echo", "hello world"));
            string mark = Path.Combine(World.Root, "detached");
            scBleService.Utils.ExecDetached("/bin/sh", String.Format("-c \"sleep 0.2; touch '{0}'\"", mark));
            // ExecDetached returns before the child's 0.2 s sleep ends, so the mark is not there
            // yet, but it must appear within five seconds.
            Assert.False(File.Exists(mark));
            Assert.True(World.Until(() => File.Exists(mark), 5000));
            // a detached child that writes more than a pipe holds still runs to its end
            string loud = Path.Combine(World.Root, "detached-loud");
            scBleService.Utils.ExecDetached("/bin/sh", String.Format("-c \"printf '%70000s'; touch '{0}'\"", loud));
            Assert.True(World.Until(() => File.Exists(loud), 5000));
        }
    }
}
