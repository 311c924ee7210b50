/*
 * Runs the TCP and BLE bridges and the tray form inside the test process, against reader processes
 * started by Proc.Reader, with World setting up driver instances, address lookups and
 * registrations and reading back what the driver received. xUnit builds a new BridgeTests for
 * every test, so the constructor's World.Reset runs before each one. Each test opens its readers
 * in using blocks and stops its bridge in a finally inside them, so a failed assertion still stops
 * the bridge. Process-wide state links the tests: TCP's static device field, the tray's
 * Bridge.Instance, the VELDANIX_BLE_PERIPHERALS variable and the tray's settings key under
 * HKEY_CURRENT_USER.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DrariLioBridge.Tests
{
    /// <summary>
    /// The library's bridges against the reader stand-in, in this process. TCP and BLE keep static
    /// state, so these tests never run in parallel.
    /// </summary>
    [Collection("bridge")]
    public class BridgeTests
    {
        public BridgeTests()
        {
            World.Reset();
        }

        [Fact]
        public async Task TcpScan_FindsEveryReaderOrReportsNone()
        {
            using (Proc.Reader(World.Net + "21", "AA:BB:CC:DD:EE:21"))
            using (Proc.Reader(World.Net + "22", "AA:BB:CC:DD:EE:22"))
            {
                // The scan is expected to find exactly the readers behind the hosts given to
                // World.Lookup, here both of them.
                World.Lookup(World.Net + "21," + World.Net + "22");
                Common.Nddu.Device[] devices;
                uint error;
                Assert.True(TCP.Scan(1000, out devices, out error));
                // Each device is turned into address@MAC@type@DHCP and sorted, so the check does
                // not depend on the order in which the readers answered.
                Assert.Equal(new[] { World.Net + "21@AA:BB:CC:DD:EE:21@NS60@True", World.Net + "22@AA:BB:CC:DD:EE:22@NS60@True" },
                             devices.Select(d => String.Format("{0}@{1}@{2}@{3}", d.Ipv4Address, d.MacAddress, d.Type, d.SupportsDhcp)).OrderBy(s => s));

                // Nothing listens on host 29, so the awaited ScanAsync must fail, and
                // GetAsyncResult, read afterwards, must give the no-compliant-reader error with a
                // null device array.
                World.Lookup(World.Net + "29");
                Assert.False(await TCP.ScanAsync(1000));
                Assert.Equal((uint)TCP.BridgeErrorState.Scan_Tcp_No_Compliant_Reader, TCP.GetAsyncResult(out devices, out error));
                Assert.Null(devices);
            }
        }

        [Fact]
        public async Task TcpBridge_RunsRelaysInjectsAndStops()
        {
            const string mac = "AA:BB:CC:DD:EE:11";
            uint instance = World.Install("Tcp");
            World.Lookup(World.Net + "11");
            using (Proc reader = Proc.Reader(World.Net + "11", mac))
            {
                List<string> states = new List<string>();
                List<string> events = new List<string>();
                TCP bridge = new TCP(instance, null);
                // The handlers lock the lists, and the final checks lock them too, because the
                // callbacks can arrive on threads other than the test's.
                bridge.OnBridgeStateChange = state => { lock (states) states.Add(state.ToString()); };
                bridge.OnDeviceStateChange = state => { lock (events) events.Add(state.ToString()); };
                bridge.OnCardRemove = (device, slot) => { lock (events) events.Add("remove " + slot); return true; };
                bridge.OnControlResponse = (device, slot, data) => { lock (events) events.Add("control " + World.Hex(data)); return true; };
                bridge.SetDeviceAddr(mac);
                try
                {
                    // StartAsync returning 0 only means the start was accepted; RUN is then polled
                    // for, with the reader's output as the failure message.
                    Assert.Equal(0u, await bridge.StartAsync());
                    Assert.True(World.Until(() => bridge.GetSupervisorState() == TCP.BridgeState.RUN), reader.Output);
                    // The expected entry is MAC@device ID@driver name@this process's id, and D4
                    // zero-pads the instance: instance 7 would give ROOT#SMARTCARDREADER#0007.
                    string entry = String.Format("{0}@ROOT#SMARTCARDREADER#{1:D4}@Tcp@{2}", mac, instance, System.Diagnostics.Process.GetCurrentProcess().Id);
                    Assert.Contains(entry, World.Bridges());

                    byte[] answer;
                    Assert.True(bridge.Control(new byte[] { 0x01, 0x02, 0x03 }, out answer));
                    // The reader's expected answers are the bitwise complement of each byte sent:
                    // 01 02 03 gives FE FD FC.
                    Assert.Equal("FE FD FC", World.Hex(answer));

                    // both cards are announced at start (slot bits 03, then 0D); the driver hears every change
                    Func<string, bool> notified = bits => World.Until(() => World.DriverLines("Tcp").Contains("ioctl 50 83 FF 7F 00 00 00 00 50 01 00 00 00 00 00 00 00 00 " + bits), 10000);
                    Assert.True(notified("0D"));
                    reader.Send("remove 1");
                    Assert.True(notified("09"), reader.Output);
                    bridge.InjectCardRemove(0);
                    Assert.True(notified("02"));
                    bridge.InjectCardInsert(1);
                    Assert.True(notified("0C"));

                    // driver commands, handed to the device as its slot link does (the driver stand-in's reads
                    // cannot complete under Mono); the card response handler answers itself, as the tray's does
                    Device.TcpDevice device = (Device.TcpDevice)typeof(TCP).GetField("streamDevice", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    bridge.OnCardResponse = (sender, slot, rapdu) => { lock (events) events.Add("response " + World.Hex(rapdu)); sender.InjectCardResponse(slot, rapdu); return false; };
                    // Commands are CCID messages: type, a four-byte little-endian length, slot,
                    // sequence, three more bytes, then data. So 62 is a power-on for slot 0 with
                    // sequence 05, and 6F carries the two bytes A4 00 with sequence 06; the last
                    // argument is each buffer's byte count.
                    device.DoBulkOut(0, World.Bytes("62 00 00 00 00 00 05 00 00 00"), 10);
                    device.DoBulkOut(0, World.Bytes("6F 02 00 00 00 00 06 00 00 00 A4 00"), 12);
                    bridge.InjectCardResponse(0, World.Bytes("90 00"));
                    bridge.InjectPowerOnResponse(1, World.Bytes("3B 80 80 01 01"));
                    string[] lines = World.DriverLines("Tcp");
                    // Single rather than Contains: the handler both records the response and
                    // injects it again itself, and the driver must still receive the length-04
                    // block for sequence 06 exactly once.
                    Assert.Single(lines, "80 04 00 00 00 00 06 00 00 00 00 A4 90 00");
                    // The directly injected response carries sequence 06, that of the last command
                    // sent to slot 0, and length 02 for the two bytes 90 00.
                    Assert.Contains("80 02 00 00 00 00 06 00 00 00 90 00", lines);
                    // The injected power-on answer goes to slot 1 (the sixth byte) with sequence
                    // 00 and length 05 for the five ATR bytes.
                    Assert.Contains("80 05 00 00 00 01 00 00 00 00 3B 80 80 01 01", lines);

                    // a suspended bridge keeps its entry for the restart
                    bridge.Suspend();
                    Assert.Equal(TCP.BridgeState.OFF, bridge.GetSupervisorState());
                    Assert.Contains(entry, World.Bridges());
                    bridge.Restart();
                    Assert.Equal(TCP.BridgeState.RUN, bridge.GetSupervisorState());   // Start waits for the first pass

                    // the reader goes away: the supervisor scans again until the stop below
                    reader.Dispose();
                    Assert.True(World.Until(() => bridge.GetSupervisorState() == TCP.BridgeState.SCAN));
                }
                finally
                {
                    Assert.Equal(0u, await bridge.StopAsync(true));
                }
                Assert.Equal(TCP.BridgeState.OFF, bridge.GetSupervisorState());
                // After a full stop, unlike after the suspend above, the bridge's entry must be
                // gone.
                Assert.Empty(World.Bridges());
                lock (states)
                    Assert.Equal(new[] { "SCAN", "RUN", "OFF" }, states.Distinct());
                lock (events)
                {
                    // Idle and Busy come through OnDeviceStateChange; the other strings come from
                    // the remove, control and response handlers set above.
                    Assert.Contains("Idle", events);
                    Assert.Contains("Busy", events);
                    Assert.Contains("remove 1", events);
                    Assert.Contains("control FE FD FC", events);
                    Assert.Contains("response 00 A4 90 00", events);
                }
            }
        }

        [Fact]
        public void TcpBridge_WrongKeyFailsStart_ChangeKeyAuthenticates()
        {
            const string mac = "AA:BB:CC:DD:EE:12";
            const string key = "00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF";
            uint instance = World.Install("TcpKey");
            World.Lookup(World.Net + "12");
            // The reader takes the 16-byte key as one hex string with the spaces removed.
            using (Proc reader = Proc.Reader(World.Net + "12", mac, "--key=" + key.Replace(" ", "")))
            {
                Notes notes = new Notes();
                TCP bridge = new TCP(instance, notes);
                bridge.SetDeviceAddr(mac);
                // The bridge is first given a User-mode key that differs from the reader's, so the
                // first Start must fail authentication.
                bridge.SetDeviceAuth(TCP.AuthMode.User, new byte[16]);
                Common.Nddu.Device[] devices;
                uint error;
                // a scan first: the supervisor's first pass then finds the reader and fails for good
                Assert.True(TCP.Scan(500, out devices, out error));
                // Start reports the failure itself, and the supervisor is expected in ERROR, not
                // scanning again; the reader logs the failed authentication, and the bridge
                // reports it through the Notes passed to its constructor.
                Assert.Equal((uint)TCP.BridgeErrorState.Error_Tcp_Error, bridge.Start());
                Assert.Equal(TCP.BridgeState.ERROR, bridge.GetSupervisorState());
                Assert.Contains("auth failure", reader.Output);
                Assert.Contains(notes.Texts, text => text.Contains("Authentication"));

                // With the reader's own key in Admin mode, Start must authenticate and reach RUN
                // before it returns, since the state is checked with no polling.
                bridge.ChangeKey(TCP.AuthMode.Admin, World.Bytes(key));
                try
                {
                    Assert.Equal(0u, bridge.Start());
                    Assert.Equal(TCP.BridgeState.RUN, bridge.GetSupervisorState());
                    Assert.Contains("cmd 02 6B 02 00 00 00 00 00 00 00 00 A0 01", reader.Output);
                }
                finally
                {
                    Assert.Equal(0u, bridge.Stop(true));
                }
                Assert.Equal(TCP.BridgeState.OFF, bridge.GetSupervisorState());
            }
        }

        /// <summary>
        /// The same bridge under both BLE class names: scan through the adapter stand-in, start with
        /// the reader's key, relay a driver command to the reader and back, direct command, battery
        /// level, slot changes, suspend and restart, stop.
        /// </summary>
        [Theory]
        [InlineData(typeof(BLE), "31", "AA:BB:CC:DD:EE:31")]
        [InlineData(typeof(VeldaNix.PCSC.Bridge.BLE), "32", "AA:BB:CC:DD:EE:32")]
        public void BleBridge_ScansRunsRelaysAndReportsBattery(Type ble, string host, string mac)
        {
            // Each InlineData row has its own host and MAC, so the two runs share neither a reader
            // nor a driver folder.
            string address = World.Net + host;
            const string key = "00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF";
            // The reader also serves BLE on port 4001 and reports a battery level of 42, the value
            // checked below.
            using (Proc reader = Proc.Reader(address, mac, "--ble-port=4001 --battery=42 --key=" + key.Replace(" ", "")))
            {
                // The variable maps the reader's MAC to address:4001; it is process-wide, so every
                // change to it below affects the whole test process.
                Environment.SetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS", String.Format("{0}={1}:4001", mac, address));
                // The two BLE classes share no type, so Scan and DriverInstall are called by
                // reflection; Invoke writes out parameters back into the argument array, so
                // scan[1] and scan[2] are read after the call.
                object[] scan = { 500u, null, null };
                Assert.True((bool)ble.GetMethod("Scan").Invoke(null, scan), "scan " + scan[2]);
                Assert.Contains(mac, ((VeldaNix.Bluetooth.BLE.DeviceInfo[])scan[1]).Select(d => d.Address.ToString()));
                // Substring(15) is the MAC's last octet, so the driver is named Ble31 or Ble32.
                string name = "Ble" + mac.Substring(15);
                // After the call, install[2] holds the value the constructor below takes as its
                // first argument, and install[3] the error text for the message.
                object[] install = { name, new[] { "A", "B" }, null, null };
                Assert.True((bool)ble.GetMethod("DriverInstall").Invoke(null, install), "install " + install[3]);

                // dynamic lets the same calls bind to whichever class the row names; AuthMode is
                // parsed through GetNestedType because each class has its own enum.
                dynamic bridge = Activator.CreateInstance(ble, install[2], null);
                bridge.SetDeviceAddr(new VeldaNix.Bluetooth.BluetoothAddress(mac));
                bridge.SetDeviceAuth((dynamic)Enum.Parse(ble.GetNestedType("AuthMode"), "User"), World.Bytes(key));
                try
                {
                    // a supervisor that cannot open the adapter ends, and the next Start runs again
                    Environment.SetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS", "none");
                    Assert.Equal(12u, (uint)bridge.Start());
                    Environment.SetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS", String.Format("{0}={1}:4001", mac, address));
                    Assert.Equal(0u, (uint)bridge.Start());
                    Assert.True(World.Until(() => bridge.GetSupervisorState().ToString() == "RUN"), reader.Output);
                    Assert.True(World.Until(() => (uint)bridge.GetDeviceBatteryLevel() == 42u), reader.Output);

                    // A power-on for slot 1 with sequence 07 goes in; the expected answer keeps
                    // slot 01 and sequence 07 and carries the five ATR bytes.
                    File.AppendAllText(Path.Combine(World.DriverDir, name, "slot1.in"), "62 00 00 00 00 01 07 00 00 00\n");
                    Assert.True(World.Until(() => World.DriverLines(name, "slot1.out").Contains("80 05 00 00 00 01 07 00 00 00 3B 80 80 01 01")), reader.Output);
                    byte[] answer;
                    Assert.True((bool)bridge.Control(new byte[] { 0x10 }, out answer));
                    // 10 complemented is EF, as in the TCP test.
                    Assert.Equal("EF", World.Hex(answer));
                    // with cards in both slots, a change of one reports the other as it is
                    bridge.InjectCardRemove((byte)1);
                    bridge.InjectCardInsert((byte)1);
                    // The injected changes are compared with no wait, so both must reach
                    // control.out before the calls return; only the reader's own removal is polled
                    // for, until a third line appears.
                    Assert.Equal(new[] { "50 01 00 00 00 00 00 00 00 00 09", "50 01 00 00 00 00 00 00 00 00 0D" }, World.DriverLines(name, "control.out"));
                    reader.Send("remove 1");
                    Assert.True(World.Until(() => World.DriverLines(name, "control.out").Length == 3), reader.Output);
                    Assert.Equal("50 01 00 00 00 00 00 00 00 00 09", World.DriverLines(name, "control.out")[2]);

                    // a restart after a suspend connects and authenticates again
                    bridge.Suspend();
                    Assert.Equal("OFF", bridge.GetSupervisorState().ToString());
                    bridge.Restart();
                    Assert.True(World.Until(() => bridge.GetSupervisorState().ToString() == "RUN"), reader.Output);
                    // This time the power-on is for slot 0 with sequence 08, after the
                    // reconnection.
                    File.AppendAllText(Path.Combine(World.DriverDir, name, "slot0.in"), "62 00 00 00 00 00 08 00 00 00\n");
                    Assert.True(World.Until(() => World.DriverLines(name, "slot0.out").Contains("80 05 00 00 00 00 08 00 00 00 3B 80 80 01 01")), reader.Output);

                    // scans that miss the reader end with the stop, and the next Start waits for its own first pass
                    Assert.Equal(0u, (uint)bridge.Stop(true));
                    // The reader listens on 4001, so with 4009 in the mapping the supervisor finds
                    // nothing and keeps scanning.
                    Environment.SetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS", String.Format("{0}={1}:4009", mac, address));
                    Assert.Equal(0u, (uint)bridge.Start());
                    // The sleep gives those missing-reader scans time to run before the Stop ends
                    // them.
                    Thread.Sleep(2500);
                    Assert.Equal(0u, (uint)bridge.Stop(true));
                    Assert.Equal("OFF", bridge.GetSupervisorState().ToString());
                    Environment.SetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS", String.Format("{0}={1}:4001", mac, address));
                    Assert.Equal(0u, (uint)bridge.Start());
                    // RUN is checked with no polling: this Start returns only after its first pass
                    // has connected.
                    Assert.Equal("RUN", bridge.GetSupervisorState().ToString());
                }
                finally
                {
                    // This Stop also ends the bridge started just above, so every path leaves the
                    // bridge OFF.
                    Assert.Equal(0u, (uint)bridge.Stop(true));
                }
                Assert.Equal("OFF", bridge.GetSupervisorState().ToString());
            }
        }

        /// <summary>
        /// The tray form in this process: it restarts the registered bridge with the key of its
        /// settings, its Device Manager shows the bridge's states as they change, and Exit closes it.
        /// </summary>
        [Fact]
        public void TrayForm_RestartsBridge_DeviceManagerFollowsStates_ExitCloses()
        {
            const string mac = "AA:BB:CC:DD:EE:61";
            uint instance = World.Install("Form");
            World.Register("Form", mac, instance);
            World.Lookup(World.Net + "61");
            // the reader asks for the key stored in the tray's settings
            const string key = "0123456789ABCDEF0123456789ABCDEF";
            // The key is stored in the tray's settings before the form exists, and the reader
            // demands that same key, so reaching RUN shows the tray used its stored key.
            using (Microsoft.Win32.RegistryKey settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Config.TcpDriverConfig._ServiceConfigKey))
                settings.SetValue("AuthenticationKey", key);
            using (Proc reader = Proc.Reader(World.Net + "61", mac, "--key=" + key))
            {
                scCcidTray.DrariLioCcidTrayForm form = null;
                Exception failure = null;
                // The form runs on its own STA thread; an exception from it is kept in failure,
                // added to the messages, and must be null once the form has closed.
                Thread ui = new Thread(() =>
                {
                    try
                    {
                        // These static flags are set before the form is constructed.
                        scCcidTray.Program.no_splash = scCcidTray.Program.no_exit_confirm = true;
                        // The event given here is never set; the next test sets it.
                        form = new scCcidTray.DrariLioCcidTrayForm(new EventWaitHandle(false, EventResetMode.ManualReset));
                        Application.Run(form);
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                try
                {
                    // RUN is awaited before anything touches the form.
                    Assert.True(World.Until(() => scCcidTray.Bridge.Instance != null && scCcidTray.Bridge.Instance.GetSupervisorState() == TCP.BridgeState.RUN), reader.Output + failure);
                    Assert.True(World.Until(() => form.IsHandleCreated));
                    // Menu items and labels are private fields read by reflection, so their names
                    // are part of what this test depends on.
                    Func<string, object> field = name => form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    // Control.Invoke runs the click on the UI thread that owns the form, and with
                    // a Func it returns the result to the test thread.
                    form.Invoke(new Action(() => ((ToolStripMenuItem)field("miAbout")).PerformClick()));
                    Assert.True((bool)form.Invoke(new Func<bool>(() => Application.OpenForms.OfType<VeldaNix.LibCs.Windows.Forms.AboutForm>().Any())));
                    form.Invoke(new Action(() => ((ToolStripMenuItem)field("miOpen")).PerformClick()));
                    // The Device Manager form opened by the miOpen click is reached through its
                    // static instance field.
                    scCcidTcpTray.scCcidTcpConfigurationForm manager = scCcidTcpTray.scCcidTcpConfigurationForm.instance;
                    Assert.NotNull(manager);
                    Func<string, string> label = name => (string)manager.Invoke(new Func<string>(() =>
                        ((Label)manager.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager)).Text));
                    Assert.Equal("RUN", label("lbSupervisorState"));
                    Assert.Equal("Idle", label("lbDeviceState"));

                    // Stop and Start are called from the test thread; the labels must follow
                    // within the polls, showing OFF and Missing after the stop and RUN after the
                    // start.
                    scCcidTray.Bridge.Instance.Stop(true);
                    Assert.True(World.Until(() => label("lbSupervisorState") == "OFF" && label("lbDeviceState") == "Missing", 5000));
                    scCcidTray.Bridge.Instance.Start();
                    Assert.True(World.Until(() => label("lbSupervisorState") == "RUN"));

                    // Exit (no confirmation asked) stops the bridge and closes the tray
                    form.Invoke(new Action(() => ((ToolStripMenuItem)field("miClose")).PerformClick()));
                    // Join waits up to 10000 ms for Application.Run to return once the form has
                    // closed.
                    Assert.True(ui.Join(10000));
                    Assert.Null(failure);
                    Assert.Equal(TCP.BridgeState.OFF, scCcidTray.Bridge.Instance.GetSupervisorState());
                }
                finally
                {
                    // Stop and Destroy run even if the UI thread hangs, and BeginInvoke queues the
                    // close without waiting on that thread.
                    if (scCcidTray.Bridge.Instance != null)
                        scCcidTray.Bridge.Instance.Stop(true);
                    scCcidTray.Bridge.Destroy();
                    if (ui.IsAlive && form != null)
                        form.BeginInvoke(new Action(form.Close));
                }
            }
        }

        /// <summary>
        /// The stop event, which the tray's stop action sets, closes the tray form and stops its bridge.
        /// </summary>
        [Fact]
        public void TrayForm_StopEvent_StopsBridgeAndCloses()
        {
            const string mac = "AA:BB:CC:DD:EE:62";
            World.Register("Stop", mac, World.Install("Stop"));
            World.Lookup(World.Net + "62");
            using (Proc reader = Proc.Reader(World.Net + "62", mac))
            {
                // A manual-reset event stays set, so the form sees the stop whenever it checks.
                EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset);
                Exception failure = null;
                Thread ui = new Thread(() =>
                {
                    try { Application.Run(new scCcidTray.DrariLioCcidTrayForm(stop)); }
                    catch (Exception e) { failure = e; }
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                try
                {
                    Assert.True(World.Until(() => scCcidTray.Bridge.Instance != null && scCcidTray.Bridge.Instance.GetSupervisorState() == TCP.BridgeState.RUN), reader.Output + failure);
                    // Setting the event from the test thread must, on its own, close the form and
                    // stop the bridge; this is checked by the thread ending and by the OFF state.
                    stop.Set();
                    Assert.True(ui.Join(10000));
                    Assert.Null(failure);
                    Assert.Equal(TCP.BridgeState.OFF, scCcidTray.Bridge.Instance.GetSupervisorState());
                }
                finally
                {
                    // The same cleanup as in the previous test, so a hang or failure does not
                    // leave a running bridge behind for the next test.
                    if (scCcidTray.Bridge.Instance != null)
                        scCcidTray.Bridge.Instance.Stop(true);
                    scCcidTray.Bridge.Destroy();
                }
            }
        }
    }
}
