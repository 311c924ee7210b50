// Replacement for the maker's VeldaNix.LibCs.SystemConsole: on Windows --console allocates a console;
// here the program always has its terminal, so there is nothing to allocate.
using System;

namespace VeldaNix.LibCs
{
    public static class SystemConsole
    {
        /// <summary>
        /// Returns whether --console was given; no console needs to be allocated on this system.
        /// </summary>
        public static bool ReadArgs(string[] args)
        {
            return Array.IndexOf(args, "--console") >= 0;
        }
    }
}
