/*
 * Mounts one volume out of a backup by stacking up to three mountables: a snapshot layer that
 * exposes the backup media, a host VHD layer for the disk file, and a partition layer exposed to
 * the user. PerformMount builds them in that order, first retrying an existing host layer, then
 * walking candidate VHD paths until AttemptMount succeeds. Each failed candidate is torn down
 * before the next is tried. PerformUnmount releases the layers in reverse, and
 * DoesStatusReflectReality requires every present layer to agree with this drive's IsMounted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using WelmeVio.Globalization;
using WelmeVio.IO;
using WelmeVio.Logging;
using WelmeVio.Settings;
using WelmeVio.Traverser;
using WelmeVio.VSSInterop;
using WelmeVio.VSSInterop.WriterMetadata;
using MountToolLib.Providers.VHD;


namespace MountToolLib.Mountables
{
    [Serializable]
    [ClassSetting(ClassSectionType.Setting)]
    public class MountableDrive : BaseMountableDrive, IMountable
    {
        #region Serializable fields
        /// <summary>
        /// Thrown by PerformMount only when no candidate path was mounted and no attempt recorded
        /// an exception, for example when the candidate list is empty.
        /// </summary>
        [LocalizedSetting]
        static string lsExFileNotFound = "One or more of the required guest files is not available in the backup.";

        [Setting]
        protected DriveVolumeInfo originalVolumeInfo;

        [Setting]
        protected IVHDMountable hostMountable = null;

        [Setting]
        protected MountToolLib.Providers.Mountable.ISnapshotMountable snapshotMountable = null;

        [Setting]
        protected string desiredHostedPath;

        [Setting]
        protected IMountable partitionToExpose;
        #endregion

        static MountableDrive()
        {
            LocalizedSettings.Load(typeof(MountableDrive));
        }

        public string DesiredHostedPath
        {
            get { return desiredHostedPath; }
            set { desiredHostedPath = value; }
        }

        public DriveLetter OriginalHostDrive { get { return originalVolumeInfo.Drive; } }
        public override string SourcePath { get { return this.OriginalVhdPath; } }
        public string OriginalVhdPath { get { return this.originalVolumeInfo.LogicalPath; } }
        public override string OriginalSourceString { get { return originalVolumeInfo.ToString(); } }
        /// <summary>
        /// When true, a mount only counts as successful if this path also exists on the exposed
        /// partition.
        /// </summary>
        private bool LookingForSpecificPathOnVolume { get { return !string.IsNullOrEmpty(this.desiredHostedPath); } }
        /// <summary>
        /// Null whenever no snapshot layer has been created yet.
        /// </summary>
        public string SnapshotExposedPath { get { return snapshotMountable == null ? null : snapshotMountable.ExposedPath; } }

        /// <summary>
        /// Get the volume path that is mounted, if there is a mounted volume.
        /// </summary>
        public string VolumePath
        {
            // An empty SourcePath on the partition is treated like no partition, so callers get
            // null instead of an empty string.
            get
            {
                if (partitionToExpose != null)
                {
                    if (!string.IsNullOrEmpty(partitionToExpose.SourcePath))
                        return partitionToExpose.SourcePath;
                }

                return null;
            }
        }

        /// <summary>
        /// The partition's exposed path takes priority; the drive letter path is only the fallback,
        /// and null comes back when neither is set. The setter always throws.
        /// </summary>
        string IMountable.ExposedPath
        {
            get
            {
                if (partitionToExpose != null && !string.IsNullOrEmpty(partitionToExpose.ExposedPath))
                    return partitionToExpose.ExposedPath;

                return MountedDriveLetter == null ? null : MountedDriveLetter.Path;
            }

            set { throw new NotSupportedException("Can't set the exposed path of a MountableDrive - set MountedDriveLetter instead"); }
        }

        /*
         * 
         * These objects are used to load from disk.  In that case, the fields will be re-loaded from storage.
         * 
         */
        public MountableDrive( DriveVolumeInfo originalVolumeInfo, IBackupLocationProperties properties )
            : base( properties )
        {
            this.originalVolumeInfo = originalVolumeInfo;
        }

        public MountableDrive( DriveVolumeInfo originalVolumeInfo, IBackupLocationProperties properties, string desiredHostedPath )
            : this( originalVolumeInfo, properties )
        {
            this.desiredHostedPath = desiredHostedPath;
        }

        public MountableDrive( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }

        /// <summary>
        /// Is there any chance that the original drive that the file was hosted on would have hosted the file (e.g. a dynamic VHD disk with the requested file as a child might well be on another drive).
        /// </summary>
        /// <param name="hostFilePath"></param>
        /// <returns></returns>
        public bool DidOriginalDriveHostThisFile(string hostFilePath)
        {
            // If we are still loading the file (do this delay until the file is actually mounted), show hand!
            if (originalVolumeInfo is DelayedHostDriveVolumeInfo)
                return true;

            // Case-insensitive prefix test: if Drive.Drive is "D:", then "d:\vms\a.vhd" matches
            // and "E:\a.vhd" does not. A null hostFilePath throws NullReferenceException, unless
            // the delayed case above returned first.
            return (hostFilePath.ToUpper().StartsWith(originalVolumeInfo.Drive.Drive.ToUpper()));
        }

        /// <summary>
        /// Clears the flag on this drive and then on each layer that exists, without touching the
        /// real mounts.
        /// </summary>
        public override void ClearIsMounted()
        {
            base.ClearIsMounted();

            if (snapshotMountable != null)
                snapshotMountable.ClearIsMounted();

            if (hostMountable != null)
                hostMountable.ClearIsMounted();

            if (partitionToExpose != null)
                partitionToExpose.ClearIsMounted();
        }

        protected override void PerformMount(bool readOnly, bool allowNoPartitions)
        {
            // Created once and kept, so a later remount reuses the same snapshot layer.
            if (snapshotMountable == null)
                snapshotMountable = GetSnapshotMountable();

            OnDataChanged();

            if (snapshotMountable != null)
            {
                snapshotMountable.MountSnapshot();
                OnDataChanged();
            }

            // Retries the host layer left from an earlier mount. If that works, the candidate loop
            // below is skipped entirely; if it fails, the loop starts with the same host and
            // partition objects.
            if (hostMountable != null)
            {
                Exception ex = null;
                if (AttemptMount(readOnly, allowNoPartitions, ref ex))
                    return;
            }

            // something failed because hostMountable is null, or because we thought we had a good mountable because Mount/Expose were close, but we really didn't mount the host, or we couldn't expose any partition

            // see if there is a file name swich (to .bvhd or .vhd) we should do
            List<string> filePathToTry = new List<string>();
            // Delayed volume info supplies several candidate paths; otherwise only the original
            // VHD path is tried.
            if (this.originalVolumeInfo is DelayedHostDriveVolumeInfo)
                filePathToTry.AddRange(((DelayedHostDriveVolumeInfo)originalVolumeInfo).VhdsToTry);
            else
                filePathToTry.Add(this.OriginalVhdPath);

            // Holds the exception from the most recent failed attempt that threw; it ends up
            // shaping the error PerformMount throws.
            Exception lastException = null;
            // loop repeats through all possible filenames
            foreach (string s in filePathToTry)
            {
                // A failed candidate sets hostMountable and partitionToExpose to null at the end
                // of the loop, so every new candidate gets a fresh mountable and partition.
                if (hostMountable == null)
                {
                    hostMountable = MountToolConfiguration.CreateVHDMountable(this.TaskId);
                    hostMountable.WorkingDirectory = WorkingDirectory;
                }

                if (snapshotMountable != null)
                {
                    // Sometimes snapshotMountables fail to give the file in the case of weird dynamic backups
                    // e.g. simply try again for a .avhdx if we got a .avhd as well.

                    hostMountable.SourcePath = snapshotMountable.TranslatePath(s);

                    // WORKAROUND FOR SNAPSHOT BUG / ROLLBACK ISSUE
                    string vhdPath = hostMountable.SourcePath;
                    // For example, a missing "X:\snap\disk.vhd" is retried as "X:\snap\disk.vhdx".
                    // Any other extension leaves the path unchanged, so the second existence check
                    // fails as well and the original path is still used.
                    if (!File.Exists(vhdPath))
                    {
                        EventLog.AlternateLog("MountableDrive", string.Format("The backup file doesn't exist at '{0}'.", vhdPath));

                        // if the file doesn't exist, try changing the extenson and try again!
                        string extensionLower = System.IO.Path.GetExtension(vhdPath).ToLower();
                        string newVhdPath = vhdPath;
                        if (extensionLower == ".vhd")
                            newVhdPath = vhdPath.Substring(0, vhdPath.Length - 4) + ".vhdx";
                        else if (extensionLower == ".vhdx")
                            newVhdPath = vhdPath.Substring(0, vhdPath.Length - 5) + ".vhd";

                        if (File.Exists(newVhdPath))
                        {
                            hostMountable.SourcePath = newVhdPath;
                            EventLog.AlternateLog("MountableDrive", string.Format("The backup file extension was corrected. File does exist at '{0}'.", hostMountable.SourcePath));
                        }
                        else
                        {
                            EventLog.AlternateLog("MountableDrive", string.Format("Correcting file extension didn't help. The backup file still doesn't exist at '{0}'. Go on with the original extension.", newVhdPath));
                        }
                    }

                    // Set on both branches, so a host VHD is always mounted through a differencing
                    // disk here.
                    hostMountable.MountViaDifferencingVhd = true;
                }
                else
                {
                    hostMountable.SourcePath = s;
                    hostMountable.MountViaDifferencingVhd = true;
                }

                OnDataChanged();
                // Breaking keeps hostMountable non-null, and the check after the loop relies on
                // that to mean success.
                if (AttemptMount(readOnly, allowNoPartitions, ref lastException))
                    break;

                // Cleanup failures are swallowed so that a half-mounted candidate cannot stop the
                // next one from being tried.
                try { if (partitionToExpose != null) partitionToExpose.Unmount(true); } catch { }
                try { if (hostMountable != null) hostMountable.Unmount(true); } catch { }
                partitionToExpose = null;
                hostMountable = null;
                OnDataChanged();
            }

            // Null here means every candidate failed. AlreadyMountedException is rethrown fresh
            // with the same ExistingMountable; any other exception is wrapped as
            // InvalidVHDException. With no exception at all, FileNotFoundException is thrown with
            // desiredHostedPath, which may be null.
            if (hostMountable == null)
            {
                if (lastException != null)
                {
                    if (lastException is AlreadyMountedException)
                        throw new AlreadyMountedException(((AlreadyMountedException)lastException).ExistingMountable);

                    throw new InvalidVHDException(lastException.Message, lastException);
                }

                // couldn't find any host backup to mount
                throw new FileNotFoundException(MountableDrive.lsExFileNotFound, desiredHostedPath);
            }
        }

        /// <summary>
        /// Returns true once the host and partition are mounted and, if a desired path is set, that
        /// file is found on the partition. Any exception is stored in lastException and gives
        /// false. A missing desired file also gives false but leaves lastException unchanged.
        /// </summary>
        private bool AttemptMount(bool readOnly, bool allowNoPartitions, ref Exception lastException)
        {
            try
            {
                // Copies this drive's notification setting to the host so both layers behave the
                // same way.
                if (hostMountable is Providers.Mountable.DataChangedSettingsObject)
                    ((Providers.Mountable.DataChangedSettingsObject)hostMountable).EnableDataChangedNotifications = base.EnableDataChangedNotifications;

                hostMountable.Mount(readOnly, allowNoPartitions);
                OnDataChanged();

                bool handleMultipleVolumes = false;
                // The partition is chosen only once; a retry reuses the partition picked earlier
                // instead of choosing again.
                if (partitionToExpose == null)
                {
                    IMountable exposedPartition;
                    // When HandleMultiVolumes returns true, this method neither assigns the drive
                    // letter nor mounts the partition.
                    handleMultipleVolumes = HandleMultiVolumes(hostMountable, readOnly, out exposedPartition);
                    this.partitionToExpose = exposedPartition;
                    if (!handleMultipleVolumes)
                    {
                        // The drive letter must be assigned before the partition's Mount call
                        // below so that the partition is exposed there.
                        if (MountedDriveLetter != null)
                            this.partitionToExpose.ExposedPath = MountedDriveLetter.Path;

                        OnDataChanged();
                    }
                }
                if (!handleMultipleVolumes)
                    partitionToExpose.Mount(readOnly, allowNoPartitions);

                OnDataChanged();

                if (!LookingForSpecificPathOnVolume)
                    return true;

                // The relative part of desiredHostedPath is joined onto the partition's exposed
                // root to look for the file inside the mounted volume.
                string filePath = System.IO.Path.Combine(partitionToExpose.ExposedPath, VHDBackupHelper.GetRelativePath(desiredHostedPath));
                if (File.Exists(filePath))
                    return true;
            }
            catch (Exception e)
            {
                lastException = e;
            }

            return false;
        }

        /// <summary>
        /// Layers are released in reverse mount order: partition, then host, then snapshot. The
        /// snapshot is always forced, whatever force was passed.
        /// </summary>
        protected override void PerformUnmount(bool force)
        {
            if (partitionToExpose != null)
                partitionToExpose.Unmount(force);

            if (hostMountable != null)
                hostMountable.Unmount(force);
            OnDataChanged();

            if (snapshotMountable != null)
                snapshotMountable.Unmount(true);
        }

        /// <summary>
        /// A snapshot layer may be absent even while mounted, but host and partition must both
        /// exist when IsMounted is true. Every layer that is present must report consistent status
        /// and match this drive's IsMounted.
        /// </summary>
        public override bool DoesStatusReflectReality()
        {
            if (snapshotMountable != null)
            {
                if (!snapshotMountable.DoesStatusReflectReality() || snapshotMountable.IsMounted != IsMounted)
                {
                    LogDebug("MountableDrive.DoesStatusReflectReality", "VSS Snapshot is NOT ok");
                    return false;
                }
            }

            if (hostMountable != null)
            {
                if (!hostMountable.DoesStatusReflectReality() || hostMountable.IsMounted != IsMounted)
                {
                    LogDebug("MountableDrive.DoesStatusReflectReality", "Host mountable is present and NOT ok");
                    return false;
                }
            }
            else if (IsMounted)
            {
                LogDebug("MountableDrive.DoesStatusReflectReality", "Host mountable is not present and NOT ok");
                return false;
            }

            if (partitionToExpose != null)
            {
                if (!partitionToExpose.DoesStatusReflectReality() || partitionToExpose.IsMounted != IsMounted)
                {
                    LogDebug("MountableDrive.DoesStatusReflectReality", "Exposed partition is present and NOT ok");
                    return false;
                }
            }
            else if (IsMounted)
            {
                LogDebug("MountableDrive.DoesStatusReflectReality", "Exposed partition is not present and NOT ok");
                return false;
            }

            return true;
        }
    }
}
