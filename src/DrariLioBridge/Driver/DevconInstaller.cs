using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using DrariLioBridge.Config;
using VeldaNix.LibCs;
using BleDriverConfig = daldaVan.Config.BleDriverConfig;

namespace DrariLioBridge.Driver
{
    /// <summary>
    /// Installs and removes the virtual reader's device nodes (ROOT\SMARTCARDREADER\NNNN) with the
    /// devcon program found beside this assembly, and keeps each instance in the Devices key of its
    /// type. Instances are named "ROOT#SMARTCARDREADER#NNNN" in the registry.
    /// </summary>
    public class DevconInstaller
    {
        public enum eDriverType
        {
            TCP,
            BLE
        }

        private const string NodePrefix = "ROOT\\SMARTCARDREADER\\";
        private const string NodesKey = "SYSTEM\\CurrentControlSet\\Enum\\ROOT\\SMARTCARDREADER";
        private const int RemoveTimeout = 10000;

        private readonly eDriverType _type;

        public DevconInstaller(eDriverType type)
        {
            _type = type;
        }

        /// <summary>
        /// The instance Remove works on, e.g. "ROOT#SMARTCARDREADER#0001".
        /// </summary>
        public string DeviceInstance { get; set; }

        private static void TraceDevcon(string message)
        {
            Logger.Trace("[DEVCON]: {0}", message);
        }

        /// <summary>
        /// Creates a device node named after the device (its hardware id tells the type, model and
        /// slot count) and records it in the Devices key. Returns the new instance id, or an empty
        /// array when devcon fails or does not finish within timeout milliseconds.
        /// </summary>
        public string[] Install(string model, int slotCount, int timeout, string DeviceName, string[] SlotNames)
        {
            string hardwareId = String.Format("ROOT\\VeldaNix_{0}_{1}_{2}", _type, model, slotCount);
            string friendlyName = String.Format("VeldaNix {0} {1}", _type, DeviceName);
            string output;
            if (!RunDevcon(String.Format("install DrariLio{0}.inf \"{1}\" \"{2}\"", _type, hardwareId, friendlyName), timeout, out output))
                return new string[0];

            Match node = Regex.Match(output, "^ROOT\\\\SMARTCARDREADER\\\\(\\d{4})\\s*$", RegexOptions.Multiline);
            if (!node.Success)
            {
                TraceDevcon(String.Format("No device node in devcon output {0}", output));
                return new string[0];
            }
            string instance = NodePrefix + node.Groups[1].Value;
            string driverId = instance.Replace('\\', '#');

            bool recorded;
            if (_type == eDriverType.TCP)
            {
                TcpDriverConfig config = new TcpDriverConfig(TcpDriverConfig.Mode.ReadWrite);
                recorded = config.Create() && config.InstallDevice(DeviceName, SlotNames, driverId, instance);
            }
            else
            {
                BleDriverConfig config = new BleDriverConfig(BleDriverConfig.Mode.ReadWrite);
                recorded = config.Create() && config.InstallDevice(DeviceName, SlotNames, driverId, instance);
            }
            if (!recorded)
            {
                TraceDevcon(String.Format("Fails to record {0}", driverId));
                return new string[0];
            }
            TraceDevcon(String.Format("Installed {0} for {1}", driverId, DeviceName));
            return new string[] { driverId };
        }

        /// <summary>
        /// Removes the device node of DeviceInstance and drops its Devices entry (also when the
        /// node was already gone).
        /// </summary>
        public bool Remove()
        {
            string output;
            bool removed = RunDevcon(String.Format("remove \"@{0}\"", DeviceInstance.Replace('#', '\\')), RemoveTimeout, out output);

            bool dropped;
            if (_type == eDriverType.TCP)
            {
                TcpDriverConfig config = new TcpDriverConfig(TcpDriverConfig.Mode.ReadWrite);
                dropped = config.Create() && config.UninstallDevice(DeviceInstance);
            }
            else
            {
                BleDriverConfig config = new BleDriverConfig(BleDriverConfig.Mode.ReadWrite);
                dropped = config.Create() && config.UninstallDevice(DeviceInstance);
            }
            TraceDevcon(String.Format("Remove {0}: node {1}, entry {2}", DeviceInstance, removed, dropped));
            return removed && dropped;
        }

