/*
 * Builds a last-resort result holding a single placeholder volume that lists every host VHD path
 * found for the machine and backup device, leaving the real volume details to be resolved later.
 * Populate creates a fresh instance on each call and returns it as a Maybe.
 */
using System.Collections.Generic;
using WelmeVio.IO;
using WelmeVio.Globalization;


namespace MountToolLib.Providers.VHD
{
    public class VHDBackupInformation_DelayedBruteForce : VHDBackupInformation_XMLComponent
    {
        protected VHDBackupInformation_DelayedBruteForce(string ComputerName, string DevicePath):base(ComputerName)
        {
            var hostVolumes =  VHDBackupHelper.GetHostVolumesAndVhds(ComputerName, DevicePath);
            var hostVhds=new List<string>();
            foreach (var vhdPath in hostVolumes.Values)
            {
                hostVhds.Add(vhdPath.LogicalPath);
            }

            DelayedHostDriveVolumeInfo info = new DelayedHostDriveVolumeInfo(hostVhds);

            this.Add(info);
        }
        
        public static WelmeVio.Functional.Maybe<VHDBackupInformation_XMLComponent> Populate(string ComputerName, string DevicePath)
        {
            return new VHDBackupInformation_DelayedBruteForce(ComputerName, DevicePath);
        }
    }
}
