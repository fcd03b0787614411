/*
 * Base class for mountables exposed as a drive letter. It keeps the backup location properties, a
 * per-instance task id, the target drive letter and the flags of the last mount, and leaves the
 * actual attach and detach to subclasses through PerformMount and PerformUnmount. Mount and
 * Unmount wrap those calls, update isMounted and raise OnDataChanged. Subclasses mounting a VHD
 * call HandleMultiVolumes to pick a partition, which may defer to HandleMultipleVolumes
 * subscribers. MountOnStatusMismatch replays the last Mount with the stored flags, so it relies on
 * Mount having recorded them first.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using WelmeVio.IO;
using MountToolLib.Traverser;
using WelmeVio.Traverser;
using WelmeVio.Globalization;
using WelmeVio.Settings;
using MountToolLib.Providers.Mountable;
using MountToolLib.Configuration;

namespace MountToolLib.Mountables {
    [Serializable]
    [ClassSetting(ClassSectionType.Confidential)]
    public abstract class BaseMountableDrive : BaseMountable, IMountableDrive {

        #region Localized strings

        /// <summary>
        /// Default texts for the two user-visible errors raised below.
        /// </summary>
        [LocalizedSetting]
        static private string lsExCannotChangeMountPoint = "Cannot change the mount point while mounted";
        [LocalizedSetting]
        static private string lsErrorNoMountableVolumes = "There are no mountable volumes";

        #endregion

        #region Private, protected fields

        [Setting]
        private Guid taskId;

        [Setting]
        protected IBackupLocationProperties properties;

        [Setting]
        private DriveLetter mountedDriveLetter;

        /// <summary>
        /// Recorded by Mount and reused by MountOnStatusMismatch, so a recovery remounts with the
        /// same options.
        /// </summary>
        [Setting]
        protected Boolean mountedReadOnly;

        [Setting]
        protected Boolean mountedAllowingNoPartitions;

        #endregion

        #region Private, protected gathering and parsing of properties

        public abstract String SourcePath {
            get;
        }

        public abstract String OriginalSourceString {
            get;
        }

        #endregion

        #region Class Constructor

        /// <summary>
        /// A static constructor runs before the type is first used, so LocalizedSettings.Load has
        /// been called for this type before any of these messages is read.
        /// </summary>
        static BaseMountableDrive() {
            LocalizedSettings.Load(typeof(BaseMountableDrive));
        }

        #endregion

        #region Abstract methods for the subclasses

        protected abstract void PerformMount(Boolean readOnly, bool allowNoPartitions);
        protected abstract void PerformUnmount(Boolean force);

        #endregion

        #region Base IMountable implementations

        public Guid TaskId {
            get { return taskId; }
            set { taskId = value; }
        }

        public DriveLetter MountedDriveLetter {
            get {
                return mountedDriveLetter;
            }

            // The drive letter may only change while unmounted; a set during a mount throws and
            // leaves the stored letter untouched.
            set {
                if (IsMounted) {
                    throw new ApplicationException(lsExCannotChangeMountPoint);
                }
                mountedDriveLetter = value;
            }
        }

        public DateTime OriginalDateTime {
            get {
                // Without backup properties the restore time is reported as DateTime.MinValue.
                if (properties != null) {
                    return properties.RestorePoint;
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns null for non-VSS backups. Otherwise the configuration builds the snapshot
        /// mountable for this task from the properties viewed as IVSSBackupLocationProperties (the
        /// 'as' cast yields null if they don't implement it), and the working directory is copied
        /// onto it.
        /// </summary>
        public ISnapshotMountable GetSnapshotMountable() {
            if (!properties.IsVSSBackup) {
                return null;
            }

            ISnapshotMountable sm = MountToolConfiguration.CreateSnapshotMountable(TaskId, properties as IVSSBackupLocationProperties);
            sm.WorkingDirectory = WorkingDirectory;

            return sm;
        }

        /// <summary>
        /// Readable only, derived from the drive letter's path; callers change the location through
        /// MountedDriveLetter.
        /// </summary>
        String IMountable.ExposedPath {
            get {
                return MountedDriveLetter.Path;
            }
            set {
                throw new NotSupportedException("Can't set the exposed path of a BaseMountableDrive - set MountedDriveLetter instead");
            }
        }

        #endregion

        #region IMountableDrive implementation

        public event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;

        public virtual void OnHandleMultipleVolumes(MultipleVolumesEventArgs ea) {
            if (HandleMultipleVolumes != null) {
                HandleMultipleVolumes(this, ea);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Each new instance gets a fresh task id and starts unmounted with no drive letter
        /// assigned.
        /// </summary>
        protected BaseMountableDrive(IBackupLocationProperties properties) {
            this.taskId = Guid.NewGuid();
            this.properties = properties;
            this.isMounted = false;
            this.mountedDriveLetter = null;
        }

        public BaseMountableDrive(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        #endregion

        #region IMountWithVHDSupport implementation

        /// <summary>
        /// A second Mount while mounted is ignored, even with different flags. The flags are stored
        /// before PerformMount so a later mismatch recovery can replay them; if PerformMount
        /// throws, isMounted stays false and no change is signalled.
        /// </summary>
        public override void Mount(Boolean readOnly, bool allowNoPartitions) {
            if (IsMounted) {
                return;
            }

            this.mountedReadOnly = readOnly;
            this.mountedAllowingNoPartitions = allowNoPartitions;
            PerformMount(readOnly, allowNoPartitions);
            isMounted = true;
            OnDataChanged();
        }

        /// <summary>
        /// PerformUnmount runs whatever the current state; isMounted is cleared only if it returns
        /// without throwing.
        /// </summary>
        public override void Unmount(Boolean force) {
            PerformUnmount(force);
            isMounted = false;
            OnDataChanged();
        }

        /// <summary>
        /// Returns true when a handler already mounted the chosen partition, false when the caller
        /// must mount selectedPartition itself. Example: one mountable volume on a VHD with one
        /// partition is chosen silently, while one mountable volume on a VHD with two partitions
        /// still goes to the handlers.
        /// </summary>
        protected Boolean HandleMultiVolumes(IVHDMountable vhdMountable, Boolean readOnly, out IMountable selectedPartition) {
            IMountablePartition[] volumes = vhdMountable.GetMountableVolumes();

            if (volumes.Length == 0) {
                throw new VHDMountingException(lsErrorNoMountableVolumes);
            }
            // If the VHD has exactly one partition, and one mountable volume... that's the one - no need to ask the user
            if (volumes.Length == 1 && vhdMountable.VHDPartitions == 1) {
                selectedPartition = volumes[0];
                return false;
            }

            MultipleVolumesEventArgs ea = new MultipleVolumesEventArgs(vhdMountable, readOnly, MountedDriveLetter);
            OnHandleMultipleVolumes(ea);
            if (ea.IsUserMounted) {
                OnDataChanged();
                selectedPartition = ea.SelectedPartition;
                return true;
            }
            if (ea.IsUserSelected) {
                selectedPartition = ea.SelectedPartition;
                return false;
            }
            // If the handlers neither mounted nor selected a partition, the operation is treated
            // as cancelled by the user.
            throw new UserCancelledException();
        }

        /// <summary>
        /// isMounted is cleared first because Mount returns early while it is set.
        /// </summary>
        protected override void MountOnStatusMismatch() {
            ClearIsMounted();
            Mount(mountedReadOnly, mountedAllowingNoPartitions);
        }

        #endregion
    }
}
