/*
 * Describes a backup made of a single VHD file, optionally tied to a VSS snapshot. When the GUID
 * constructor finds the snapshot, vssProps is set, and OriginatingMachine, DeviceSnapshotPath,
 * VssSnapshotGuid and FullDataPath are taken from it. Otherwise they fall back to a placeholder,
 * the VHD's directory or Guid.Empty. A missing VHD or snapshot is written to the log rather than
 * raised as an error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Security.Permissions;
using System.Runtime.Serialization;

using WelmeVio.Logging;
using WelmeVio.IO;
using WelmeVio.Traverser;
using WelmeVio.Replicator;
using WelmeVio.Settings;
using WelmeVio.VSSInterop;

using MountToolLib.Providers.VSS;

using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Providers.Network
{
    [Serializable]
    [ClassSetting(ClassSectionType.BackupProductSetting)]
    public class SingleVHDBackupProperties : SettingsBase, IVSSBackupLocationProperties, IBackupLocationProperties
    {
        #region Class setting properties
        [Setting]
        private string vhdPath;

        [Setting]
        private DateTime restorePoint;

        [Setting]
        private VSSBackupLocationProperties vssProps;
        #endregion

        public SingleVHDBackupProperties(string vhdPath)
        {
            this.vhdPath = vhdPath;

            Path vhdLocation = Path.FromString(vhdPath);
            // The existence check only feeds the log; the code below still runs when the file is
            // absent.
            if (!FileExists(vhdLocation))
            {
                EventLog.AlternateLog("SingleVHDBackupProperties", "VHD not found - " + vhdLocation.LogicalPath);
            }

            // When the file's info can't be read, the Win32Exception is swallowed and restorePoint
            // keeps its default DateTime value.
            try
            {
                ExtendedFileInfo fileInfo = ExtendedFileInfo.FromPath(vhdLocation);
                this.restorePoint = fileInfo.CreationTime.ToLocalTime();
            }
            catch (Win32Exception)
            {
            }
        }

        public SingleVHDBackupProperties(Guid vssSnapshotGuid, string vhdPath)
        {
            this.vhdPath = vhdPath;

            // The query object is disposed when the block ends, after vssProps and restorePoint
            // have been taken from the snapshot.
            using (IVssQuery queryInterface = VssFactory.CreateForQuery())
            {
                // A snapshot that is not found is only logged; the properties then fall back to the
                // VHD's own directory and the restore point stays at its default value.
                IVssSnapshotProperties vssSnapshot = queryInterface.GetSnapshotProperties(vssSnapshotGuid);

                Path vhdLocation = Path.FromString(vhdPath);
                bool isVhdFound = FileExists(vhdLocation);
                bool isVssFound = (vssSnapshot != null);
                if (!isVhdFound || !isVssFound)
                {
                    EventLog.AlternateLog("SingleVHDBackupProperties", String.Format(
                        "VHD exists = {0}, VSS snapshot exists = {1}. VHD path = {2}, Snapshot ID = {3}",
                        isVhdFound, isVssFound, vhdLocation.LogicalPath, vssSnapshotGuid));
                }

                if (isVssFound)
                {
                    vssProps = new VSSBackupLocationProperties(vssSnapshot);
                    // The snapshot's creation time, converted to local time, is the restore point;
                    // this constructor does not consult the VHD file's own time.
                    restorePoint = vssSnapshot.CreationTimestamp.ToLocalTime();
                }
            }
        }

        /// <summary>
        /// Deserialization constructor; it leaves restoring the fields to the SettingsBase
        /// constructor.
        /// </summary>
        public SingleVHDBackupProperties(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        /// <summary>
        /// Reads straight from vssProps, so callers need IsVSSBackup to be true.
        /// </summary>
        public DriveLetter CurrentSourceDrive
        {
            get
            {
                return vssProps.CurrentSourceDrive;
            }
        }

        public DateTime RestorePoint
        {
            get
            {
                return restorePoint;
            }
        }

        public string OriginatingMachine
        {
            get
            {
                if (!IsVSSBackup)
                {
                    // Non-VSS backups carry no machine name, so a fixed placeholder is returned.
                    return "<UNKNOWN>";
                }

                return vssProps.OriginatingMachine;
            }
        }

        public string DeviceSnapshotPath
        {
            get
            {
                if (!IsVSSBackup)
                {
                    // Without a snapshot, the VHD's containing directory stands in for the
                    // snapshot path: "E:\b\disk.vhd" gives "E:\b".
                    return System.IO.Path.GetDirectoryName(vhdPath);
                }
                return vssProps.DeviceSnapshotPath;
            }
        }

        public Guid VssSnapshotGuid
        {
            get
            {
                if (!IsVSSBackup)
                {
                    return Guid.Empty;
                }

                return vssProps.VssSnapshotGuid;
            }
        }

        public string BackupPath
        {
            get
            {
                // Gives the same value as DeviceSnapshotPath in both cases.
                return DeviceSnapshotPath;
            }
        }

        public string FullDataPath
        {
            get
            {
                if (!IsVSSBackup)
                {
                    return System.IO.Path.GetDirectoryName(vhdPath);
                }
                return vssProps.FullDataPath;
            }
        }

        public string VHDPath
        {
            get
            {
                return vhdPath;
            }
        }

        public bool IsVSSBackup
        {
            // Every fallback in this class keys on this test of vssProps.
            get { return vssProps != null; }
        }

        private bool FileExists(Path filePath)
        {
            // Existence is checked through the traverser rather than System.IO, which matches the
            // traverser Path type used for the VHD.
            WelmeVio.Traverser.Traverser traverser = new FilesystemTraverser(filePath);
            return traverser.FileExists();
        }

    }
}
