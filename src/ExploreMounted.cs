using System;
using WelmeVio.HelperApplications;
using WelmeVio.Preferences;
using System.IO;
using System.Diagnostics;

namespace MountToolLib
{
    /// <summary>
    /// Opens a mounted path for the user, in CopyAssist if possible, otherwise in Explorer,
    /// otherwise in a command prompt.
    /// </summary>
    public class ExploreMounted
    {
        /// <summary>
        /// Method to browse the mounted paths.
        /// </summary>
        /// <param name="PathToBrowse">The path to browse, which is returned to the main routine at the start of the loop.</param>
		public void Browse(string PathToBrowse, bool openAsModalDialogue, System.Windows.Forms.IWin32Window owner)
		{			
			string OriginalSystemPath = Environment.SystemDirectory;
			string InstalledPath = BasicPreferences.GetInstance().InstallationPath;

			string CopyAssist = "CopyAssist.exe";
			string CopyAssistFQPath = Path.Combine(InstalledPath.TrimEnd('\\'), CopyAssist); 
						
			string Explorer = "explorer.exe";			

			string[] args = new string[] { PathToBrowse, "-novss", "-ba" };

			if(openAsModalDialogue) {
				// In modal mode the CopyAssist form is loaded in-process by type name, with no
				// file check. This fails if the CopyAssist assembly cannot be resolved.
				IHasMainForm mainFormProvider = (IHasMainForm)Activator.CreateInstance(Type.GetType("CopyAssist.MainFormProvider,CopyAssist"));
				mainFormProvider.GetMainForm(args).ShowDialog(owner);
		    }
			else {
				if (File.Exists(CopyAssistFQPath)) {
					// The path is quoted, ending in an escaped backslash, so that it stays one argument.
					args[0] = "\"" + PathToBrowse.TrimEnd('\\') + "\\\\\"";
					Process.Start(CopyAssistFQPath, string.Join(" ",args));					
				} else if ((File.Exists(Path.Combine(OriginalSystemPath, Explorer)) == true) || ((File.Exists(Path.Combine(Path.GetDirectoryName(OriginalSystemPath.TrimEnd('\\')), Explorer)) == true))) {
					Process.Start(Explorer, PathToBrowse);
				} else {					
					Process commandPrompt = new Process();
					commandPrompt.StartInfo.UseShellExecute = false;
					commandPrompt.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
					commandPrompt.StartInfo.FileName = "cmd ";
					commandPrompt.StartInfo.RedirectStandardOutput = false;
					// cmd /k changes into the quoted path, which ends in one backslash.
					string Arguments = "/k cd /d \"" + PathToBrowse.TrimEnd('\\') + "\\\"";
					commandPrompt.StartInfo.Arguments = Arguments;
					commandPrompt.Start();
				}
			}
		}
    }
}
