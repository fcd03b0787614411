/*
 * Mounts a single VHD, optionally from a VSS snapshot, through the shared mount tool service and
 * traverses the mounted volume. CreateTraverser asks MountToolConfiguration.Instance for a
 * mountable drive, mounts it and wraps its volume path in a filesystem traverser; before it runs,
 * mountableDrive is null and SnapshotExposedPath is empty. Dispose forces an unmount, ignoring
 * errors, before the base disposal.
 */
using System;
using WelmeVio.Functional;
using WelmeVio.HelperApplications;
using WelmeVio.Traverser;
using MountToolLib.Mountables;

namespace MountToolLib.Traverser
{
    public class VhdTraverser : WelmeVio.Traverser.NestedTraverser
    {
        private IMountableDrive mountableDrive;
        private readonly Path vhdPath;
        private readonly Maybe<Guid> vssSnapshotId;
        private bool readOnly;

        public VhdTraverser(Path vhdPath, Maybe<Guid> vssSnapshotId, bool readOnly)
        {
            this.vhdPath = vhdPath;
            this.vssSnapshotId = vssSnapshotId;
            this.readOnly = readOnly;
        }

        public Path SnapshotExposedPath
        {
            get
            {
                if (mountableDrive == null)
                    return Path.Empty;
                var snapshotExposedPath = (mountableDrive as MountableDrive).SnapshotExposedPath;
                return string.IsNullOrEmpty(snapshotExposedPath) ? Path.Empty : Path.FromString(snapshotExposedPath);
            }
        }

        protected override void CreateTraverser()
        {
            // Without a snapshot id the VHD path alone selects the drive; with one, the id is
            // passed along with it.
            mountableDrive = vssSnapshotId.Match(() => MountToolConfiguration.Instance.GetMountableForSingleVHD(vhdPath.LogicalPath),
                id => MountToolConfiguration.Instance.GetMountableForSingleVHD(id, vhdPath.LogicalPath));

            MountToolConfiguration.Instance.Mount(mountableDrive, readOnly, false);
            traverser = new FilesystemTraverser(Path.FromString(((MountableDrive)mountableDrive).VolumePath));
        }

        public override void Dispose()
        {
            if (mountableDrive != null)
                try
                {
                    MountToolConfiguration.Instance.Unmount(mountableDrive, true);
                }
                catch
                {
                }
            base.Dispose();
        }



        /// <summary>
        /// Returns &lt;GUID&gt;.vhd when that file exists; otherwise it returns the .vhdx path
        /// without checking that it exists, so the caller may receive a missing file.
        /// </summary>
        public static Path LocateVhdOrVhdxFile(Path directory, string GUID)
        {
            Path path = directory.Construct((Path.Component)(GUID + ".vhd"));

            if (!new FilesystemTraverser(path).FileExists())
            {
                path = directory.Construct((Path.Component)(GUID + ".vhdx"));
            }
            return path;
        }
    }
}
