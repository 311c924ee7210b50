/*
 * Command-line tool that turns action words and options into static fields and then runs the
 * requested actions in a fixed order. Main lets ParseArgs fill `_actions_to_do` and the option
 * fields, and relaunches itself elevated for driver install or uninstall. It then does the scan,
 * the driver check, the driver install or uninstall, bridge run/stop, the daemon list, resume and
 * suspend, and a final pause. Run and Stop call ParseArgs again on their own argument arrays, so
 * they reuse and overwrite the same static option fields. Resume and suspend rebuild those arrays
 * from daemon lines read through DevconInstaller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using System.Windows.Forms;

using DrariLioBridge.Driver;
using DrariLioBridge;


using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

namespace DrariLioBridgeTool
{
    /// <summary>
    /// All state is static except for the Run and Stop entry points. Main creates a fresh instance
    /// only to call them, and the instance carries no fields of its own.
    /// </summary>
    class Program
    {
        /// <summary>
        /// These are Main's exit codes. Uninstall paths can return a driver error reason instead,
        /// and run returns the value of TCP.Start, so an exit code can come from either source and
        /// the ranges can overlap.
        /// </summary>
        const int ERROR_NO_ERROR = 0;
        const int ERROR_PARSE_ERROR = 1;
        const int ERROR_READER_ERROR = 2;
        const int ERROR_CARD_ERROR = 3;
        const int ERROR_DRIVER_ERROR = 4;
        const int ERROR_REGISTRY_ERROR = 5;
        const int ERROR_ELEVATED_ERROR = 6;

        /// <summary>
        /// ParseArgs fills these option values from --device-name, --slot-names, --instance,
        /// --time, --device, --auth-mode and --auth-key. A later ParseArgs call overwrites only the
        /// options present in its own arguments.
        /// </summary>
        static string _deviceName;
        static string _slotNames;
        static string _instanceId;
        static int _timeOut;
        static string _macAddress;
        static string _auth_mode;
        static string _auth_key;
        /// <summary>
        /// This is the process name that GetProcessesByName matches against and that launch_daemon
        /// starts.
        /// </summary>
        static string _scDaemon = "DrariLioTray";

        /// <summary>
        /// `_all` is set by --all and never cleared. Because it is static, once set it also steers
        /// every later Stop call in the same process.
        /// </summary>
        static bool _all = false;
        static bool _elevated = false;

        /// <summary>
        /// Each member is a distinct bit, so several action words can be ORed together. Main tests
        /// each one with `(flags &amp; bit) == bit`.
        /// </summary>
        [Flags]
        public enum ActionToDo
        {
            actNone = 0x0001,
            actInstallDriver = 0x0002,
            actUnInstallDriver = 0x0004,
            actListDriver = 0x0008,
            actSetAddress = 0x0010,
            actPause = 0x0020,
            actQuiet = 0x0040,
            actListBle = 0x0080,
            actStartAppBle = 0x0100,
            actStopAppBle = 0x0200,
            actListAppBle = 0x0400,
            actResumeAppBle = 0x0800,
            actSuspendAppBle = 0x1000
        }

        /// <summary>
        /// ParseArgs stores action words in `Actions`, up to this count.
        /// </summary>
        const int MAX_ACTION_COUNTER = 10;
        static string[] Actions = new string[MAX_ACTION_COUNTER];
        /// <summary>
        /// `_actions_to_do` starts at zero and only ever gains bits through `|=`. A second
        /// ParseArgs call therefore adds to the earlier actions and never removes any.
        /// </summary>
        static ActionToDo _actions_to_do = 0;

        const string Progname = "DrariLioBleBridge";

        static Barrier ble_scan_barrier = new Barrier(0);
        
        /// <summary>
        /// Main runs in a single-threaded apartment, which Windows Forms code such as MessageBox
        /// expects.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            SystemConsole.ReadArgs(args);
            Logger.ReadArgs(args);

            // The title is built from the assembly's company, product and version attributes,
            // which Application exposes.
            Console.Title = string.Format("{0} {1} v.{2}",
                                           Application.CompanyName,
                                           Application.ProductName,
                                           Application.ProductVersion);
           

            /* Initialize value */
            _deviceName = "";
            _slotNames = "";
            _instanceId = "";
            _elevated = false;
            

            // With no arguments, ParseArgs is skipped and `_actions_to_do` stays 0. Every action
            // test below then fails, and Main returns ERROR_NO_ERROR.
            if (args.Length != 0) /* If exists extra argument */
            {
                if (ParseArgs(args) == false)
                    return ERROR_PARSE_ERROR;

                // Only driver install and uninstall need elevation. The check runs after parsing,
                // so a syntax error exits before any relaunch is attempted.
                if (((_actions_to_do & ActionToDo.actInstallDriver) == ActionToDo.actInstallDriver) || ((_actions_to_do & ActionToDo.actUnInstallDriver) == ActionToDo.actUnInstallDriver))
                {
                    // Each argument is wrapped in quotes so that values with spaces reach the
                    // elevated copy as single arguments. For example, `--slot-names=Slot 0|Slot 1`
                    // stays one argument.
                    string[] newargs = new string[args.Length];
                    for (int i = 0; i < args.Length; i++)
                        newargs[i] = "\"" + args[i] + "\"";
                    bool elevated;
                    // When the call returns true, this process goes on to do the work itself. When
                    // it returns false but `elevated` is set, the log treats that as a successful
                    // handover to the elevated process, and this caller exits with 0.
                    if (!Uac.RunElevated(newargs, out elevated))
                    {
                        if (elevated)
                        {
                            Logger.Info("Elevation OK, exiting caller process");
                            return ERROR_NO_ERROR;
                        }

                        Logger.Fatal("Elevation failed, exiting");
                        return ERROR_ELEVATED_ERROR;
                    }

                }
                
                // Quiet is applied after all options are parsed. It therefore overrides --verbose
                // whichever comes first on the command line.
                if ((_actions_to_do & ActionToDo.actQuiet) == ActionToDo.actQuiet)
                {
                    Logger.ConsoleLevel = Logger.Level.None;
                }
            }

            // The scan waits 3000 ms; on failure the out value printed as the error code is the
            // error_reason returned by TCP.Scan.
            if ((_actions_to_do & ActionToDo.actListBle) == ActionToDo.actListBle)
            {
                Console.WriteLine("Looking for TCP devices, please wait 3s...");
                DrariLioBridge.Common.Nddu.Device[] devices;
                uint error_reason;
                // `devices` is read only on success.
                if (TCP.Scan(3000, out devices, out error_reason) == false)
                {
                    Console.WriteLine("Scan failed, error {0}", error_reason);
                }
                else
                {
                    Console.WriteLine("{0} device(s) found", devices.Length);
                    foreach (DrariLioBridge.Common.Nddu.Device device in devices)
                    {
                        // Devices missing an address or type are not printed, but the count line
                        // above still includes them. Each printed line has the form
                        // ip@mac@type@dhcp.
                        if (device.Ipv4Address != null && device.MacAddress != null && device.Type != null)
                        {
                            Console.WriteLine("{0}@{1}@{2}@{3}", device.Ipv4Address, device.MacAddress, device.Type,device.SupportsDhcp);
                        }
                    }
                }
            }

            // driver-check runs before the install and uninstall steps and can end Main early.
            if ((_actions_to_do & ActionToDo.actListDriver) == ActionToDo.actListDriver)
            {

                uint instance = 99;
                string dev_name;
                string[] slots;

                // With no --instance, the driver names from the registry are printed instead of
                // checking one instance.
                if (_instanceId == null || _instanceId.Length == 0)
                {
                    Logger.Warning("Instance is null or empty, so list all existing");
                    List<string> drivers = new List<string>();
                    DevconInstaller.Get_Driver_List_From_Registry(DevconInstaller.eDriverType.TCP, drivers);

                    if (drivers.Count == 0)
                    {
                        Logger.Error("No driver available.");
                    }
                    else
                    {
                        foreach (string value in drivers)
                        {
                            Console.WriteLine("{0}", value);
                        }
                    }
                    // This branch returns ERROR_READER_ERROR even when drivers were listed, so
                    // every later action in the same command is skipped.
                    return ERROR_READER_ERROR;
                }
                else
                {
                    // A negative or non-numeric value does not parse as uint.
                    if (uint.TryParse(_instanceId, out instance) == false)
                    {
                        Logger.Error("Instance is not an uint");
                        return ERROR_READER_ERROR;
                    }
                }

                // `slots` is enumerated only when the driver is reported installed.
                if (TCP.IsDriverInstalled(instance, out dev_name, out slots))
                {
                    Console.WriteLine("Driver is installed at instance number={0}", instance);
                    Console.WriteLine("\tDeviceName={0}", dev_name);
                    foreach (string slot in slots)
                    {
                        Console.WriteLine("\tSlot={0}", slot);
                    }
                }
                else
                {
                    Console.WriteLine("No driver installed at instance number={0}", instance);
                }

            }

            // Install and uninstall are exclusive: if both words are given, only install runs. A
            // failed install prints its error and does not return, so later actions still run.
            if ((_actions_to_do & ActionToDo.actInstallDriver) == ActionToDo.actInstallDriver)
            {
                /* Install the bridge as a PC/SC device */

                Logger.Info("Installing device {0}", _deviceName);

                if (_deviceName == null || _deviceName.Length == 0)
                {
                    Logger.Error("Device Name is null or empty");
                    return ERROR_READER_ERROR;
                }

                if (_slotNames == null || _slotNames.Length == 0)
                {
                    Logger.Error("Slot name is null or empty");
                    return ERROR_READER_ERROR;
                }

                // One or more `|` characters separate slot names. For example, "A||B" gives the
                // two names "A" and "B".
                string[] slot_names = System.Text.RegularExpressions.Regex.Split(_slotNames, "[|]+");

                Console.WriteLine("Installing the PC/SC driver, please wait...");
                uint instance;
                uint error_reason;
                // `instance` receives the driver instance that was created, and `error_reason` is
                // printed on failure.
                if (TCP.DriverInstall(_deviceName, slot_names, out instance, out error_reason) == false)
                {
                    Console.WriteLine("Failed to install the PC/SC driver, error {0}", error_reason);
                }
                else
                {
                    Console.WriteLine("Success install driver instance {0}", instance);
                }
            }
            else if ((_actions_to_do & ActionToDo.actUnInstallDriver) == ActionToDo.actUnInstallDriver)
            {
                /* Remove the bridge from PC/SC devices list */

                Logger.Info("Removing Driver Instance {0}", _instanceId);

                // Without --all, one instance is removed and the program returns the driver's
                // error_reason as its exit code, so the later run/stop/check actions are
                // skipped.
                if (_all == false)
                {
                    if (_instanceId == null || _instanceId.Length == 0)
                    {
                        Logger.Error("Instance is null or empty");
                        return ERROR_READER_ERROR;
                    }
                    int instance = 99;
                    // Non-numeric input does not parse; a negative value is rejected here before
                    // the cast to uint.
                    if ((int.TryParse(_instanceId, out instance) == false) || (instance < 0))
                    {
                        Logger.Error("Instance is not an uint");
                        return ERROR_READER_ERROR;
                    }

                    Console.WriteLine("Removing the PC/SC driver, please wait...");
                    uint error_reason;
                    if (TCP.DriverUninstall((uint)instance, out error_reason) == false)
                    {
                        Console.WriteLine("Failed to remove the PC/SC driver, error {0}", error_reason);
                    }
                    else
                    {
                        Console.WriteLine("Success");
                    }
                    return (int)error_reason;


                }
                else
                {

                    // With --all, --instance is ignored and instances 0 to 9 are probed.
                    Console.WriteLine("Removing all PC/SC driver, please wait...");
                    // Only instances 0 to 9 are probed. An uninstalled index is skipped silently.
                    for (uint index = 0; index < 10; index++)
                    {
                        string dev_name;
                        string[] slots;
                        if (TCP.IsDriverInstalled(index, out dev_name, out slots))
                        {
                            Console.WriteLine("\tDeviceName={0}", dev_name);
                            uint error_reason;
                            if (TCP.DriverUninstall(index, out error_reason) == false)
                            {
                                Console.WriteLine("Failed to remove the PC/SC driver, error {0}", error_reason);
                                // The loop stops at the first failed removal, leaving any higher
                                // instances installed, and that failure's reason becomes the exit
                                // code.
                                return (int)error_reason;
                            }
                            else
                            {
                                Console.WriteLine("Success");
                            }

                        }
                    }
                    return ERROR_NO_ERROR;
                }
            }

            /* and, after driver actions specific tasks */

            if ((_actions_to_do & ActionToDo.actStartAppBle) == ActionToDo.actStartAppBle)
            {
                Program bridge = new Program();
                return bridge.Run(args);
            }

            if ((_actions_to_do & ActionToDo.actStopAppBle) == ActionToDo.actStopAppBle)
            {
                Program bridge = new Program();
                return bridge.Stop(args);
            }

            // check, resume and suspend do not return, so they can be combined and run in this
            // order.
            if ((_actions_to_do & ActionToDo.actListAppBle) == ActionToDo.actListAppBle)
            {
                retrieve_task_informations(null);
            }

            // Resume starts each registered bridge inside this process, one after another, and
            // ignores each Run result.
            if ((_actions_to_do & ActionToDo.actResumeAppBle) == ActionToDo.actResumeAppBle)
            {
                retrieve_task_to_start();
            }

            if ((_actions_to_do & ActionToDo.actSuspendAppBle) == ActionToDo.actSuspendAppBle)
            {
                retrieve_task_to_suspend();
            }

            if ((_actions_to_do & ActionToDo.actPause) == ActionToDo.actPause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }

            return ERROR_NO_ERROR;
        }

        /// <summary>
        /// Prints each registered daemon line whose fourth '@' field equals the id of a running
        /// process named `_scDaemon`.
        /// </summary>
        public static void retrieve_task_informations(string addr_to_get)
        {
            

            /* retrieve process with the given name */
            Process[] daemons = Process.GetProcessesByName(_scDaemon);
            // If no daemon process runs, nothing from the registry is printed.
            if (daemons.Length == 0)
            {
                Logger.Error("No BT daemon running");
                return;
            }

            Logger.Info("List of running daemon");

            try
            {
                List<string> devices = new List<string>();
                // Each entry is a line of '@'-separated fields. Field 0 is used as the device
                // address, field 1 holds the driver instance after its last '#', and field 3 is
                // compared with a process id.
                DevconInstaller.Get_Processes_List_From_Registry(devices);

                foreach (string line in devices)
                {
                   // A line with fewer than four fields makes the index below throw. The catch
                   // then logs the error and stops listing the remaining lines.
                   string[] dev_parameters = System.Text.RegularExpressions.Regex.Split(line, "[@]+");
                    foreach (Process proc in daemons)
                    {
                        // The comparison is against the id as decimal text. For example, field
                        // "4120" matches a process with Id 4120.
                        if (dev_parameters[3].Equals(proc.Id.ToString()))
                        {
                                Console.WriteLine("{0}", line);

                        }
                    }    
                }
            }
            catch (Exception e)
            {
                Logger.Error("Fails to read process list file : " + e.Message);
                return;
            }

        }

        /// <summary>
        /// Rebuilds a `--device=&lt;field 0&gt; --instance=&lt;n&gt; run` argument array for each
        /// registered line and passes it to Run.
        /// </summary>
        public static void retrieve_task_to_start()
        {

            Logger.Info("List registered daemon");
            try
            {
                List<string> devices = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(devices);

                foreach (string line in devices)
                {
                    // Unlike check, this ignores whether a daemon is already running for the line.
                    string[] dev_parameters = System.Text.RegularExpressions.Regex.Split(line, "[@]+");

                    string[] cmd_str = new string[3];
                    cmd_str[2] = "run";
                    cmd_str[0] = String.Format("--device={0}", dev_parameters[0]);
                    // For a field 1 of "ROOT#SMARTCARDREADER#2", the text after the last '#' is
                    // "2", which gives `--instance=2`. Lines without '#' are skipped.
                    int find = dev_parameters[1].LastIndexOf('#');
                    if (find != -1)
                    {
                        find++;
                        // A non-numeric tail makes Int32.Parse throw. The catch then ends
                        // processing of all remaining lines.
                        find = Int32.Parse(dev_parameters[1].Substring(find));
                        cmd_str[1] = String.Format("--instance={0}", find);

                        Console.WriteLine("Resume {0} {1}", cmd_str[0], cmd_str[1]);
                        Program bridge = new Program();
                        // Run re-enters ParseArgs with this array, replacing `_macAddress` and
                        // `_instanceId` for each line. Options not in the array, such as the auth
                        // key, keep their earlier values.
                        bridge.Run(cmd_str);

                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Fails to read process list file : " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Same line parsing as retrieve_task_to_start, but each rebuilt array ends in "stop" and
        /// goes to Stop.
        /// </summary>
        public static void retrieve_task_to_suspend()
        {

            Logger.Info("List registered daemon");
            try
            {
                List<string> devices = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(devices);

                foreach (string line in devices)
                {
                    string[] dev_parameters = System.Text.RegularExpressions.Regex.Split(line, "[@]+");
                    string[] cmd_str = new string[3];
                    cmd_str[2] = "stop";
                    cmd_str[0] = String.Format("--device={0}", dev_parameters[0]);
                    // Only lines whose field 1 contains '#' are stopped.
                    int find = dev_parameters[1].LastIndexOf('#');
                    if (find != -1)
                    {
                        find++;
                        find = Int32.Parse(dev_parameters[1].Substring(find));
                        cmd_str[1] = String.Format("--instance={0}", find);

                        Console.WriteLine("Stop {0} {1}", cmd_str[0], cmd_str[1]);
                        Program bridge = new Program();
                        // If --all was given earlier in this process, `_all` is still true, so
                        // each call takes Stop's stop-everything path instead of stopping just
                        // this line.
                        bridge.Stop(cmd_str);
                        
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Fails to read process list file : " + e.Message);
                return;
            }
        }
        /// <summary>
        /// Prints the banner in cyan, then resets the foreground colour to white for the text that
        /// follows.
        /// </summary>
        static void Banner()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(" _____         _         _____         _____     _   _         _____         _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___| __  |___|_|_| |___ ___|_   _|___ ___| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| __ -|  _| | . | . | -_| | | | . | . | |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |_____|_| |_|___|_  |___| |_| |___|___|_|");
            Console.WriteLine("      |_|           |___|                             |___|                    ");

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine();
        }

        /// <summary>
        /// The version comes from the assembly name, so it matches the built assembly rather than a
        /// fixed string.
        /// </summary>
        static void Help()
        {
            Banner();

            Console.ForegroundColor = ConsoleColor.DarkGreen;

            // Help only prints. It returns no code of its own.
            var name = typeof(Program).Assembly.GetName();
            var version = name.Version;

            Console.WriteLine("This is version {0} of {1}.", version.ToString(), name.Name);
            Console.WriteLine("Copyright(c) 2000 - 2019 CONTOSO SAS");
            Console.WriteLine("FRANCE - www.vendor.example");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine("Usage:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("  DrariLioBleBridge [OPTIONS] <ACTION(S)>");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine("Enumerate the PC/SC Reader(s)");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("  DrariLioBleBridge --list-readers");
            Console.WriteLine();
            
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine("OPTIONS:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("  --device<BT Address>");
            Console.WriteLine("  --device-name=<DRIVER NAME>");
            Console.WriteLine("  --slot-names=<SLOT 0 NAME|SLOT1 NAME>");
            Console.WriteLine("  --instance=<0>");
            Console.WriteLine("  --time=<xxxx>");
            Console.WriteLine("  --quiet");
            Console.WriteLine("  --verbose");
            Console.WriteLine("  --all");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine("ACTIONS:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("  driver-install");
            Console.WriteLine("  driver-uninstall");
            Console.WriteLine("  driver-check");
            Console.WriteLine("  scan");
            Console.WriteLine("  run");
            Console.WriteLine("  stop");
            Console.WriteLine("  check");
            Console.WriteLine("  resume");
            Console.WriteLine("  suspend");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Starts `_scDaemon` as a separate hidden process with the given arguments joined by
        /// single spaces. Any start failure is printed rather than thrown.
        /// </summary>
        static void launch_daemon(string[] args)
        {
              /* start the TCP bridge */
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(_scDaemon);

                if (startInfo != null)
                {
                    // Joining with spaces does not re-quote, so an argument containing a space is
                    // split in two for the child process.
                    startInfo.Arguments = String.Join(" ", args);
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    Process.Start(startInfo);
                }
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /* This The main function for the command line interpreter, getopt() is hard
         * to convert in C#, so it's a bit rough. */
        static bool ParseArgs(string[] args)
        {
            int i;

            int action_counter = 0;
            // Every argument not starting with '-' counts as a word. A value given separately, as
            // in `--instance 2`, is also stored, and it is then ignored by the switch because it
            // matches no action.
            for (i = 0; i < args.Length; i++)
            {
                // Bare words are stored from index 0 on each call, but the array is never cleared.
                // Slots beyond the words written keep whatever an earlier call put there.
                if (!args[i].StartsWith("-"))
                {
                    // Only MAX_ACTION_COUNTER action words fit in Actions; the rest are dropped.
                    if (action_counter < MAX_ACTION_COUNTER)
                        Actions[action_counter++] = args[i];
                    else
                        break;
                }
            }

            /* Analysing each command */
            string Currentcmd = Actions[0];
            action_counter = 0;
            // The scan covers all slots and stops at none. Null slots are skipped.
            for (; action_counter < MAX_ACTION_COUNTER; action_counter++)
            {
                Currentcmd = Actions[action_counter];
                if (Currentcmd != null)
                {
                    // Matching is case-insensitive, so "RUN" and "Run" both select run. Unknown
                    // words are ignored.
                    switch (Currentcmd.ToLower())
                    {
                       
                        case "run":
                            _actions_to_do |= ActionToDo.actStartAppBle;
                            continue;
                        case "stop":
                            _actions_to_do |= ActionToDo.actStopAppBle;
                            continue;
                        case "check":
                            _actions_to_do |= ActionToDo.actListAppBle;
                            continue;
                        case "resume":
                            _actions_to_do |= ActionToDo.actResumeAppBle;
                            continue;
                        case "suspend":
                            _actions_to_do |= ActionToDo.actSuspendAppBle;
                            continue;
                        // The two driver words also set `_elevated`.
                        case "driver-install":
                            _actions_to_do |= ActionToDo.actInstallDriver;
                            _elevated = true;
                            continue;
                        case "driver-uninstall":
                            _actions_to_do |= ActionToDo.actUnInstallDriver;
                            _elevated = true;
                            continue;
                        case "driver-check":
                            _actions_to_do |= ActionToDo.actListDriver;
                            continue;
                        case "scan":
                            _actions_to_do |= ActionToDo.actListBle;
                            continue;
                        default:
                            continue;

                    }
                }
            }

            // `option` holds each character that Getopt returns, or -1 once the options are
            // exhausted.
            int option;
            string[] Version = { "", "", "" };
            // Each long option maps to the short character handled in the switch below. The third
            // argument is passed as null for all of them.
            var longopts = new List<LongOpt>{
                    new LongOpt("device-name", Argument.Required, null, 'n'),
                    new LongOpt("slot-names", Argument.Required, null, 's'),
                    new LongOpt("instance", Argument.Required, null, 'i'),
                    new LongOpt("time", Argument.Required, null, 't'),
                    new LongOpt("device", Argument.Required, null, 'd'),
                    new LongOpt("auth-mode", Argument.Required, null, 'm'),
                    new LongOpt("auth-key", Argument.Required, null, 'k'),
                    new LongOpt("all", Argument.Optional, null, 'a'),
                    new LongOpt("console", Argument.No, null, 'c'),
                    new LongOpt("verbose", Argument.Optional, null, 'v'),
                    new LongOpt("pause", Argument.No, null, 'p'),
                    new LongOpt("quiet", Argument.No, null, 'q'),
                    new LongOpt("help", Argument.No, null, 'h')
                };
            // In the short option string, a letter followed by ':' takes a value. For example, "-i
            // 2" sets the instance.
            Getopt getopt = new Getopt("DrariLioBridgeTool.exe", args, "n:s:i:t:d:m:k:acvpqh", longopts.ToArray());
            getopt.Opterr = true;
            // Getopt reads the whole argument array again, independent of the bare-word pass
            // above.
            while ((option = getopt.getopt()) != -1)
            {
                string optarg = getopt.Optarg;
                // A leading '=' is removed so that both `--instance=2` and a value reaching Optarg
                // as "=2" end up as "2".
                if ((optarg != null) && optarg.StartsWith("="))
                    optarg = optarg.Substring(1);

                switch (option)
                {
                    
                    // Without a number, verbose sets Trace. A number is mapped through
                    // Logger.IntToLevel.
                    case 'v': // --verbose

                        Logger.ConsoleLevel = Logger.Level.Trace;

                        int level;
                        // A non-numeric value keeps Trace.
                        if ((optarg != null) && int.TryParse(optarg, out level))
                            Logger.ConsoleLevel = Logger.IntToLevel(level);

                        break;
                    // Quiet only sets a flag here, and Main applies it after parsing.
                    case 'q': // --quiet
                        _actions_to_do |= ActionToDo.actQuiet;
                        break;
                    case 'p': // --pause
                        _actions_to_do |= ActionToDo.actPause;
                        break;
                    // Returning here skips any options after --help and the no-action check. With
                    // --help alone, Main finds no flags and exits with 0.
                    case 'h': // --help
                        Help();
                        return true;
                    case 'n': // --device-name
                        _deviceName = optarg;
                        break;
                    case 's': // --slot-names
                        _slotNames = optarg;
                        break;
                    case 'i': // --instance
                        _instanceId = optarg;
                        break;
                    // Giving no value at all also reaches the fallback of 300.
                    case 't': // --time
                        // A value that fails to parse gives 300.
                        if (int.TryParse(optarg, out _timeOut) == true)
                            break;
                        _timeOut = 300;
                        break;
                    case 'd': // --device            
                        _macAddress = optarg;
                        break;
                    case 'm': // auth-mode               
                        _auth_mode = optarg;
                        break;
                    case 'k': // --auth-key       
                        _auth_key = optarg;
                        break;
                    case 'a': // --all
                        _all = true;
                        break;
                    case 'c': // --console
                        break;
                    default:
                        Console.WriteLine("Syntax error. Try {0} --help for help.", "DrariLioBleBridge.exe");
                        return false;
                }
            }

            // Options like --pause or --quiet set flag bits, so either alone passes this check.
            if (_actions_to_do == 0)
            {
                Console.WriteLine("No action requested. Try {0} --help for help.", "DrariLioBleBridge.exe");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the process already runs elevated. A non-admin user gets an error
        /// box. Otherwise an elevated copy is started through the Uac instance and false is
        /// returned, whether or not that start succeeded.
        /// </summary>
        public bool RunElevated(string[] args)
        {
            Uac uac = new Uac();
            if (!uac.IsUserInAdminGroup())
            {
                MessageBox.Show("This application can be run only by Administrators.", "Access denied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // No relaunch happens when the process is already elevated.
            if (uac.IsRunAsAdmin())
                return true;

            try
            {
                // A failure to start elevated is reported in a message box rather than thrown.
                uac.RunAsAdmin(args);
            }
            catch
            {
                MessageBox.Show("This application must be run in (elevated) Administrator state, but it has failed to enter elevated state. Please check your system UAC configuration and policy.", "Elevation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }

        /// <summary>
        /// Rereads the given arguments into the shared static options and starts the bridge of
        /// that device and driver instance in this process; the supervisor thread keeps the
        /// process alive. Returns the code of TCP.Start.
        /// </summary>
        int Run(string[] args)
        {
            // `instance` stays 0 until TryParse succeeds.
            uint instance = 0x00;
            ParseArgs(args);
            // An absent --instance leaves `_instanceId` as "" from Main, which fails to parse and
            // returns ERROR_PARSE_ERROR.
            if (uint.TryParse(_instanceId, out instance) == false)
            {
                Logger.Error("Fails to parse instance ID");   
                return ERROR_PARSE_ERROR;
            }

            if (_macAddress == null || _macAddress.Length == 0)
            {
                Logger.Error("BlueTooth address is null");
                return ERROR_PARSE_ERROR;
            }

            // The TCP object is built for this instance and given the device address before it
            // starts. Authentication is configured only when an auth key was supplied.
            TCP bridge = new TCP(instance, null);
            bridge.SetDeviceAddr(_macAddress);
            if (_auth_key != null)
            {
                // Only the exact lowercase text "admin" selects Admin. Any other mode, or none,
                // gives User.
                TCP.AuthMode mode = (_auth_mode == "admin") ? TCP.AuthMode.Admin : TCP.AuthMode.User;
                // The key is read as hexadecimal text. For example, "0A1B" becomes the two bytes
                // 0x0A and 0x1B.
                bridge.SetDeviceAuth(mode, System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(_auth_key).Value);
            }

            return (int)bridge.Start();
        }

        /// <summary>
        /// With --all, every registered daemon whose second field contains ROOT#SMARTCARDREADER#
        /// followed by an unsigned number is stopped by instance and device address; otherwise the
        /// bridge of the given instance id and device address is stopped.
        /// </summary>
        int Stop(string[] args)
        {
            // ParseArgs reads this call's arguments into the same static fields that Main and Run
            // use.
            uint instance = 0;

            ParseArgs(args);


            // The --all path ignores --instance and --device and works only from the registered
            // daemon lines.
            if (_all == true)
            {
                List<string> devices = new List<string>();
                DevconInstaller.Get_Processes_List_From_Registry(devices);
                string instance_marker = "ROOT#SMARTCARDREADER#";
                foreach (string line in devices)
                {
                   
                    // Field 0 is used as the device address and field 1 as the driver identifier.
                    string[] dev_parameters = System.Text.RegularExpressions.Regex.Split(line, "[@]+");
                    if (dev_parameters[1].IndexOf(instance_marker) >= 0)
                    {
                        // For "ROOT#SMARTCARDREADER#3", the text after the marker is "3", so
                        // instance 3 is stopped. Lines whose tail is not an unsigned number are
                        // skipped.
                        if (uint.TryParse(dev_parameters[1].Substring(dev_parameters[1].IndexOf(instance_marker) + instance_marker.Length), out instance))
                        {
                            /* stopping current daemon. */
                            TCP bridge = new TCP(instance, null);
                            bridge.SetDeviceAddr(dev_parameters[0]);
                            bridge.Stop(false);
                        }
                    }
                }
            }
            else if (uint.TryParse(_instanceId, out instance))
            {
                // A missing address is only logged. The method still returns 0.
                if (_macAddress == null || _macAddress.Length == 0)
                {
                    Logger.Error("BlueTooth address is null");
                }
                else
                {
                    TCP bridge = new TCP(instance, null);
                    bridge.SetDeviceAddr(_macAddress);
                    bridge.Stop(false);
                }
            }
            else
            {
                Logger.Error("Fails to parse instance ID");
            }

            // Stop reports 0 in every case, including parse failures and missing addresses, so its
            // exit code does not show whether anything was stopped.
            return 0;   
        }
    }
}
