/*
 * Runs the console tool and the tray program as child processes and checks what they print, their
 * exit codes and the state they leave behind: driver instances, bridge entries, reader logs and
 * the Run registry values. xUnit builds a fresh instance for each test, so the constructor's
 * World.Reset runs before every one. The shared "bridge" collection keeps these tests from running
 * in parallel with RuleTests, which reset the same world. Simulated readers are started with
 * Proc.Reader, and World.Lookup must list their addresses before the tool scans or connects.
 * Bridges register and connect asynchronously, so waits go through World.Until and WaitFor instead
 * of fixed sleeps.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DrariLioBridge.Tests
{
    /// <summary>
    /// The console tool and the tray program, run as the user runs them.
    /// </summary>
    [Collection("bridge")]
    public class ProgramTests
    {
        /// <summary>
        /// Proc.Run takes these names, returns the printed output and sets the exit code, while
        /// Proc.Start keeps the program running inside a using block.
        /// </summary>
        private const string Tool = "DrariLioBridgeTool.exe";
        private const string Tray = "DrariLioTray.exe";

        /// <summary>
        /// The lookup starts at the single address Net plus "1", and tests that start readers on
        /// other addresses replace it themselves.
        /// </summary>
        public ProgramTests()
        {
            World.Reset();
            World.Lookup(World.Net + "1");
        }

        [Fact]
        public void Tool_Help_PrintsUsage()
        {
            int code;
            string output = Proc.Run(Tool, "--help", out code);
            Assert.Equal(0, code);
            Assert.Contains("ACTIONS:", output);
            Assert.Contains("driver-install", output);
        }

        [Fact]
        public void Tool_Options_ParsedAsGetoptAndActionWords()
        {
            int code;
            Assert.Contains("Syntax error", Proc.Run(Tool, "--bogus scan", out code));
            Assert.Equal(1, code);
            Assert.Contains("No action requested", Proc.Run(Tool, "--verbose", out code));
            Assert.Equal(1, code);
            // action words ignore case; a value may follow its option as the next word
            Assert.Contains("No driver installed at instance number=7", Proc.Run(Tool, "DRIVER-CHECK --instance 7", out code));
            // driver-check exits with 0 even when no driver is at the instance it was asked about.
            Assert.Equal(0, code);
        }

        [Fact]
        public void Tool_Scan_ListsEveryReaderOrFails()
        {
            // Only the second reader passes --type, so the first one reports the type NS60; each
            // found reader is printed as address@MAC@type@True.
            using (Proc.Reader(World.Net + "1", "AA:BB:CC:DD:EE:01"))
            using (Proc.Reader(World.Net + "2", "AA:BB:CC:DD:EE:02", "--type=NS62"))
            {
                World.Lookup(World.Net + "1," + World.Net + "2");
                int code;
                string output = Proc.Run(Tool, "scan", out code);
                Assert.Contains("2 device(s) found", output);
                Assert.Contains(World.Net + "1@AA:BB:CC:DD:EE:01@NS60@True", output);
                Assert.Contains(World.Net + "2@AA:BB:CC:DD:EE:02@NS62@True", output);

                // No reader was started at Net plus "3", so with the lookup pointing there scan
                // reports error 9 instead of a list.
                World.Lookup(World.Net + "3");
                Assert.Contains("Scan failed, error 9", Proc.Run(Tool, "scan", out code));
            }
        }

        [Fact]
        public void Tool_Drivers_InstallCheckUninstall()
        {
            int code;
            // Instances are given out in order, 0 and then 1; the slot names arrive as one
            // argument split on '|', and the quoted "A||B" later lists only Slot=A and Slot=B, so
            // the empty name between the bars is dropped.
            Assert.Contains("Success install driver instance 0", Proc.Run(Tool, "driver-install --device-name=Reader1 --slot-names=Contactless|Contact", out code));
            Assert.Contains("Success install driver instance 1", Proc.Run(Tool, "driver-install --device-name=Reader2 \"--slot-names=A||B\"", out code));
            // An empty device name is refused with exit code 2 and takes no instance, which is why
            // only 0000 and 0001 appear afterwards.
            Proc.Run(Tool, "driver-install --device-name= --slot-names=A", out code);
            Assert.Equal(2, code);

            string list = Proc.Run(Tool, "driver-check", out code);
            Assert.Contains("ROOT#SMARTCARDREADER#0000", list);
            Assert.Contains("ROOT#SMARTCARDREADER#0001", list);
            Assert.DoesNotContain("ROOT#SMARTCARDREADER#0002", list);
            string one = Proc.Run(Tool, "driver-check --instance=1", out code);
            Assert.Contains("Driver is installed at instance number=1", one);
            // Removing the carriage returns lets the tab-indented detail lines match whatever line
            // ending the tool writes.
            Assert.Contains("\tDeviceName=Reader2\n\tSlot=A\n\tSlot=B", one.Replace("\r", ""));

            Assert.Contains("Success", Proc.Run(Tool, "driver-uninstall --instance=0", out code));
            Assert.Equal(0, code);
            Assert.Contains("No driver installed at instance number=0", Proc.Run(Tool, "driver-check --instance=0", out code));
            // uninstall --all prints the details of each driver it removes, and after instance 0
            // is gone only Reader2 is left to print.
            Assert.Contains("\tDeviceName=Reader2", Proc.Run(Tool, "driver-uninstall --all", out code));
            Assert.DoesNotContain("ROOT#SMARTCARDREADER#", Proc.Run(Tool, "driver-check", out code));
        }

        [Fact]
        public void Tool_RunStopSuspendResume_DriveTheRegisteredBridge()
        {
            const string mac = "AA:BB:CC:DD:EE:41";
            // The driver is installed first so that run can name its instance; the device id is
            // that number padded to four digits, for example 3 gives ROOT#SMARTCARDREADER#0003.
            uint instance = World.Install("ToolRun");
            string id = String.Format("ROOT#SMARTCARDREADER#{0:D4}", instance);
            World.Lookup(World.Net + "41");
            using (Proc reader = Proc.Reader(World.Net + "41", mac, "--key=00CF3BA3E3CC6CC2887CA4115725F521"))
            {
                using (Proc run = Proc.Start(Tool, String.Format("run --device={0} --instance={1} --auth-mode=admin --auth-key=00CF3BA3E3CC6CC2887CA4115725F521", mac, instance)))
                {
                    // A bridge entry is MAC@device id@driver name@process id, so matching it also
                    // shows which process registered it.
                    string entry = String.Format("{0}@{1}@ToolRun@{2}", mac, id, run.Id);
                    Assert.True(World.Until(() => World.Bridges().Contains(entry)), run.Output);
                    Assert.True(reader.WaitFor("auth success"), reader.Output);
                    Assert.Contains("cmd 02 6B 02 00 00 00 00 00 00 00 00 A0 01", reader.Output);  // admin key
                    // the entry is written before the device is connected: insert until the driver hears it
                    Assert.True(World.Until(() =>
                    {
                        // Each attempt sends one insert and waits up to a second for the driver
                        // log to show the slot's ioctl, and the outer Until repeats the attempt
                        // until it appears.
                        reader.Send("insert 0");
                        return World.Until(() => World.DriverLines("ToolRun").Contains("ioctl 50 83 FF 7F 00 00 00 00 50 01 00 00 00 00 00 00 00 00 07"), 1000);
                    }), reader.Output);

                    // named events do not cross processes here: stop only reaches the event lookup
                    int code;
                    Assert.Contains("Unable to open the event", Proc.Run(Tool, String.Format("stop --device={0} --instance={1}", mac, instance), out code));
                    Assert.Equal(0, code);
                    // suspend prints a stop command line for each registered bridge, here the same
                    // device and instance that were passed to run.
                    Assert.Contains(String.Format("Stop --device={0} --instance={1}", mac, instance), Proc.Run(Tool, "suspend", out code));
                }

                // the killed bridge left its entry: resume starts it again
                using (Proc resume = Proc.Start(Tool, "resume"))
                {
                    Assert.True(resume.WaitFor(String.Format("Resume --device={0} --instance={1}", mac, instance)), resume.Output);
                    Assert.True(World.Until(() => World.Bridges().Contains(String.Format("{0}@{1}@ToolRun@{2}", mac, id, resume.Id))), resume.Output);
                    // Two tcp connections to the one reader mean it served the first bridge and
                    // then the one that resume started.
                    Assert.True(World.Until(() => reader.Count("connected tcp") == 2), reader.Output);
                }
            }
        }

        [Fact]
        public void Tray_RestartsRegisteredBridge_CheckListsIt()
        {
            const string mac = "AA:BB:CC:DD:EE:51";
            uint instance = World.Install("TrayRun");
            string id = String.Format("ROOT#SMARTCARDREADER#{0:D4}", instance);
            // The entry is registered with no process running it, so the tray has to start the
            // bridge itself, and the entry it writes then carries the tray's process id.
            World.Register("TrayRun", mac, instance);
            World.Lookup(World.Net + "51");
            using (Proc reader = Proc.Reader(World.Net + "51", mac))
            using (Proc tray = Proc.Start(Tray, "--no-splash", Proc.RuntimeNamed("DrariLioTray")))
            {
                string entry = String.Format("{0}@{1}@TrayRun@{2}", mac, id, tray.Id);
                Assert.True(World.Until(() => World.Bridges().Contains(entry)), tray.Output);
                Assert.True(reader.WaitFor("connected tcp"), reader.Output);
                int code;
                // check prints the live entry exactly as it was registered.
                Assert.Contains(entry, Proc.Run(Tool, "check", out code));
            }
        }

        [Fact]
        public void Tray_Commands_HelpInstallUninstallStop()
        {
            int code;
            Assert.Contains("Usage: DrariLioTray.exe", Proc.Run(Tray, "--help", out code));
            // install writes a DrariLioTray value under the Run key of both the current-user and
            // local-machine hives, and uninstall removes it from both.
            Proc.Run(Tray, "install", out code);
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (RegistryKey run = hive.OpenSubKey(World.RunKey))
                    Assert.Contains("DrariLioTray.exe", (string)run.GetValue("DrariLioTray"));
            Proc.Run(Tray, "uninstall", out code);
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (RegistryKey run = hive.OpenSubKey(World.RunKey))
                    Assert.Null(run.GetValue("DrariLioTray"));
            // stop also exits with 0.
            Proc.Run(Tray, "stop", out code);
            Assert.Equal(0, code);
        }
    }
}
