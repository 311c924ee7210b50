/*
 * Parses the command line, then either edits auto-start registration, signals a running tray to
 * quit, or starts the tray itself. ParseArgs fills the static mode and option flags; the no_*
 * flags are public so other code can read them. RunTray holds a single-instance mutex, starts an
 * nddu Manager lookup, and blocks on a two-party barrier until the manager's scan-terminated
 * callback, OnTcpNdduEndInit, has stopped it. Only then does it open the named exit event and run
 * the tray form. StopTray, reached through the stop action in a separate launch, sets that same
 * named event.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using DrariLioBridge.Common.Nddu;
using scBleTray;

namespace scCcidTray
{
    /// <summary>
    /// Program entry point
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Chosen by ParseArgs from the action words; None makes Main call RunTray.
        /// </summary>
        private enum Mode
        {
            None,
            TrayInstall,
            TrayInstallGlobal,
            TrayUninstall,
            TrayUninstallGlobal,
            TrayStop
        }

        static Mode mode = Mode.None;
        static bool elevate = false;
        static bool pause = false;

        public static bool no_splash = false;
        public static bool no_exit_menu = false;
        public static bool no_exit_confirm = false;

        /// <summary>
        /// Both names are system-wide: the mutex name limits the tray to one instance, and the
        /// event name links StopTray in one process to the tray form in another.
        /// </summary>
        private const string MutexName = "scCcidTcpTrayRunning";
        private const string EventName = "scCcidTcpTrayExit";

        static Manager ndduManager = new Manager(3999,1000);

        /// <summary>
        /// Starts with zero participants; RunTray resets it to exactly two before the lookup.
        /// </summary>
        private static Barrier tcp_endinit_barrier = new Barrier(0);

        private const Int32 MAX_ACTION_COUNTER = 10;
        /// <summary>
        /// Receives up to MAX_ACTION_COUNTER non-option words from ParseArgs; slots that are not
        /// filled stay null.
        /// </summary>
        static String[] Actions = new String[MAX_ACTION_COUNTER];

        /// <summary>
        /// Program entry point
        /// </summary>
        /// 
        [STAThread]
        static void Main(string[] args)
        {
            DrariLioTrayConfig config = new DrariLioTrayConfig(false);

            SystemConsole.ReadArgs(args);
            Logger.ReadArgs(args);

            // Set before ParseArgs runs, so a --verbose option can still override this level.
            Logger.ConsoleLevel = Logger.Level.DEBUG;

            if (!ParseArgs(args))
            {
                Logger.Fatal("Invalid parameters, exiting");
                return;
            }

            if (elevate)
            {
                if (!Uac.RunElevated(args, false, true))
                {
                    Logger.Fatal("Elevation failed, exiting");
                    return;
                }
            }

            // Without administrator rights, a global mode skips its work and jumps straight to the
            // pause check.
            if ((mode == Mode.TrayInstallGlobal) || (mode == Mode.TrayUninstallGlobal))
            {
                Uac uac = new Uac();
                if (!uac.IsRunAsAdmin())
                {
                    Logger.Trace("Global changes must be performed with administrative priviledges.");
                    goto stop;
                }
            }

            switch (mode)
            {
                case Mode.TrayStop:
                    StopTray();
                    goto stop;

                case Mode.TrayInstall:
                    InstallTray(false);
                    goto stop;

                case Mode.TrayInstallGlobal:
                    InstallTray(true);
                    goto stop;

                case Mode.TrayUninstall:
                    UninstallTray(false);
                    goto stop;

                case Mode.TrayUninstallGlobal:
                    UninstallTray(true);
                    goto stop;

                default:
                    RunTray();
                    break;
            }

        // Every non-run mode jumps here, and RunTray returns here once the form closes; with
        // --pause the console waits for a key before the process ends.
        stop:
            if (pause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Manager callback for the end of the scan: it stops the manager once and then releases
        /// the barrier that RunTray is blocked on.
        /// </summary>
        public static void OnTcpNdduEndInit()
        {
            try
            {
                if (ndduManager != null)
                {
                    ndduManager.Stop();
                    // Nulling the field makes any repeated callback skip Stop.
                    ndduManager = null;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("OnTcpScanTerminated {0}", ex.Message));
            }
            finally
            {
                // Placed in finally so the barrier is signalled even if Stop throws; otherwise
                // RunTray would stay blocked in its own SignalAndWait.
                tcp_endinit_barrier.SignalAndWait();
            }
         }

        static void RunTray()
        {
            // On failure the check runs once more after 100 ms, giving an instance that is exiting
            // time to release the mutex before this launch gives up.
            if (!AppUtils.IsSingleInstance(MutexName))
            {
                Thread.Sleep(100);

                if (!AppUtils.IsSingleInstance(MutexName))
                {
                    Logger.Fatal("Another instance of the DrariLio Tray is already running");
                    AppUtils.RestorePreviousInstance();
                    return;
                }
            }

            /* TCP New Driver */
            if (tcp_endinit_barrier.ParticipantsRemaining != 0)
                tcp_endinit_barrier.RemoveParticipants(tcp_endinit_barrier.ParticipantsRemaining);

            // Two participants: this thread and OnTcpNdduEndInit, so neither passes the barrier
            // until both have arrived.
            tcp_endinit_barrier.AddParticipant();
            tcp_endinit_barrier.AddParticipant();

            // The callback is attached before StartManager and Lookup, so a scan that ends at once
            // still reaches the barrier.
            ndduManager.OnNdduScanTerminated = new Manager.OnScanTerminatedCallback(OnTcpNdduEndInit);
            ndduManager.StartManager();

            ndduManager.Lookup();

            // Blocks until OnTcpNdduEndInit has stopped the manager and signalled too.
            tcp_endinit_barrier.SignalAndWait();


            EventWaitHandle globalExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EventName);
            // Clears any signalled state left on the named event, so the form does not see a stop
            // request at once.
            globalExitEvent.Reset();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Logger.Trace("Launching VeldaNix Tcp Tray");

                Application.Run(new DrariLioCcidTrayForm(globalExitEvent));

                Logger.Trace("VeldaNix Tcp Tray exited");
            }
            catch (Exception ex)
            {
                Logger.Trace("VeldaNix Bluetooth Tray exception " + ex.Message);
            }
            finally
            {
                Logger.Trace("VeldaNix Bluetooth Tray finally ");
                // Releasing the instance lets a later launch pass IsSingleInstance.
                AppUtils.ReleaseInstance();
            }
        }

        static void StopTray()
        {
            EventWaitHandle globalExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EventName);
            // Opens or creates the tray's named event and sets it; being manual-reset, it stays
            // set for the running form to observe.
            globalExitEvent.Set();
        }

        static void InstallTray(bool globals)
        {
            // Calls the registration with true and then with false, whatever the globals argument
            // is.
            AppUtils.RegisterForAutoStart(true);
            AppUtils.RegisterForAutoStart(false);
        }

        static void UninstallTray(bool globals)
        {
            AppUtils.UnregisterForAutoStart(true);
            AppUtils.UnregisterForAutoStart(false);
        }

        static void ShowHelp()
        {
            var assemblyName = typeof(Program).Assembly.GetName();
            Version version = assemblyName.Version;
            Console.WriteLine("This is version {0} of {1}.", version, assemblyName.Name);
            Console.WriteLine("Usage: {0} [action] [options]", "DrariLioTray.exe");
            Console.WriteLine("\taction could be either:");
            Console.WriteLine("\t\tinstall            Register the app. for auto-start (current user)");
            Console.WriteLine("\t\tuninstall          Unregister the app. from auto-start (current user)");
            Console.WriteLine("\t\tstop               Close the app.");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--elevate            User->Admin elevation");
            Console.WriteLine("\t\t--no-splash          Disable the splash screen");
            Console.WriteLine("\t\t--no-exit-menu       Disable the Exit entry in the menu");
            Console.WriteLine("\t\t--no-exit-confirm    Disable the confirmation prompt when exiting");
                  Console.WriteLine("\t\t--verbose [level]    Enable trace/debug output");
            Console.WriteLine("\t\t--console            Show the diagnostic console");
            Console.WriteLine("\t\t--pause              Keep the console open after exiting");

        }

        static bool ParseArgs(string[] args)
        {
            Int32 Nb_Actions = 0;

            // Collects non-option words in order and stops after MAX_ACTION_COUNTER of them.
            for (Int32 i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                {
                    if (Nb_Actions >= MAX_ACTION_COUNTER)
                        break; 

                    Actions[Nb_Actions++] = args[i];
                }
            }

            String sAction = Actions[0];

            // Scans all slots, so a later matching word wins: for "install stop", mode becomes
            // TrayInstall and then TrayStop. Null slots and unknown words leave mode unchanged.
            for (Nb_Actions = 0; Nb_Actions < MAX_ACTION_COUNTER; Nb_Actions++)
            {
                sAction = Actions[Nb_Actions];

                switch(sAction?.ToLower())
                {
                    case "install":
                        mode = Mode.TrayInstall;
                        break;
                    case "uninstall":
                        mode = Mode.TrayUninstall;
                        break;
                    case "stop":
                        mode = Mode.TrayStop;
                        break;
                }
            }

            Int32 c;
            List<LongOpt> opts = new List<LongOpt>();
            opts.Add(new LongOpt("elevate", Argument.No, null, 'e'));
            opts.Add(new LongOpt("no-splash", Argument.No, null, 'Q'));
            opts.Add(new LongOpt("no-exit-menu", Argument.No, null, 'X'));
            opts.Add(new LongOpt("no-exit-confirm", Argument.No, null, 'C'));
            opts.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            opts.Add(new LongOpt("console", Argument.No, null, 'c'));
            opts.Add(new LongOpt("pause", Argument.No, null, 'p'));
            opts.Add(new LongOpt("help", Argument.No, null, 'h'));

            Getopt go = new Getopt("DrariLioTray.exe", args, "eQXCvcph", opts.ToArray());
            go.Opterr = true;
            while ((c = go.getopt()) != -1)
            {
                String arg = go.Optarg;
                // An option value that begins with "=" has that sign removed, so "=3" is read as
                // "3".
                if ((arg != null) && (arg.StartsWith("=")))
                    arg = arg.Substring(1);

                switch (c)
                {
                    case 'v':
                        // --verbose with no level, or a level that does not parse as a number,
                        // sets Trace; a number is mapped through IntToLevel.
                        Logger.ConsoleLevel = Logger.Level.Trace;
                        int level;
                        if ((arg != null) && Int32.TryParse(arg, out level))
                            Logger.ConsoleLevel = Logger.IntToLevel(level);
                        break;

                    case 'e':
                        elevate = true;
                        break;

                    case 'p':
                        pause = true;
                        break;

                    case 'Q':
                        no_splash = true;
                        break;

                    case 'X':
                        no_exit_menu = true;
                        break;

                    case 'C':
                        no_exit_confirm = true;
                        break;

                    case '\x01':
                        Logger.OpenSysLog(Logger.Level.INFO, arg, 514, false);
                        break;

                    case '\x02':
                        Logger.OpenLogFile(Logger.Level.INFO, arg, false);
                        break;

                    case '\x03':
                        Logger.FileLogLevel = Logger.StringToLevel(arg);
                        Logger.SyslogLogLevel = Logger.StringToLevel(arg);
                        break;

                    // Returning false makes Main log the invalid-parameters message and exit after
                    // the help text.
                    case 'h':
                        ShowHelp();
                        return false;

                    // Accepted so it does not reach the default error branch; nothing more is done
                    // with it here.
                    case 'c':
                        break;

                    // Any other result from getopt ends parsing with false, so Main exits without
                    // running a mode.
                    default:
                        Console.WriteLine("Syntax error. Try {0} --help for help.", "DrariLioTray.exe");
                        return false;
                }
            }

            return true;
        }
    }
}
