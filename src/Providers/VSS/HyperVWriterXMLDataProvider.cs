/*
 * Builds guest VHD backup information from Hyper-V writer metadata, which the constructor parses
 * at once from the given path. GetBackupInformation makes one entry per file group, combining the
 * group's cleaned caption, component name and file lists. It pairs each group with the guest
 * component data looked up by that component name, then sorts the entries.
 */
using MountToolLib.Providers.VHD;
using System;
using System.Collections.Generic;

namespace MountToolLib.Providers.VSS
{
    public class HyperVWriterXMLDataProvider : BaseVssWriterXMLDataProvider
    {
        public HyperVWriterXMLDataProvider(string DataPath) : base()
        {
            base.vssWriter = VSSWriter.HyperV;
            this.filePath = DataPath;
            ParseXMLMetaData();
        }

        public List<GuestVHDBackupInformation> GetBackupInformation(BackupComponentData componentMetadata)
        {
            List<GuestVHDBackupInformation> biAll = new List<GuestVHDBackupInformation>();
            GuestVHDBackupInformation bi = null;
            foreach (FileGroup fg in metaData.BackupLocationData.FileGroups)
            {
                // The Caption contains the \\.\GLOBALROOT device path which we don't actually need.
                // The ComponentName however is the GUID we need for later.
                bi = new GuestVHDBackupInformation(CleanMachineName(fg.Caption), fg.ComponentName, fg.FileLists, componentMetadata.GetGuestComponentData(fg.ComponentName));
                biAll.Add(bi);
            }
            biAll.Sort();
            return biAll;
        }

        /// <summary>
        /// Keeps only the text after the last backslash, so "a\b\VM1" gives "VM1". With no
        /// backslash, LastIndexOf returns -1 and the whole name is returned.
        /// </summary>
        public static string CleanMachineName(string nameToClean)
        {
            int startIndex = nameToClean.LastIndexOf(@"\");
            return nameToClean.Substring(startIndex + 1);
        }
    }
}
