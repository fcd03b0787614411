/*
 * Wraps another guest mountable drive and turns Mount into an export: the wrapped drive's virtual
 * disk files are copied into a destination directory and, when there is a chain of several disks,
 * relinked and merged into one. Identity and location members forward to the wrapped drive, while
 * the mount-state members here report fixed values and ignore writes. Mount refreshes the snapshot
 * of a wrapped GuestMountableDrive, checks which target files already exist, raises
 * FilesToBeOverwrittenWarning and stops unless a handler allows overwriting, then calls
 * ExportGuest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MountToolLib.Configuration;
using WelmeVio.Traverser;
using WelmeVio.IO;
using System.IO;
using WelmeVio.Logging;
using WelmeVio.Settings;
using MountToolLib;
using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Mountables {
    [Serializable]
    [ClassSetting(ClassSectionType.Confidential)]
    public sealed class GuestSaveAs : IGuestMountableDrive {
        /// <summary>
        /// Both fields are NonSerialized, so a deserialized instance has no destination and no
        /// wrapped drive.
        /// </summary>
        [NonSerialized]
        private Path destinationDirectory;
        [NonSerialized]
        private IGuestMountableDrive wrappedObj;

        public Path DestinationDirectory {
            get {
                return destinationDirectory;
            }
            private set {
                destinationDirectory = value;
            }
        }
        private IGuestMountableDrive wrappedMountable {
            get {
                return wrappedObj;
            }
            set {
                wrappedObj = value;
            }
        }

        public Path[] VirtualDisks {
            get { return wrappedMountable.VirtualDisks; }
        }

        public Guid TaskId {
            get { return wrappedMountable.TaskId; }
        }

        public DriveLetter MountedDriveLetter { 
            get { return wrappedMountable.MountedDriveLetter; } 
            set { wrappedMountable.MountedDriveLetter = value; }
        }

        public String OriginalSourceString {
            get { return wrappedMountable.OriginalSourceString; }
        }

        public DateTime OriginalDateTime {
            get { return wrappedMountable.OriginalDateTime; }
        }

        public String SourcePath {
            get { return wrappedMountable.SourcePath; }
        }

        #region IMountable implementation
        
        public String ExposedPath {
            get { return wrappedMountable.ExposedPath; }
            set { wrappedMountable.ExposedPath = value; }
        }

        public event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes {
            add { wrappedMountable.HandleMultipleVolumes += value; }
            remove { wrappedMountable.HandleMultipleVolumes -= value; }
        }

        /// <summary>
        /// Does nothing: Mount only writes files and never sets a mounted state on this wrapper.
        /// </summary>
        public void Unmount(Boolean force) {  }

        public void EnsureStatusReflectsReality() {
            wrappedMountable.EnsureStatusReflectsReality();
        }

        /// <summary>
        /// Reports the status as matching reality without asking the wrapped drive.
        /// </summary>
        public Boolean DoesStatusReflectReality() {
            return true;
        }
        
        public void ClearIsMounted() {
        }

        public Boolean IsMounted {
            get { return wrappedMountable.IsMounted; }
        }

        public String WorkingDirectory {
            get {
                return string.Empty;
            }
            set {
            }
        }

        public ActionOnMountStatusMismatch ActionOnMountStatusMismatch {
            get {
                return ActionOnMountStatusMismatch.None;
            }
            set {
            }
        }


        #endregion

        #region IGuestMountableDrive implementation

        /// <summary>
        /// Both flags are ignored because the export copies files instead of attaching them. When
        /// existing files would be replaced, the export runs only if OverWrite is true after the
        /// warning event has been raised.
        /// </summary>
        public void Mount(Boolean readOnlyIGNORED, bool allowNoPartitionsIGNORED) {
            GuestMountableDrive gmDrive = wrappedMountable as GuestMountableDrive;
            if (gmDrive != null) {
                gmDrive.GetLatestSnapshotDrive();
            }
            List<Path> toBeOverwritten = CheckFilesToBeOverwritten(destinationDirectory);
            if (toBeOverwritten.Count > 0) {
                FilesToBeWrittenWarningEventArgs e = new FilesToBeWrittenWarningEventArgs();
                e.FileList = toBeOverwritten;
                if (FilesToBeOverwrittenWarning != null) {
                    FilesToBeOverwrittenWarning(this, e);
                }
                if (!e.OverWrite) {
                    return;
                }
            }
            ExportGuest(destinationDirectory);
        }

        #endregion

        public GuestSaveAs(IGuestMountableDrive guestMountableDrive, Path destinationDirectory) {
            this.wrappedMountable = guestMountableDrive;
            this.DestinationDirectory = destinationDirectory;
        }
        /// <summary>
        /// Moves each virtual disk path from its own parent folder to destDirectory via Reparent
        /// and keeps the targets that already exist, each listed once. Example: disks base.vhd and
        /// child.avhd exported to D:\out, where only D:\out\base.vhd exists, give a one-item list.
        /// </summary>
        private List<Path> CheckFilesToBeOverwritten(Path destDirectory) {
            List<Path> toBeOverwritten = new List<Path>();
            foreach (Path vd in VirtualDisks) {
                Path dest = vd.Reparent(vd.Parent, destDirectory);
                if (FileRoutines.Exists(dest.FullPath) && (!toBeOverwritten.Contains(dest))) {
                    toBeOverwritten.Add(dest);
                }
            }
            return toBeOverwritten;
        }

        /// <summary>
        /// Disk order matters: the first path becomes the merge target and the last the merge
        /// source. Example with disks A, B, C: each is copied to destDirectory as A', B', C', then
        /// B' is reconnected to A', C' to B', and finally C' is merged into A'. A single disk is
        /// only copied.
        /// </summary>
        private void ExportGuest(Path destDirectory) {
            IVHDMountable vhdMountable = MountToolConfiguration.CreateVHDMountable(TaskId);

            Path[] virtualDisks = VirtualDisks;
            // Disks held inside a backup are opened through BeginAccessInBackup, whose returned
            // paths replace VirtualDisks; the finally block ends that access even when copying or
            // merging fails.
            IGuestMountableDriveInBackup bgmDrive = wrappedMountable as IGuestMountableDriveInBackup;
            if (bgmDrive != null) {
                virtualDisks = bgmDrive.BeginAccessInBackup(true, destDirectory, true);
            }
            try {
                // A chain needs merge support; this is checked before any file is copied, so
                // nothing is written when it is missing.
                if ((virtualDisks.Length > 1) && (!vhdMountable.IsMergeSupported)) {
                    throw new VhdApiNotAvailableException();
                }
                Path parentPath = null, childPath = null;
                int i = 0;
                Queue<Path> items = new Queue<Path>();
                foreach (Path path in virtualDisks) {
                    Path fileDestination = path.Reparent(path.Parent, destDirectory);
                    if (i == 0) {
                        parentPath = fileDestination;
                    }
                    if (i == virtualDisks.Length - 1) {
                        childPath = fileDestination;
                    }
                    // A disk already at its destination is not copied onto itself; other copies
                    // overwrite existing files, as the warning step allowed.
                    if (path != fileDestination) {
                        File.Copy(path.LogicalPath, fileDestination.LogicalPath, true);
                    }
                    items.Enqueue(fileDestination);
                    ++i;
                }
                if (virtualDisks.Length > 1) {
                    Path parent = items.Dequeue();
                    Path child = null;
                    while (items.Count > 0) {
                        child = items.Dequeue();
                        // Each copy is given the previous copy as its parent, so the chain refers
                        // to files in the destination rather than at the source location.
                        vhdMountable.Reconnect(child.LogicalPath, parent.LogicalPath);
                        parent = child;
                    }
                    vhdMountable.Merge(childPath.LogicalPath, parentPath.LogicalPath);
                }
            }
            finally {
                if (bgmDrive != null) {
                    bgmDrive.EndAccessInBackup();
                }
            }
        }

        /// <summary>
        /// The field: target puts NonSerialized on the event's backing field, so subscribers are
        /// not serialized with the object.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<FilesToBeWrittenWarningEventArgs> FilesToBeOverwrittenWarning;
    }
}
