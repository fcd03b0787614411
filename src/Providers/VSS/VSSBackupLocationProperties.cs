/*
 * Persisted record of one VSS shadow copy. The constructor copies the snapshot's creation time,
 * machine, original volume, device object and ID into setting fields, and the properties derive
 * everything else from those fields. FullDataPath joins the snapshot device path, the
 * WindowsImageBackup folder and the machine's short name, and HasImageFolder checks that this
 * directory exists. CurrentSourceDrive is resolved from the live mount points on each read, not
 * stored.
 */
using System;
using WelmeVio.IO;
using WelmeVio.Settings;
using WelmeVio.VSSInterop;
using WelmeVio.Traverser;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MountToolLib.Providers.VSS
{
	[ClassSettingAttribute(ClassSectionType.ClassStaticSection)]
	[Serializable()]
	public class VSSBackupLocationProperties : SettingsBase, IVSSBackupLocationProperties, IBackupLocationProperties
	{
	    [Setting]
		private DateTime creationTimestamp;
	    [Setting]
		private string originatingMachine;
        [Setting]
		private string originalVolumeName;
        [Setting]
		private string snapshotDeviceObject;
        [Setting]
		private Guid snapshotID;
		public const string IMAGING_BACKUP_DIR = "WindowsImageBackup";

		public VSSBackupLocationProperties(IVssSnapshotProperties properties)
		{
			this.creationTimestamp = properties.CreationTimestamp;
			this.originalVolumeName = properties.OriginalVolumeName;
			this.originatingMachine = properties.OriginatingMachine;
			this.snapshotDeviceObject = properties.SnapshotDeviceObject;
			this.snapshotID = properties.SnapshotId;
		}

        public VSSBackupLocationProperties(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public DriveLetter CurrentSourceDrive
        {
            // Looked up on each call from the volume's present mount points, so it follows a
            // changed drive letter and is null when the volume has no drive-root mount.
            get { return VSSSnapshotInformation.GetCurrentSourceDrive(this.originalVolumeName); }
        }

	    public string OriginalVolumeName {
			get { return originalVolumeName; }
		}

		public bool HasImageFolder
		{
			get { return new FilesystemTraverser(Path.FromString(this.FullDataPath)).DirectoryExists(); }
		}

		public DateTime RestorePoint
		{
			//Get:  This is the time in the system when this snapshot was taken... the time the backup was created.
			get { return this.creationTimestamp.ToLocalTime();}
		}

		public string OriginatingMachine
		{
			// Empty when no machine was recorded; otherwise the name up to its first dot, so
			// "pc1.corp.local" gives "pc1".
			get { return this.originatingMachine == null ? "" : CleanComputerName(this.originatingMachine); }
		}

		public string DeviceSnapshotPath
		{
			get { return this.snapshotDeviceObject == null ? "" : this.snapshotDeviceObject;}
		}

		public Guid VssSnapshotGuid
		{
			get { return this.snapshotID;}
		}
		
        public string BackupPath
		{
			get { return this.DeviceSnapshotPath; }
		}

		public string FullDataPath
		{
			get { return this.GetVHDBackupDirectory();}
		}

		/// <summary>
		/// Always true for this type.
		/// </summary>
		public bool IsVSSBackup
		{
			get{ return true; }
		}
        
        /// <summary>
        /// Cuts the machine name at its first dot, or keeps all of it when there is none. For
        /// example, device "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3" and machine
        /// "pc1.corp.local" give
        /// "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\WindowsImageBackup\pc1".
        /// </summary>
        private string GetVHDBackupDirectory()
		{
			string machineLongName = this.originatingMachine.ToString();
			string deviceSnapshotPath = this.snapshotDeviceObject.ToString();
			int nameLength = machineLongName.IndexOf(".");
			if(nameLength == -1)
			{
				nameLength = machineLongName.Length;
			}
			string shortName = machineLongName.Substring(0, nameLength);
			return deviceSnapshotPath + @"\" + IMAGING_BACKUP_DIR + @"\" + shortName;
		}

		private string CleanComputerName(string NameToClean)
		{
			int dot = NameToClean.IndexOf(".");
			if(dot > -1)
			{
				return NameToClean.Substring(0, dot);
			}
			return NameToClean;
		}
	}
}
