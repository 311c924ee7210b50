// Stand-in for Windows' devcon.exe: keeps root-enumerated smart-card reader device nodes under
// HKLM SYSTEM\CurrentControlSet\Enum\ROOT\SMARTCARDREADER\NNNN (HardwareID, FriendlyName, Service,
// Status) and prints what it did. Commands: install <inf> <hwid> [friendly name], remove @<id>.
using Microsoft.Win32;
using System;
using System.IO;

namespace devcon
{
    class Program
    {
        const string Enumerator = @"ROOT\SMARTCARDREADER";
        const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\" + Enumerator;

        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "install")
                return Install(args[1], args[2], args.Length > 3 ? args[3] : args[2]);
            if (args.Length == 2 && args[0] == "remove" && args[1].StartsWith("@"))
                return Remove(args[1].Substring(1));
            Console.Error.WriteLine("usage: devcon install <inf> <hwid> [friendly name] | devcon remove @<instance id>");
            return 3;
        }

        /// <summary>
        /// Creates the node at the lowest free instance number. The service is named after the inf.
        /// </summary>
        static int Install(string inf, string hwid, string friendlyName)
        {
            using (RegistryKey nodes = Registry.LocalMachine.CreateSubKey(EnumKey))
            {
                int instance = 0;
                while (Array.IndexOf(nodes.GetSubKeyNames(), String.Format("{0:D4}", instance)) >= 0)
                    instance++;
                using (RegistryKey node = nodes.CreateSubKey(String.Format("{0:D4}", instance)))
                {
                    // The inf is never read here: only these registry values are written, whereas
                    // the real devcon installs the driver the inf describes.
                    node.SetValue("HardwareID", new string[] { hwid }, RegistryValueKind.MultiString);
                    node.SetValue("FriendlyName", friendlyName);
                    node.SetValue("Service", Path.GetFileNameWithoutExtension(inf));
                    node.SetValue("Status", "OK");
                }
                Console.WriteLine(@"{0}\{1:D4}", Enumerator, instance);
            }
            return 0;
        }

        static int Remove(string id)
        {
            string number = id.Substring(id.LastIndexOf('\\') + 1);
            using (RegistryKey nodes = Registry.LocalMachine.CreateSubKey(EnumKey))
            {
                if (!id.StartsWith(Enumerator + @"\", StringComparison.OrdinalIgnoreCase) || nodes.OpenSubKey(number) == null)
                {
                    Console.WriteLine("No devices were removed.");
                    return 2;
                }
                nodes.DeleteSubKeyTree(number);
            }
            Console.WriteLine(@"{0}\{1}: Removed", Enumerator, number);
            Console.WriteLine("1 device(s) were removed.");
            return 0;
        }
    }
}
