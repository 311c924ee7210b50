// Replacement for the maker's VeldaNix.LibCs.Windows.Uac: administrator here means root (effective uid 0);
// elevation starts the same program again through "sudo -n".
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows
{
    public class Uac
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        public bool IsRunAsAdmin()
        {
            return geteuid() == 0;
        }

        /// <summary>
        /// Root, or a member of a group allowed to become root (sudo, wheel, admin).
        /// </summary>
        public bool IsUserInAdminGroup()
        {
            if (IsRunAsAdmin())
                return true;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("id", "-Gn") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    string[] groups = p.StandardOutput.ReadToEnd().Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    p.WaitForExit();
                    return Array.Exists(groups, g => g == "sudo" || g == "wheel" || g == "admin");
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts this program again as root with the given arguments (joined by spaces, so the caller
        /// quotes them); throws when that cannot be done.
        /// </summary>
        public void RunAsAdmin(string[] args)
        {
            // sudo -n fails at once instead of asking for a password: check it first.
            using (Process check = Process.Start(new ProcessStartInfo("sudo", "-n true") { UseShellExecute = false }))
            {
                check.WaitForExit();
                if (check.ExitCode != 0)
                    throw new InvalidOperationException("sudo refused to elevate");
            }
            string program = String.Format("\"{0}\"", Assembly.GetEntryAssembly().Location);
            if (Type.GetType("Mono.Runtime") != null)
                program = String.Format("\"{0}\" {1}", Process.GetCurrentProcess().MainModule.FileName, program);
            Process.Start(new ProcessStartInfo("sudo", String.Format("-n {0} {1}", program, String.Join(" ", args))) { UseShellExecute = false });
        }

        /// <summary>
        /// True when already administrator (elevated is then true too); otherwise starts the elevated
        /// copy, sets elevated to whether it was started, and returns false.
        /// </summary>
        public static bool RunElevated(string[] args, out bool elevated)
        {
            Uac uac = new Uac();
            elevated = true;
            if (uac.IsRunAsAdmin())
                return true;
            try
            {
                uac.RunAsAdmin(args);
            }
            catch (Exception e)
            {
                Logger.Error("Elevation failed: {0}", e.Message);
                elevated = false;
            }
            return false;
        }

        /// <summary>
        /// As RunElevated(args, out elevated); showMessages reports a failure in a message box, and
        /// exitWhenStarted ends this process once the elevated copy is started.
        /// </summary>
        public static bool RunElevated(string[] args, bool showMessages, bool exitWhenStarted)
        {
            bool elevated;
            if (RunElevated(args, out elevated))
                return true;
            if (elevated && exitWhenStarted)
                Environment.Exit(0);
            if (!elevated && showMessages)
                MessageBox.Show("This application must be run as administrator, but it has failed to enter elevated state.", "Elevation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
