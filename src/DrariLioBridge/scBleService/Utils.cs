/*
 * Derives a text identifier from bytes or a string by hashing and Base64Url-encoding, and runs
 * external programs without shell or window, either capturing their standard output after exit or
 * returning right after launch.
 */
namespace scBleService
{
    using System.Diagnostics;
    using VeldaNix.LibCs;

    public class Utils
    {
        public static string ComputeId(byte[] data)
        {
            return StrUtils.Base64UrlEncode(MD5.Hash(data));
        }

        public static string ComputeId(string data)
        {
            return StrUtils.Base64UrlEncode(MD5.Hash(data));
        }       

        public static string ExecToString(string FileName, string Arguments = null)
        {
            Process process = null;
            process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.FileName = FileName;
            process.StartInfo.Arguments = Arguments;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // Output is read fully before WaitForExit, because waiting first could block once the
            // child fills the redirected output pipe.
            string ret = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            return ret;
        }

        public static void ExecDetached(string FileName, string Arguments = null)
        {
            Process process = null;
            process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = FileName;
            process.StartInfo.Arguments = Arguments;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Disposing releases only the local handle, so the started program keeps running and
            // its exit is never observed.
            process.Dispose();
        }
    }
}
