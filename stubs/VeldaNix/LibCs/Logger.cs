// Replacement for the maker's VeldaNix.LibCs.Logger: console (stderr), file and RFC 3164 syslog (UDP) sinks.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Static logger; each sink writes the messages whose level is at or below its own level.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Levels, from silent to most verbose; IntToLevel maps 0..6 onto them in this order.
        /// </summary>
        public enum Level
        {
            None = 0,
            Fatal = 1,
            Error = 2,
            Warning = 3,
            INFO = 4,
            DEBUG = 5,
            Trace = 6
        }

        public static Level ConsoleLevel = Level.Warning;
        public static Level FileLogLevel = Level.None;
        public static Level SyslogLogLevel = Level.None;

        private static readonly object locker = new object();
        private static StreamWriter logFile;
        private static UdpClient syslogClient;
        private static IPEndPoint syslogServer;

        public static void Trace(string format, params object[] args) { Log(Level.Trace, format, args); }
        public static void Debug(string format, params object[] args) { Log(Level.DEBUG, format, args); }
        public static void Info(string format, params object[] args) { Log(Level.INFO, format, args); }
        public static void Warning(string format, params object[] args) { Log(Level.Warning, format, args); }
        public static void Error(string format, params object[] args) { Log(Level.Error, format, args); }
        public static void Fatal(string format, params object[] args) { Log(Level.Fatal, format, args); }

        /// <summary>
        /// Reads the console logging options: --verbose[=N] and --quiet.
        /// </summary>
        public static void ReadArgs(string[] args)
        {
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                string name = (eq < 0) ? arg : arg.Substring(0, eq);
                int n;
                if (name == "--verbose")
                    ConsoleLevel = (eq >= 0 && int.TryParse(arg.Substring(eq + 1), out n)) ? IntToLevel(n) : Level.Trace;
                else if (name == "--quiet")
                    ConsoleLevel = Level.None;
            }
        }

        /// <summary>
        /// Appends the messages up to the given level to the file; when dated, the file name gets
        /// "-yyyyMMdd" before its extension.
        /// </summary>
        public static void OpenLogFile(Level level, string fileName, bool dated)
        {
            if (dated)
                fileName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)),
                    String.Format("{0}-{1:yyyyMMdd}{2}", Path.GetFileNameWithoutExtension(fileName), DateTime.Now, Path.GetExtension(fileName)));
            lock (locker)
            {
                try
                {
                    if (logFile != null)
                        logFile.Dispose();
                    FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    logFile = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true };
                    FileLogLevel = level;
                }
                catch (Exception e)
                {
                    logFile = null;
                    Console.Error.WriteLine("Logger: cannot open {0}: {1}", fileName, e.Message);
                }
            }
        }

        /// <summary>
        /// Sends the messages up to the given level as RFC 3164 datagrams over UDP to that one server
        /// (the only transport of this replacement, whatever tcp says).
        /// </summary>
        public static void OpenSysLog(Level level, string server, int port, bool tcp)
        {
            lock (locker)
            {
                try
                {
                    IPAddress address;
                    if (!IPAddress.TryParse(server, out address))
                        address = Array.Find(Dns.GetHostAddresses(server), a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (syslogClient == null)
                        syslogClient = new UdpClient(AddressFamily.InterNetwork);
                    syslogServer = new IPEndPoint(address, port);
                    SyslogLogLevel = level;
                }
                catch (Exception e)
                {
                    syslogServer = null;
                    Console.Error.WriteLine("Logger: cannot use syslog server {0}: {1}", server, e.Message);
                }
            }
        }

        /// <summary>
        /// 0 None, 1 Fatal, 2 Error, 3 Warning, 4 INFO, 5 DEBUG, 6 and above Trace.
        /// </summary>
        public static Level IntToLevel(int value)
        {
            if (value <= 0)
                return Level.None;
            if (value >= (int)Level.Trace)
                return Level.Trace;
            return (Level)value;
        }

        /// <summary>
        /// A number (see IntToLevel) or a level name in any case; anything else gives INFO.
        /// </summary>
        public static Level StringToLevel(string value)
        {
            int n;
            Level level;
            if (value == null)
                return Level.INFO;
            if (int.TryParse(value, out n))
                return IntToLevel(n);
            if (Enum.TryParse(value, true, out level))
                return level;
            return Level.INFO;
        }

        private static void Log(Level level, string format, object[] args)
        {
            string message = (args == null || args.Length == 0) ? format : String.Format(format, args);
            DateTime now = DateTime.Now;
            lock (locker)
            {
                if (level <= ConsoleLevel)
                    Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", now, level, message);
                if (logFile != null && level <= FileLogLevel)
                    logFile.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", now, level, message);
                if (syslogServer != null && level <= SyslogLogLevel)
                    SendSyslog(level, now, message);
            }
        }

        private static void SendSyslog(Level level, DateTime now, string message)
        {
            // Facility user (1); severities: Fatal crit(2), Error err(3), Warning warning(4), INFO info(6), others debug(7).
            int[] severities = { 7, 2, 3, 4, 6, 7, 7 };
            string tag = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().GetName().Name : "VeldaNix";
            string line = String.Format(CultureInfo.InvariantCulture, "<{0}>{1:MMM} {2,2} {1:HH:mm:ss} {3} {4}: {5}",
                8 + severities[(int)level], now, now.Day, Environment.MachineName, tag, message);
            byte[] data = Encoding.UTF8.GetBytes(line);
            try
            {
                syslogClient.Send(data, Math.Min(data.Length, 1024), syslogServer);
            }
            catch (Exception)
            {
            }
        }
    }
}