        /// <summary>
        /// Adds to DriverIds the instances recorded in the Devices key of that type, in instance
        /// order. With withNode only those whose device node exists are listed; verbose also
        /// prints each one.
        /// </summary>
        public static void Get_Driver_List_From_Registry(eDriverType type, List<string> DriverIds, bool withNode = true, bool verbose = false)
        {
            using (RegistryKey devices = OpenLocalMachine(DevicesKey(type)))
            {
                if (devices == null)
                    return;
                string[] names = devices.GetSubKeyNames();
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                foreach (string name in names)
                {
                    // Mono gives key names lower-cased.
                    string id = name.ToUpperInvariant();
                    if (withNode)
                    {
                        using (RegistryKey node = OpenLocalMachine(NodesKey + "\\" + id.Substring(id.LastIndexOf('#') + 1)))
                        {
                            if (node == null)
                                continue;
                        }
                    }
                    if (verbose)
                        Console.WriteLine(id);
                    DriverIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Reads the device name and slot names recorded for that instance number; false when the
        /// instance is not in the Devices key of that type.
        /// </summary>
        public static bool Get_Driver_List_From_Registry(eDriverType type, uint InstanceNumber, out string DeviceName, out string[] SlotNames)
        {
            DeviceName = null;
            SlotNames = null;
            using (RegistryKey device = OpenLocalMachine(String.Format("{0}\\ROOT#SMARTCARDREADER#{1:D4}", DevicesKey(type), InstanceNumber)))
            {
                if (device == null)
                    return false;
                DeviceName = (string)device.GetValue("DeviceName", "");
                SlotNames = new string[Convert.ToInt32(device.GetValue("SlotCount", 0))];
                for (int i = 0; i < SlotNames.Length; i++)
                {
                    SlotNames[i] = (string)device.GetValue(String.Format("SlotName{0}", i), "");
                }
            }
            return true;
        }

        /// <summary>
        /// Adds one "address@ROOT#SMARTCARDREADER#NNNN@name@pid" line per bridge recorded in the
        /// Runtime keys (TCP first, then BLE).
        /// </summary>
        public static void Get_Processes_List_From_Registry(List<string> Processes)
        {
            foreach (string path in new string[] { TcpDriverConfig._ServiceConfigRuntimeSubKey64, BleDriverConfig._ServiceConfigRuntimeSubKey64 })
            {
                using (RegistryKey runtime = OpenLocalMachine(path))
                {
                    if (runtime == null)
                        continue;
                    string[] names = runtime.GetSubKeyNames();
                    Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                    foreach (string name in names)
                    {
                        using (RegistryKey bridge = runtime.OpenSubKey(name))
                        {
                            if (bridge != null)
                                Processes.Add(String.Format("{0}@{1}@{2}@{3}", bridge.GetValue("DeviceAddress", ""), name.ToUpperInvariant(), bridge.GetValue("DeviceName", ""), bridge.GetValue("ProcessId", "")));
                        }
                    }
                }
            }
        }

        private static string DevicesKey(eDriverType type)
        {
            return (type == eDriverType.TCP) ? TcpDriverConfig._ServiceConfigDevicesSubKey64 : BleDriverConfig._ServiceConfigDevicesSubKey64;
        }

        /// <summary>
        /// Opens a key for reading in the same registry view as the driver configurations.
        /// </summary>
        private static RegistryKey OpenLocalMachine(string path)
        {
            RegistryView view = AppUtils.Is64BitOperatingSystem() ? RegistryView.Registry64 : RegistryView.Registry32;
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path);
        }

        /// <summary>
        /// Runs devcon.exe (beside this assembly) and collects its output; true when it ended in
        /// time with exit code 0.
        /// </summary>
        private static bool RunDevcon(string arguments, int timeout, out string output)
        {
            string devcon = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "devcon.exe");
            TraceDevcon(String.Format("{0} {1}", devcon, arguments));
            ProcessStartInfo info = new ProcessStartInfo(devcon, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Read asynchronously so that a devcon that never ends cannot block the caller.
                System.Threading.Tasks.Task<string> reading = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeout))
                {
                    output = "";
                    TraceDevcon("devcon did not finish in time");
                    return false;
                }
                output = reading.Result;
                TraceDevcon(output);
                return process.ExitCode == 0;
            }
        }
    }
}
