/*
 * Reads ASR writer metadata and turns it into backup records. Setting DataPath in the constructor
 * resolves the folder and metadata file, and ParseXMLMetaData then loads the file into metaData.
 * GetBackupInformation keeps the "Volumes" file groups that name a drive letter and have an image
 * file in the folder. It returns a list with one record holding those drives, or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.VSS
{
    public class ASRWriterXMLDataProvider : BaseVssWriterXMLDataProvider, IFileBasedBackupInformationProvider
    {
        const string ATTRIBUTEVALUE_VOLUMES = "Volumes";
        const string DEFAULT_MACHINE_NAME = "";
        const string DEFAULT_DRIVE_NAME = "";

        #region Constructor

        public ASRWriterXMLDataProvider(string DataPath)
            : base()
        {
            // Must come before DataPath is set, because the DataPath setter searches the folder
            // using vssWriter.WriterId.
            vssWriter = VSSWriter.ASR;
            this.DataPath = DataPath;
            ParseXMLMetaData();
        }

        #endregion

        #region IFileBasedBackupInformationProvider members

        public List<VHDBackupInformation> GetBackupInformation()
        {
            List<VHDBackupInformation> informationList = new List<VHDBackupInformation>();
            // One record with an empty machine name collects the drives of all volumes.
            VHDBackupInformation backupInformation = new VHDBackupInformation(DEFAULT_MACHINE_NAME);

            string driveLetter;
            Guid volumeID;
            string volumeName;
            string imageFileName;

            foreach (FileGroup fileGroup in metaData.BackupLocationData.FileGroups)
            {
                if (fileGroup.LogicalPath == ATTRIBUTEVALUE_VOLUMES)
                {
                    // Takes the first letter-colon pair in the caption; groups without one are
                    // skipped.
                    driveLetter = ExtractDriveLetter(fileGroup.Caption);

                    if (driveLetter != string.Empty)
                    {
                        // The GUID comes from the braces in ComponentName; without braces it is
                        // Guid.Empty.
                        volumeID = ExtractVolumeGuid(fileGroup.ComponentName);
                        volumeName = DEFAULT_DRIVE_NAME;
                        imageFileName = GetImageFileName(volumeID);

                        // The image file is looked up in the folder by GUID, and volumes with no
                        // image are left out.
                        if (!string.IsNullOrEmpty(imageFileName))
                        {
                            backupInformation.Add(new DriveVolumeInfo(new WelmeVio.IO.DriveLetter(driveLetter[0]), volumeName, volumeID, imageFileName));
                        }
                    }
                }
            }

            // A record without any drives is not returned, so the list can be empty.
            if (backupInformation.HasDrives)
            {
                informationList.Add(backupInformation);
            }

            return informationList;
        }

        #endregion

        /// <summary>
        /// Example: "Local Disk (C:)" gives "C:". When nothing matches, Match yields an empty
        /// string, which the caller checks.
        /// </summary>
        string ExtractDriveLetter(string data)
        {
            Regex driveLetterRegex = new Regex(@"([A-Z]:)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            return driveLetterRegex.Match(data).ToString();
        }
    }
}
