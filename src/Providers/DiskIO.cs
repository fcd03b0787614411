namespace MountToolLib.Providers
{
    using System.Collections.Generic;
    using WelmeVio.IO;
    using System.Diagnostics;

    public class DiskIO
    {

        #region NetUse Methods
        /// <summary>
        /// Gets a list of the network drives that are mapped on this machine.
        /// </summary>
        /// <returns>A collection of the network drives mapped to this machine.</returns>
        public static List<DriveLetter> GetNetworkDrives()
        {
            List<DriveLetter> drives = new List<DriveLetter>();
            // The net use output is split on every colon, so a piece ending in a space and one
            // letter is the text just before a drive colon.
            string[] netUses = GetNetUse().Split(new char[] { ':' });

            foreach (string s in netUses)
            {
                // A piece whose last space is the second-last character ends in a single-letter
                // token, which is taken as the drive letter. For example, "OK           Z" gives
                // Z.
                if (s.LastIndexOf(" ") == s.Length - 2)
                {
                    drives.Add(new DriveLetter(s[s.Length - 1]));
                }
            }

            return drives;
        }

        /// <summary>
        /// Uses shell to execute "Net use" and get some text back.
        /// </summary>
        /// <returns>A string collection of the network drives mapped to this machine.</returns>
        private static string GetNetUse()
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo("Net", "Use");
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // Standard output is read to the end before waiting for exit, so the child process
            // cannot block on a full output pipe.
            string output = process.StandardOutput.ReadToEnd();

            process.WaitForExit();
            process.Dispose();

            return output;
        }
        #endregion // NetUse
    }
}
