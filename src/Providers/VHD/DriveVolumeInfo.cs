/*
 * Describes one backed-up volume: drive letter, label, volume GUID, logical path (such as a VHD
 * file path) and optional device info. The properties are virtual so subclasses such as the
 * delayed host volume can override them. CombineInformation fills gaps from another description
 * through DataMerger. DataIsComplete tells callers whether more sources are needed, and ToString
 * and MountedVolumeLabel build display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelmeVio.IO;
using WelmeVio.Settings;
using WelmeVio.Globalization;
using WelmeVio.Functional;

namespace MountToolLib.Providers.VHD
{
    [Serializable]
    [ClassSetting(ClassSectionType.All)]
    public class DriveVolumeInfo:SettingsBase, IComparable
    {
        /// <summary>
        /// Upper bound on the MountedVolumeLabel length; longer labels are cut.
        /// </summary>
        public const int MAX_VOLUME_LABEL_LENGTH = 32;

        [Setting]
        private Guid volumeID;
        [Setting]
        private string volumeName;
        [Setting]
        private DriveLetter drive;
        [Setting]
        private string logicalPath;
        [Setting]
        private DriveDeviceInfo deviceInfo = null;

        public DriveVolumeInfo(DriveLetter Drive, string volumeName, Guid VolumeID, string LogicalPath)
            : base()
        {
            this.volumeName = volumeName;
            this.volumeID = VolumeID;
            this.drive = Drive;
            this.logicalPath = LogicalPath;
        }

        /// <summary>
        /// Describes a bare VHD with no drive letter, label or volume id, so DataIsComplete is
        /// false for it.
        /// </summary>
        public DriveVolumeInfo(string vhdPath)
            : base()
        {
            this.drive = DriveLetter.None;
            this.volumeName = "";
            this.volumeID = Guid.Empty;
            this.logicalPath = vhdPath;
        }

        public DriveVolumeInfo()
            : base()
        {
        }


        public DriveVolumeInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        #region Properties

        public virtual Guid VolumeID
        {
            get { return volumeID; }
        }

        public virtual string VolumeName
        {
            // A null name is reported as a single space, so callers such as CompareTo never get
            // null.
            get { return volumeName ?? " "; }
        }

        public virtual DriveLetter Drive
        {
            get { return drive; }
        }

        public virtual string LogicalPath
        {
            get { return logicalPath; }
            set { logicalPath = value; }
        }

        public virtual DriveDeviceInfo DeviceInfo
        {
            get { return deviceInfo; }
            set { deviceInfo = value; }
        }

        #endregion

        /// <summary>
        /// Goes through the Drive property, so subclasses that override Drive take part in the
        /// check.
        /// </summary>
        public virtual bool Matches(List<DriveLetter> driveList)
        {
            return driveList.Contains(Drive);
        }

        public virtual bool DataIsComplete
        {
            get { return DataCompleteCheck(); }
        }

        /// <summary>
        /// Reads the fields directly rather than the virtual properties. Complete means the name,
        /// drive and path are set, the id is not Guid.Empty and the path is not empty. An empty
        /// name still counts as complete.
        /// </summary>
        private bool DataCompleteCheck()
        {
            if(volumeName == null || drive == null || logicalPath == null)
            {
                return false;
            }

            if(volumeID == Guid.Empty || logicalPath == string.Empty)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drive letter and volume id keep the existing value when both sides have one and they
        /// differ, while name and logical path take the new value. A missing or empty value on
        /// either side is filled from the other.
        /// </summary>
        public void CombineInformation(DriveVolumeInfo NewData)
        {
            DataMerger merger = new DataMerger();

            // An empty existing guid counts as missing, so the new guid is taken in its place.
            string bestGuidString = merger.MergeStrings(volumeID == Guid.Empty ? null : volumeID.ToString(), NewData.VolumeID.ToString(), false);
            volumeID = new Guid( bestGuidString );

            // The letter is merged as a string and then read back from its first character.
            string bestDriveString = merger.MergeStrings(drive.Letter.ToString(), NewData.Drive.Letter.ToString(), false);

            drive = new DriveLetter( bestDriveString[0] );

            volumeName = merger.MergeStrings(volumeName, NewData.VolumeName, true);
            logicalPath = merger.MergeStrings(logicalPath, NewData.LogicalPath, true);
        }

        /// <summary>
        /// Gives the drive followed by the name in parentheses, or the name alone when there is no
        /// drive. It returns an empty string when neither is set.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (Drive != DriveLetter.None)
            {
                sb.AppendFormat("{0}", Drive);
            }

            if (!string.IsNullOrEmpty(volumeName))
            {
                if (sb.Length > 0)
                {
                    sb.AppendFormat(" ({0})", VolumeName);
                }
                else
                {
                    sb.AppendFormat("{0}", VolumeName);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Starts with "Mntd " and the drive, then adds a space and the name when one is set. For
        /// example, a drive with the name "Data" becomes "Mntd ", the drive's text, then " Data",
        /// cut to 32 characters if longer.
        /// </summary>
        public string MountedVolumeLabel
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Mntd {0}", Drive);

                if (!string.IsNullOrEmpty(volumeName))
                {
                    sb.AppendFormat(" {0}",VolumeName);
                }

                if (sb.Length > MAX_VOLUME_LABEL_LENGTH)
                {
                    return sb.ToString().Substring(0, MAX_VOLUME_LABEL_LENGTH);
                }

                return sb.ToString();
            }
        }

        #region IComparable Members

        /// <summary>
        /// An object that is not a DriveVolumeInfo gets -1. When either side has no drive, the
        /// order falls back to volume names.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is DriveVolumeInfo))
            {
                return -1;
            }

            DriveVolumeInfo other = obj as DriveVolumeInfo;

            if (this.Drive == null || other.Drive == null)
            {
                return this.VolumeName.CompareTo(other.VolumeName);
            }

            return Drive.Drive.CompareTo(other.Drive.Drive);
        }

        #endregion
    }
}
