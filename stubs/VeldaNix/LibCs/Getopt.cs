// Replacement for the maker's VeldaNix.LibCs Getopt / LongOpt / Argument: GNU getopt_long rules.
using System;
using System.Collections.Generic;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Whether a long option takes an argument; Optional only accepts "--name=value".
    /// </summary>
    public enum Argument
    {
        No = 0,
        Required = 1,
        Optional = 2
    }

    /// <summary>
    /// One long option: its name, argument kind, and either a flag set to val or val returned by getopt.
    /// </summary>
    public class LongOpt
    {
        public string Name { get; private set; }
        public Argument HasArg { get; private set; }
        public StringBuilder Flag { get; private set; }
        public int Val { get; private set; }

        public LongOpt(string name, Argument hasArg, StringBuilder flag, int val)
        {
            Name = name;
            HasArg = hasArg;
            Flag = flag;
            Val = val;
        }
    }

    /// <summary>
    /// GNU getopt_long: short options ("ab:c::"), long options ("--name", "--name=value", "--name value"
    /// for Required, unique prefixes), "--" ends the options, non-options are permuted to the end of argv.
    /// getopt returns the option character (or the long option's val), '?' on an error, -1 at the end.
    /// </summary>
    public class Getopt
    {
        private readonly string progname;
        private readonly string[] argv;
        private readonly string optstring;
        private readonly LongOpt[] longopts;
        private int optind = 0;
        private int firstNonopt = 0;
        private int lastNonopt = 0;
        private string nextchar;

        public string Optarg { get; private set; }
        public bool Opterr { get; set; } = true;

        public Getopt(string progname, string[] argv, string optstring, LongOpt[] longopts)
        {
            this.progname = progname;
            this.argv = argv;
            // A '+' or '-' at the start of optstring, which GNU getopt reads as an ordering mode,
            // is an ordinary option character here, and non-options are always permuted.
            this.optstring = optstring ?? "";
            this.longopts = longopts ?? new LongOpt[0];
        }

        public int getopt()
        {
            Optarg = null;
            if (String.IsNullOrEmpty(nextchar))
            {
                if (lastNonopt > optind)
                    lastNonopt = optind;
                if (firstNonopt > optind)
                    firstNonopt = optind;
                if (firstNonopt != lastNonopt && lastNonopt != optind)
                    Exchange();
                else if (lastNonopt != optind)
                    firstNonopt = optind;
                while (optind < argv.Length && IsNonOption(argv[optind]))
                    optind++;
                lastNonopt = optind;

                if (optind != argv.Length && argv[optind] == "--")
                {
                    optind++;
                    if (firstNonopt != lastNonopt && lastNonopt != optind)
                        Exchange();
                    else if (firstNonopt == lastNonopt)
                        firstNonopt = optind;
                    lastNonopt = argv.Length;
                    optind = argv.Length;
                }
                if (optind == argv.Length)
                {
                    if (firstNonopt != lastNonopt)
                        optind = firstNonopt;
                    return -1;
                }
                if (argv[optind].StartsWith("--"))
                    return LongOption(argv[optind++].Substring(2));
                nextchar = argv[optind].Substring(1);
            }

            char c = nextchar[0];
            nextchar = nextchar.Substring(1);
            int pos = optstring.IndexOf(c);
            if (nextchar.Length == 0)
                optind++;
            if (pos < 0 || c == ':')
            {
                Error("invalid option -- '{0}'", c);
                return '?';
            }
            if (pos + 1 < optstring.Length && optstring[pos + 1] == ':')
            {
                bool optional = (pos + 2 < optstring.Length && optstring[pos + 2] == ':');
                if (nextchar.Length > 0)
                {
                    Optarg = nextchar;
                    optind++;
                }
                else if (!optional)
                {
                    if (optind == argv.Length)
                    {
                        // Unlike GNU getopt, a leading ':' in optstring silences neither this
                        // message nor the others; only Opterr does.
                        Error("option requires an argument -- '{0}'", c);
                        return optstring.StartsWith(":") ? ':' : '?';
                    }
                    Optarg = argv[optind++];
                }
                nextchar = null;
            }
            return c;
        }

        private int LongOption(string body)
        {
            int eq = body.IndexOf('=');
            string name = (eq < 0) ? body : body.Substring(0, eq);
            LongOpt found = Array.Find(longopts, o => o.Name == name);
            if (found == null)
            {
                List<LongOpt> matches = new List<LongOpt>(Array.FindAll(longopts, o => o.Name.StartsWith(name)));
                // GNU getopt_long accepts an abbreviation shared by options with the same argument
                // kind, flag and val, but here any second prefix match counts as ambiguous.
                if (matches.Count > 1)
                {
                    Error("option '--{0}' is ambiguous", name);
                    return '?';
                }
                if (matches.Count == 0)
                {
                    Error("unrecognized option '--{0}'", name);
                    return '?';
                }
                found = matches[0];
            }

            if (eq >= 0)
            {
                if (found.HasArg == Argument.No)
                {
                    Error("option '--{0}' doesn't allow an argument", found.Name);
                    return '?';
                }
                Optarg = body.Substring(eq + 1);
            }
            else if (found.HasArg == Argument.Required)
            {
                if (optind >= argv.Length)
                {
                    Error("option '--{0}' requires an argument", found.Name);
                    return optstring.StartsWith(":") ? ':' : '?';
                }
                Optarg = argv[optind++];
            }

            if (found.Flag != null)
            {
                found.Flag.Length = 0;
                found.Flag.Append(found.Val);
                return 0;
            }
            return found.Val;
        }

        private static bool IsNonOption(string arg)
        {
            return arg == null || arg.Length < 2 || arg[0] != '-';
        }

        /// <summary>
        /// Moves the non-options argv[firstNonopt..lastNonopt) after the options argv[lastNonopt..optind).
        /// </summary>
        private void Exchange()
        {
            string[] nonopts = new string[lastNonopt - firstNonopt];
            Array.Copy(argv, firstNonopt, nonopts, 0, nonopts.Length);
            Array.Copy(argv, lastNonopt, argv, firstNonopt, optind - lastNonopt);
            Array.Copy(nonopts, 0, argv, firstNonopt + optind - lastNonopt, nonopts.Length);
            firstNonopt += optind - lastNonopt;
            lastNonopt = optind;
        }

        private void Error(string format, object arg)
        {
            if (Opterr)
                Console.Error.WriteLine("{0}: {1}", progname, String.Format(format, arg));
        }
    }
}
