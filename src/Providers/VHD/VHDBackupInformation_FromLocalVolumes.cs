/*
 * Matches volumes recorded in a machine's backup against volumes mounted on the current machine by
 * volume GUID, producing a drive entry for each match.
 */
using System;
using System.Collections.Generic;
using WelmeVio.IO;
using WelmeVio.Globalization;
using WelmeVio.Traverser;
using WelmeVio.Settings;
using WelmeVio.Functional;

using System.IO;

namespace MountToolLib.Providers.VHD
{
    public class VHDBackupInformation_FromLocalVolumes : VHDBackupInformation_XMLComponent
    {
        protected VHDBackupInformation_FromLocalVolumes(string computerName)
            : base(computerName)
        {
        }

        /// <summary>
        /// Only GUIDs present in both dictionaries produce an entry; the drive letter comes from
        /// the local side and the logical path from the host backup side.
        /// </summary>
        public static WelmeVio.Functional.Maybe<VHDBackupInformation_XMLComponent> Match(string ComputerName, string DevicePath)
        {
            Dictionary<Guid, WelmeVio.Traverser.Path> hostVolumes = VHDBackupHelper.GetHostVolumesAndVhds(ComputerName,DevicePath);
            Dictionary<Guid, DriveLetter> localVolumes = VHDBackupHelper.GetLocalVolumesAndDrives();

            VHDBackupInformation_FromLocalVolumes returnInfo = new VHDBackupInformation_FromLocalVolumes(ComputerName);

            foreach (Guid guid in hostVolumes.Keys)
            {
                if (localVolumes.ContainsKey(guid))
                {
                    DriveLetter driveLetter = localVolumes[guid];
                    string label = "";
                    // A label that can't be read is left empty instead of aborting the match.
                    try
                    {
                        label = Volume.GetVolumeLabel(driveLetter.Path);
                    }
                    catch 
                    {
                    }
                    string logicalPath = hostVolumes[guid].LogicalPath;

                    returnInfo.AddInfo(driveLetter, label, guid, logicalPath);
                }
            }
            // With no matches, null converted to Maybe is returned instead of an empty
            // description.
            if (returnInfo.HasDrives)
            {
                return returnInfo;
            }
            
            return (VHDBackupInformation_XMLComponent)null;
        }
    }
}
