using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DrariLioBridge.Config;
using DrariLioBridge.Driver;
using BleDriverConfig = daldaVan.Config.BleDriverConfig;
using Microsoft.Win32;
using Xunit;

namespace DrariLioBridge.Tests
{
    /// <summary>
    /// The machine every test runs on: registry, driver folder and lookup address all point into one
    /// temporary folder (removed at the end), for this process and the programs it starts.
    /// </summary>
    public static class World
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "drarilio-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string DriverDir = Path.Combine(Root, "driver");
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The readers of this run live in their own 127.x.y.0/24 (all loopback), away from other runs.
        /// </summary>
        private static readonly Random random = new Random();
        public static readonly string Net = String.Format("127.{0}.{1}.", random.Next(16, 250), random.Next(0, 250));
        private static readonly List<Process> started = new List<Process>();

        static World()
        {
            string home = Path.Combine(Root, "home");
            Directory.CreateDirectory(home);
            // Mono reads MONO_REGISTRY_PATH when its registry is first used, but HOME only at start:
            // the CurrentUser store of this process is pointed there directly; children get HOME.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "machine"));
            Environment.SetEnvironmentVariable("HOME", home);
            Type keys = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            if (keys == null)
                throw new InvalidOperationException("The tests isolate Mono's file registry and need Mono");
            keys.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(home, ".mono", "registry"));
            if ((string)keys.GetProperty("MachineStore", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) != Path.Combine(Root, "machine"))
                throw new InvalidOperationException("The registry was used before the tests could isolate it");
            Environment.SetEnvironmentVariable("TMPDIR", Root);
            Environment.SetEnvironmentVariable("DRARILIO_DRIVER_DIR", DriverDir);
            Lookup("127.0.0.1");
            Environment.SetEnvironmentVariable("VELDANIX_BLE_PERIPHERALS", "");
        }

        /// <summary>
        /// Kills the programs still running and removes the temporary folder.
        /// </summary>
        public static void End()
        {
            lock (started)
                started.ForEach(Proc.Kill);
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        /// <summary>
        /// Empties the registry keys and the driver folder the bridges use. Only entries are deleted:
        /// Mono keeps a handler per opened key, and one left behind a deleted parent breaks.
        /// </summary>
        public static void Reset()
        {
            foreach (string path in new[] { TcpDriverConfig._ServiceConfigDevicesSubKey64, TcpDriverConfig._ServiceConfigRuntimeSubKey64,
                                            BleDriverConfig._ServiceConfigDevicesSubKey64, BleDriverConfig._ServiceConfigRuntimeSubKey64,
                                            @"SYSTEM\CurrentControlSet\Enum\ROOT\SMARTCARDREADER" })
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                    if (key != null)
                        foreach (string name in key.GetSubKeyNames())
                            key.DeleteSubKeyTree(name);
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (string path in new[] { TcpDriverConfig._ServiceConfigKey, @"SOFTWARE\VeldaNix\DrariLioBleTray", RunKey })
                    using (RegistryKey key = hive.OpenSubKey(path, true))
                        if (key != null)
                            foreach (string name in key.GetValueNames())
                                key.DeleteValue(name);
            if (Directory.Exists(DriverDir))
                Directory.Delete(DriverDir, true);
        }

        /// <summary>
        /// A TCP driver instance with slots A and B.
        /// </summary>
        public static uint Install(string name)
        {
            uint instance, error;
            Assert.True(TCP.DriverInstall(name, new[] { "A", "B" }, out instance, out error), "install " + error);
            return instance;
        }

        /// <summary>
        /// Records a bridge of the TCP reader in the Runtime key as a bridge that ran before (process 1).
        /// </summary>
        public static void Register(string name, string mac, uint instance)
        {
            TcpDriverConfig config = new TcpDriverConfig(TcpDriverConfig.Mode.ReadWrite);
            Assert.True(config.Create());
            config.InstallRuntime(name, mac, String.Format("ROOT#SMARTCARDREADER#{0:D4}", instance), "1", "");
        }

        public static void Lookup(string addresses)
        {
            Environment.SetEnvironmentVariable("NDDU_LOOKUP_ADDRESS", addresses);
        }

        internal static void Track(Process process)
        {
            lock (started)
                started.Add(process);
        }

        /// <summary>
        /// The bridges registered in the Runtime keys: "address@id@name@pid".
        /// </summary>
        public static List<string> Bridges()
        {
            List<string> lines = new List<string>();
            DevconInstaller.Get_Processes_List_From_Registry(lines);
            return lines;
        }

        /// <summary>
        /// The lines the driver stand-in holds in DriverDir/name/file.
        /// </summary>
        public static string[] DriverLines(string name, string file = "out.txt")
        {
            string path = Path.Combine(DriverDir, name, file);
            try { return File.Exists(path) ? File.ReadAllLines(path) : new string[0]; }
            catch (IOException) { return new string[0]; }
        }

        public static bool Until(Func<bool> condition, int ms = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static byte[] Bytes(string hex)
        {
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        public static string Hex(byte[] data)
        {
            return data == null ? null : String.Join(" ", data.Select(b => b.ToString("X2")));
        }
    }

    /// <summary>
    /// Every test class joins this collection: the bridges keep static state, so nothing runs in
    /// parallel; at its end World is cleared away.
    /// </summary>
    [CollectionDefinition("bridge")]
    public class OneMachine : ICollectionFixture<OneMachine.Cleanup>
    {
        public sealed class Cleanup : IDisposable
        {
            public void Dispose()
            {
                World.End();
            }
        }
    }

    /// <summary>
    /// A program of the build (tool, tray, reader stand-in) run with mono; its output is collected and
    /// it is killed when disposed.
    /// </summary>
    public sealed class Proc : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        private Proc(string exe, string args, string runtime = "mono")
        {
            ProcessStartInfo info = new ProcessStartInfo(runtime, String.Format("\"{0}\" {1}", Path.Combine(World.Bin, exe), args));
            info.UseShellExecute = false;
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += Receive;
            process.ErrorDataReceived += Receive;
            process.Start();
            World.Track(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// runtime: the mono binary, or a copy of it named after the program (Mono names every
        /// "mono X.exe" process mono-sgen; a program found by name must run under its own name).
        /// </summary>
        public static Proc Start(string exe, string args, string runtime = "mono")
        {
            return new Proc(exe, args, runtime);
        }

        public static string RuntimeNamed(string name)
        {
            string copy = Path.Combine(World.Root, name);
            if (!File.Exists(copy))
                File.Copy(Process.GetCurrentProcess().MainModule.FileName, copy);
            return copy;
        }

        /// <summary>
        /// Runs the program to its end (30 s at most) and returns its output; code is its exit code.
        /// </summary>
        public static string Run(string exe, string args, out int code)
        {
            using (Proc proc = new Proc(exe, args))
            {
                Assert.True(proc.process.WaitForExit(30000), "still running: " + exe + " " + args + "\n" + proc.Output);
                proc.process.WaitForExit();
                code = proc.process.ExitCode;
                return proc.Output;
            }
        }

        /// <summary>
        /// A reader stand-in on its own loopback address, ready to answer.
        /// </summary>
        public static Proc Reader(string address, string mac, string options = "")
        {
            Proc reader = new Proc("Reader.exe", String.Format("--address={0} --mac={1} {2}", address, mac, options));
            Assert.True(reader.WaitFor("listening"), reader.Output);
            // "listening" may come before the Bluetooth LE link's listener is up
            Match ble = Regex.Match(options, "--ble-port=(\\d+)");
            if (ble.Success)
                Assert.True(World.Until(() =>
                {
                    try { new TcpClient(address, Int32.Parse(ble.Groups[1].Value)).Close(); return true; }
                    catch (SocketException) { return false; }
                }, 5000));
            return reader;
        }

        public int Id
        {
            get { return process.Id; }
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitFor(string text, int ms = 20000)
        {
            return World.Until(() => Output.Contains(text), ms);
        }

        public int Count(string start)
        {
            return Output.Split('\n').Count(line => line.StartsWith(start));
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        private void Receive(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                lock (output) output.AppendLine(e.Data);
        }

        internal static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            Kill(process);
        }
    }

    /// <summary>
    /// Keeps what the bridge tells its user.
    /// </summary>
    public sealed class Notes : IUserInterface
    {
        public readonly List<string> Texts = new List<string>();

        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            lock (Texts) Texts.Add(text);
        }
    }
}
