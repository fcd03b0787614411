/*
 * Wraps disk volumes and VSS snapshots behind IMountable so they can be mounted at a folder path,
 * checked against the system's real mount state, and unmounted again. ServiceMountableBase and its
 * two subclasses forward their members to a held inner object, except that Mount and Unmount first
 * offer the request to MountToolConfiguration, which may handle it and hand back a replacement
 * inner object. MountableVolume assigns a volume to a directory, creating a temporary one under
 * WorkingDirectory when no path is set. BaseMountable supplies the policy-driven reality check
 * that SnapshotMountable builds on, where mounting means exposing a VSS snapshot at a local path
 * while a reference count is held through the command daemon. Changes to tracked state are
 * reported to the data-changed actor from MountToolConfiguration.
 */
using System;
using WelmeVio.IO;
using WelmeVio.Traverser;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Serialization;
using WelmeVio.Globalization;
using WelmeVio.Preferences;
using WelmeVio.Settings;
using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Providers.Mountable
{
    /// <summary>
    /// Represents a mountable object that will be forwarded to the service
    /// The actual mountable object will live on the server, but may be exposed on the client
    /// </summary>
    [Serializable]
    [ClassSettingAttribute(ClassSectionType.Hex)]
    public abstract class ServiceMountableBase : DataChangedSettingsObject, IMountable
    {
        /// <summary>
        /// The task being run to create the backup - it should outlive the backup itself, so non-exclusive access to resources is ok
        /// </summary>
        [Setting]
        protected Guid taskId;

        /// <summary>
        /// The actual mountable object which resides on the server
        /// </summary>
        [Setting]
        protected IMountable inner;

        /// <summary>
        /// Reads and writes the inner object's flag when it is a DataChangedSettingsObject;
        /// otherwise the getter reports true and the setter does nothing, so the wrapper's own
        /// _enableDataChangedNotifications field is not consulted here.
        /// </summary>
        public override bool EnableDataChangedNotifications
        {
            get
            {
                return !(inner is DataChangedSettingsObject) ||
                    ((DataChangedSettingsObject)inner).EnableDataChangedNotifications;
            }
            set
            {
                if (inner is DataChangedSettingsObject)
                {
                    ((DataChangedSettingsObject)inner).EnableDataChangedNotifications = value;
                }
            }
        }

        /// <summary>
        /// Stores the task id that is passed with each expose and unexpose request, and the object
        /// that the members delegate to; inner is not checked for null.
        /// </summary>
        public ServiceMountableBase(Guid taskId, IMountable inner)
        {
            this.taskId = taskId;
            this.inner = inner;
        }

        /// <summary>
        /// Sets no field itself; taskId and inner are the [Setting] members carried by the settings
        /// base.
        /// </summary>
        public ServiceMountableBase(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #region IMountable Members

        public void ClearIsMounted()
        {
            inner.ClearIsMounted();
        }

        /// <summary>
        /// Offers the mount to MountToolConfiguration first, with the task id and the current inner
        /// object. If a handler marks the request handled, its returned Mountable replaces inner
        /// and no local mount happens; otherwise inner mounts itself with the same flags. The swap
        /// matters because later calls such as IsMounted and Unmount go to whatever inner is now.
        /// </summary>
        public void Mount(bool readOnly, bool allowNoPartitions)
        {
            ExposeMountableEventArgs args = new ExposeMountableEventArgs(taskId, inner, readOnly, allowNoPartitions);
            MountToolConfiguration.Instance.RequestExposeMountable(args);
            if (args.IsHandled)
            {
                inner = args.Mountable;
            }
            else //proceed normally
            {
                inner.Mount(readOnly, allowNoPartitions);
            }
        }

        /// <summary>
        /// Mirrors Mount: a handled unexpose request swaps inner for the handler's object instead
        /// of unmounting, and only an unhandled request calls inner.Unmount with the force flag.
        /// </summary>
        public void Unmount(bool force)
        {
            UnexposeMountableEventArgs args = new UnexposeMountableEventArgs(taskId, inner, force);
            MountToolConfiguration.Instance.RequestUnexposeMountable(args);
            if (args.IsHandled)
            {
                inner = args.Mountable;
            }
            else //proceed normally
            {
                inner.Unmount(force);
            }
        }

        public void EnsureStatusReflectsReality()
        {
            inner.EnsureStatusReflectsReality();
        }

        public bool DoesStatusReflectReality()
        {
            return inner.DoesStatusReflectReality();
        }

        public bool IsMounted
        {
            get { return inner.IsMounted; }
        }

        public string SourcePath
        {
            get { return inner.SourcePath; }
        }

        public string ExposedPath
        {
            get
            {
                return inner.ExposedPath;
            }
            set
            {
                inner.ExposedPath = value;
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return inner.WorkingDirectory;
            }
            set
            {
                inner.WorkingDirectory = value;
            }
        }

        public ActionOnMountStatusMismatch ActionOnMountStatusMismatch
        {
            get
            {
                return inner.ActionOnMountStatusMismatch;
            }
            set
            {
                inner.ActionOnMountStatusMismatch = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Service wrapper for a partition; the constructor takes an IMountablePartition so that Inner
    /// can expose partition index, size and volume name.
    /// </summary>
    [Serializable]
    [ClassSettingAttribute(ClassSectionType.Hex)]
    public class ServiceMountablePartition : ServiceMountableBase, IMountablePartition
    {
        public ServiceMountablePartition(Guid taskId, IMountablePartition inner)
            : base(taskId, inner)
        {
        }

        public ServiceMountablePartition(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Casts with 'as', giving null whenever the current inner object is not an
        /// IMountablePartition, for example after a handler has replaced it.
        /// </summary>
        protected IMountablePartition Inner
        {
            get { return inner as IMountablePartition; }
        }

        #region IMountablePartition Members

        public uint PartitionIndex
        {
            get { return Inner.PartitionIndex; }
        }

        public ulong Size
        {
            get { return Inner.Size; }
        }

        public string VolumeName
        {
            get { return Inner.VolumeName; }
        }

        #endregion
    }

    /// <summary>
    /// Service wrapper for a snapshot; the snapshot-specific members go to Inner, while mounting
    /// goes through the base so the expose request can be intercepted.
    /// </summary>
    [Serializable]
    [ClassSettingAttribute(ClassSectionType.Hex)]
    public class ServiceSnapshotMountable : ServiceMountableBase, ISnapshotMountable
    {
        public ServiceSnapshotMountable(Guid taskId, ISnapshotMountable inner)
            : base(taskId, inner)
        {
        }

        public ServiceSnapshotMountable(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected ISnapshotMountable Inner
        {
            get { return inner as ISnapshotMountable; }
        }

        #region ISnapshotMountable Members

        public Guid SnapshotGuid
        {
            get { return Inner.SnapshotGuid; }
        }

        public string SnapshotRoot
        {
            get { return Inner.SnapshotRoot; }
        }

        /// <summary>
        /// Goes through this wrapper's Mount rather than Inner.MountSnapshot, so the expose request
        /// is still offered to MountToolConfiguration first; both flags are false.
        /// </summary>
        public void MountSnapshot()
        {
            Mount(false, false);
        }

        public string GetClientAccessiblePath()
        {
            return Inner.GetClientAccessiblePath();
        }

        public bool IsClientAccessible
        {
            get { return Inner.IsClientAccessible; }
        }

        public string TranslatePath(string fromPath)
        {
            return Inner.TranslatePath(fromPath);
        }

        public string GetRelativePathFromSnapshotRoot(string snapshotPath)
        {
            return Inner.GetRelativePathFromSnapshotRoot(snapshotPath);
        }

        public bool IsSnapshotPath(string path)
        {
            return Inner.IsSnapshotPath(path);
        }

        public string GetSnapshotRoot(string path)
        {
            return Inner.GetSnapshotRoot(path);
        }

        #endregion
    }

    /// <summary>
    /// A DiskVolume that mounts by assigning its VolumeID to a folder path with Volume.Assign. Its
    /// mount-state fields carry no [Setting] attribute, and every change is reported straight to
    /// the data-changed actor.
    /// </summary>
    [Serializable]
    public class MountableVolume : DiskVolume, IMountablePartition
    {
        #region IMountable Members

        private bool isMounted;
        private string exposedPath;
        /// <summary>
        /// Set when Mount generated the exposed path itself; Unmount then deletes that directory
        /// and clears the path, while a caller-supplied path is left in place.
        /// </summary>
        private bool isTempPath;
        private string workingDirectory;

        #endregion

        #region IMountable properties

        public bool IsMounted
        {
            get
            {
                return isMounted;
            }
        }

        /// <summary>
        /// The source is the volume identifier, which Mount assigns and the status checks compare
        /// against.
        /// </summary>
        public string SourcePath
        {
            get { return VolumeID; }
        }

        public string ExposedPath
        {
            get
            {
                return exposedPath;
            }
            set { exposedPath = value; }
        }

        public string WorkingDirectory
        {
            get
            {
                return workingDirectory;
            }
            set { workingDirectory = value; }
        }

        /// <summary>
        /// Always None and the setter discards values; this class's EnsureStatusReflectsReality has
        /// its own fixed behaviour instead of a selectable policy.
        /// </summary>
        public ActionOnMountStatusMismatch ActionOnMountStatusMismatch
        {
            get
            {
                return ActionOnMountStatusMismatch.None;
            }
            set
            {
            }
        }

        #endregion

        /// <summary>
        /// Unlike DataChangedSettingsObject.OnDataChanged there is no enable flag to check, so
        /// every call notifies the actor.
        /// </summary>
        protected virtual void OnDataChanged()
        {
            MountToolConfiguration.GetDataChangedActor().DataChangedAction();
        }

        /// <summary>
        /// Copies the given volume through the DiskVolume base and defaults WorkingDirectory to the
        /// preferences temp path, under which Mount creates temporary mount folders.
        /// </summary>
        public MountableVolume(DiskVolume volume)
            : base(volume)
        {
            workingDirectory = BasicPreferences.GetInstance().TempPath;
        }

        #region IMountable Methods

        /// <summary>
        /// Only resets the flag; the volume stays assigned and no change notification is sent.
        /// </summary>
        public void ClearIsMounted()
        {
            isMounted = false;
        }

        public void Mount(bool readOnlyIGNORED, bool allowNoPartitionsIGNORED)
        {
            // No mount point given, so one is generated; GetTempMountPath already creates the
            // directory, so this branch needs no CreateDirectory.
            if (string.IsNullOrEmpty(ExposedPath))
            {
                isTempPath = true;
                ExposedPath = BaseMountable.GetTempMountPath(WorkingDirectory);
                OnDataChanged();
            }
            else
            {
                Path sPath = Path.FromString(ExposedPath);
                // Trimming backslashes and then testing for a trailing colon catches drive roots
                // such as 'E:' or 'E:\', which need no folder. A folder is created only when it is
                // missing and only one level deep, since its parent must already exist:
                // C:\mnt\vol1 is created if C:\mnt exists, otherwise nothing is created.
                if (!sPath.LogicalPath.TrimEnd(@"\".ToCharArray()).EndsWith(":")
                    && !System.IO.Directory.Exists(ExposedPath) && System.IO.Directory.Exists(sPath.Parent.LogicalPath))
                {
                    System.IO.Directory.CreateDirectory(ExposedPath);
                }
            }

            // On failure the exception leaves isMounted false; a temp path generated above stays
            // in ExposedPath with isTempPath set.
            if (!Volume.Assign(VolumeID, ExposedPath))
            {
                throw new ApplicationException(string.Format("Couldn't assign volume {0} to temporary path {1}", VolumeID, ExposedPath));
            }

            isMounted = true;
            OnDataChanged();
        }

        /// <summary>
        /// Unassigns the volume whatever the recorded status, and the force flag is ignored. Only a
        /// temp mount point is then deleted; a non-recursive Directory.Delete removes only an empty
        /// folder, and any failure is swallowed so ExposedPath and isTempPath are reset regardless.
        /// </summary>
        public void Unmount(bool forceIGNORED)
        {
            Volume.Unassign(VolumeID, ExposedPath);

            isMounted = false;
            OnDataChanged();

            if (isTempPath)
            {
                try
                {
                    if (!string.IsNullOrEmpty(ExposedPath))
                    {
                        Directory.Delete(ExposedPath);
                    }
                }
                #region Catch
                catch
                {
                    // ignore
                }
                #endregion
                ExposedPath = null;
                isTempPath = false;
                OnDataChanged();
            }
        }

        /// <summary>
        /// Compares isMounted with what the system reports at ExposedPath. The status holds only
        /// when both agree on whether something is mounted and, when mounted, the volume found
        /// there matches VolumeID.
        /// </summary>
        public bool DoesStatusReflectReality()
        {
            // With no mount point the status is right only when not mounted.
            if (string.IsNullOrEmpty(ExposedPath))
            {
                return !IsMounted;
            }

            if (IsMounted && !Directory.Exists(ExposedPath))
            {
                return false;
            }

            // The path is normalised to exactly one trailing backslash for the mount point lookup
            // and to none for the DOS device lookup; an empty result from both means nothing is
            // mounted there.
            string destVol = Volume.GetVolumeNameFromMountPoint(ExposedPath.TrimEnd('\\') + "\\");
            if (string.IsNullOrEmpty(destVol))
                destVol = Volume.QueryDosDevice(ExposedPath.TrimEnd('\\'));
            bool reallyMounted = !string.IsNullOrEmpty(destVol);
            if (IsMounted != reallyMounted)
            {
                return false;
            }

            // A mounted status with no VolumeID cannot match, since there is no source to compare
            // with.
            bool srcSpecified = !string.IsNullOrEmpty(VolumeID);
            if (!srcSpecified && IsMounted)
            {
                return false;
            }
            if (srcSpecified && reallyMounted)
            {
                if (!IsMounted)
                {
                    return false;
                }
                // Both names are lowercased and stripped of trailing backslashes; a match also
                // counts when VolumeID has one extra leading backslash, so '\x\' as VolumeID
                // matches 'x' found at the path.
                string realVol = destVol.TrimEnd('\\').ToLower();
                string sourceVol = VolumeID.TrimEnd('\\').ToLower();
                if (realVol != sourceVol && ("\\" + realVol) != sourceVol)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Brings the status in line with the system rather than mounting: no path, or nothing
        /// mounted at it, clears isMounted; a different volume at the path leads to Unmount; the
        /// right volume sets isMounted to true, without a change notification.
        /// </summary>
        public void EnsureStatusReflectsReality()
        {
            if (string.IsNullOrEmpty(ExposedPath))
            {
                isMounted = false;
                OnDataChanged();
                return;    // no need to mount or unmount
            }

            string destVol = Volume.GetVolumeNameFromMountPoint(ExposedPath.TrimEnd('\\') + "\\");
            if (string.IsNullOrEmpty(destVol))
                destVol = Volume.QueryDosDevice(ExposedPath.TrimEnd('\\'));
            bool reallyMounted = !string.IsNullOrEmpty(destVol);
            if (!reallyMounted)
            {
                isMounted = false;
                OnDataChanged();
                return;           // no need to unmount
            }
            string realVol = destVol.TrimEnd('\\').ToLower();
            string sourceVol = VolumeID.TrimEnd('\\').ToLower();
            // Another volume occupies the mount point: Unmount unassigns this VolumeID from the
            // path and clears the state, failures are ignored, and the method returns either way.
            if (realVol != sourceVol && ("\\" + realVol) != sourceVol)
            {
                try
                {
                    Unmount(true);
                }
                #region Catch
                catch
                {
                    // ignore
                }
                #endregion
                return;
            }
            isMounted = true;
        }

        #endregion

        #region IDiskPartition Members

        /// <summary>
        /// Explicit implementations route the interface members to the DiskVolume base values.
        /// </summary>
        uint IMountablePartition.PartitionIndex
        {
            get { return base.PartitionIndex; }
        }

        ulong IMountablePartition.Size
        {
            get { return base.Size; }
        }

        string IMountablePartition.VolumeName
        {
            get { return base.VolumeName; }
        }

        #endregion
    }

    /// <summary>
    /// Base class for mountable objects
    /// </summary>
    [Serializable]
    [ClassSettingAttribute(ClassSectionType.Hex)]
    public abstract class BaseMountable : DataChangedSettingsObject
    {
        #region IMountable Members

        /// <summary>
        /// Mount status as recorded by this object; it can drift from the system, which
        /// DoesStatusReflectReality detects and EnsureStatusReflectsReality resolves.
        /// </summary>
        [Setting]
        protected bool isMounted;

        public bool IsMounted
        {
            get
            {
                return isMounted;
            }
        }

        [Setting]
        protected string workingDirectory;

        /// <summary>
        /// Directory where mounted partitions are placed
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                return workingDirectory;
            }
            set
            {
                workingDirectory = value;
            }
        }

        /// <summary>
        /// Chooses what EnsureStatusReflectsReality does on a mismatch; new objects start at
        /// Unmount through Initialize.
        /// </summary>
        [Setting]
        protected ActionOnMountStatusMismatch actionOnMountStatusMismatch;

        public ActionOnMountStatusMismatch ActionOnMountStatusMismatch
        {
            get
            {
                return actionOnMountStatusMismatch;
            }
            set
            {
                actionOnMountStatusMismatch = value;
            }
        }

        /// <summary>
        /// Subclasses define what counts as reality; the base calls this from
        /// EnsureStatusReflectsReality and UpdateMountStatus.
        /// </summary>
        public abstract bool DoesStatusReflectReality();

        public abstract void Mount(bool readOnly, bool allowNoPartitions);
        public abstract void Unmount(bool force);

        /// <summary>
        /// Called when a mismatch is to be resolved by mounting again.
        /// </summary>
        protected abstract void MountOnStatusMismatch();

        #endregion

        /// <summary>
        /// Initialize(false) sets defaults only for newly created objects; deserialized ones
        /// instead get Initialize(true) from OnDeserialization, which keeps their stored values.
        /// </summary>
        protected BaseMountable()
        {
            Initialize(false);
        }

        public BaseMountable(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        #region IMountable Methods

        /// <summary>
        /// On a mismatch the policy picks one fix. Unmount always unmounts and swallows unmount
        /// errors; MatchRealityToStatus unmounts when the status says not mounted and remounts when
        /// it says mounted, letting unmount errors reach the caller; Mount always remounts;
        /// MatchStatusToReality only flips the flag. Any other value, such as None, does nothing.
        /// </summary>
        public virtual void EnsureStatusReflectsReality()
        {
            if (!DoesStatusReflectReality())
            {
                if ((ActionOnMountStatusMismatch == ActionOnMountStatusMismatch.Unmount)
                    || (!isMounted && ActionOnMountStatusMismatch == ActionOnMountStatusMismatch.MatchRealityToStatus))
                {
                    try
                    {
                        LogDebug("Unmounting due to reality check");
                        Unmount(true);
                    }
                    #region Catch
                    catch
                    {
                        // With the Unmount policy a failed forced unmount is tolerated; under
                        // MatchRealityToStatus the exception is rethrown.
                        if (ActionOnMountStatusMismatch != ActionOnMountStatusMismatch.Unmount)
                        {
                            throw;
                        }
                    }
                    #endregion
                }
                else if ((ActionOnMountStatusMismatch == ActionOnMountStatusMismatch.Mount)
                    || (isMounted && ActionOnMountStatusMismatch == ActionOnMountStatusMismatch.MatchRealityToStatus))
                {
                    LogDebug("Mounting due to reality check");
                    MountOnStatusMismatch();
                }
                else if (ActionOnMountStatusMismatch == ActionOnMountStatusMismatch.MatchStatusToReality)
                {
                    LogDebug("Updating status due to reality check");
                    UpdateMountStatus();
                }
            }
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Gets a path that can be used as an empty mount point for a disk
        /// Don't forget, once you're done, to:
        ///   - Unmount anything at the returned path
        ///   - Delete the empty path
        /// </summary>
        /// <returns>Path ending in a \</returns>
        public static string GetTempMountPath()
        {
            // Passes no working directory, so the random temp path is used as it stands.
            return GetTempMountPath(string.Empty, "");
        }
        /// <summary>
        /// Takes a random temp file path; with a working directory it keeps only the file name,
        /// without extension, under that directory. It then appends the suffix and creates the
        /// directory. Example: random name x1.tmp, working directory C:\work and suffix '_vss' give
        /// C:\work\x1_vss; without a working directory the full random path, extension included,
        /// gets the suffix.
        /// </summary>
        public static string GetTempMountPath(string workingDirectory, string suffix = "")
        {
            // Get the path this way to ensure uniqueness
            string path = Path.GetRandomTempFilePath().LogicalPath;

            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                path = System.IO.Path.Combine(workingDirectory, System.IO.Path.GetFileNameWithoutExtension(path));
            }
            path += suffix;
            System.IO.Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// Gets a path ending in "_difference" and the given extension
        /// </summary>
        /// <returns></returns>
        public string GetTempDifferencingMountPath(string extension)
        {
            // Same naming as GetTempMountPath but with this object's WorkingDirectory, and nothing
            // is created on disk. Example: WorkingDirectory C:\work, random name x1.tmp and
            // extension '.vhd' give C:\work\x1_difference.vhd.
            string path = Path.GetRandomTempFilePath().LogicalPath;

            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
            {
                path = System.IO.Path.Combine(WorkingDirectory, System.IO.Path.GetFileNameWithoutExtension(path));
            }

            return path + "_difference" + extension;
        }

        #endregion

        #region Virtual Members

        /// <summary>
        /// Calls the base first, then Initialize(true), which in this class leaves the stored
        /// WorkingDirectory and policy untouched.
        /// </summary>
        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            Initialize(true);
        }

        public virtual void ClearIsMounted()
        {
            isMounted = false;
        }

        #endregion

        #region Private / Helper

        protected virtual void Initialize(bool deserializing)
        {
            if (!deserializing)
            {
                workingDirectory = BasicPreferences.GetInstance().TempPath;
                actionOnMountStatusMismatch = ActionOnMountStatusMismatch.Unmount;
            }
        }

        /// <summary>
        /// The check is repeated so that a call outside EnsureStatusReflectsReality does nothing
        /// when the status already matches; a mismatching bool is simply flipped.
        /// </summary>
        protected virtual void UpdateMountStatus()
        {
            if (!DoesStatusReflectReality())
            {
                isMounted = !isMounted;
            }
        }

        #endregion
    }

    /// <summary>
    /// Settings object whose change notifications go to the actor from MountToolConfiguration and
    /// can be switched off through a persisted flag that starts as true.
    /// </summary>
    [Serializable]
    [ClassSettingAttribute(ClassSectionType.Hex)]
    public class DataChangedSettingsObject : SettingsBase
    {
        [Setting]
        protected bool _enableDataChangedNotifications = true;
        protected DataChangedSettingsObject() { }
        public DataChangedSettingsObject(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        public virtual bool EnableDataChangedNotifications
        {
            get
            {
                return _enableDataChangedNotifications;
            }
            set
            {
                _enableDataChangedNotifications = value;
            }
        }
        //Override this to "raise" your own OnDataChanged event handler
        protected virtual void OnDataChanged()
        {
            if (_enableDataChangedNotifications)
            {
                MountToolConfiguration.GetDataChangedActor().DataChangedAction();
            }
        }
    }

    /// <summary>
    /// VSS implementation of mountable object
    /// </summary>
    [Serializable]
    [ClassSettingAttribute(ClassSectionType.Hex)]
    public class SnapshotMountable : BaseMountable, ISnapshotMountable
    {
        //\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy358
        [LocalizedSetting]
        static string lsExCannotChangeMountPoint = "Cannot change the mount point while mounted";
        /// <summary>
        /// Message for the ApplicationException thrown when exposing a snapshot fails or cannot be
        /// confirmed.
        /// </summary>
        [LocalizedSetting]
        static string lsExVSSInconsistentStates = "VSS is reporting inconsistent states";

        /// <summary>
        /// Prefix of VSS shadow copy device paths; a snapshot root is this prefix plus the copy
        /// number, and IsSnapshotPath, GetSnapshotRoot and TranslatePath all key on it.
        /// </summary>
        private const string SHADOW_COPY_PATH_ROOT = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy";

        // VSS has both a concept of exposure and mounting

        // Mounting is done to put the SS onto the filesystem.  It is for filesystem portability/flexibility.
        // Mounting is something VSS does only when explicitly directed.  The snapshot volume is not automatically mounted.

        // Exposure is done to make the filesystem available to clients (other than VSS itself).
        // Exposure is done to the root path of a mounted volume to make the FS aware of SS's
        // Exposure to other paths (not volume mount points) is done to make it available for mapping to network shares
        //
        // You can only expose a mounted snapshot volume.
        // You can actually expose just the root of your snapshot, given a proper permalink.
        // This function, though, uses the less durable variable link feature
        // AFAICT, mounting allows you to get directory info but not file-stat or handle-open it.

        private bool? isClientAccessible;

        #region Settings

        [Setting]
        private Guid snapshotGuid;
        [Setting]
        private string snapshotRoot;
        /// <summary>
        /// Caller-chosen path, or the path VSS reports after exposing; when it is empty,
        /// ExposedPath falls back to tempExposedPath.
        /// </summary>
        [Setting]
        private string exposedPath;
        /// <summary>
        /// Path generated by MountSnapshot, either a temp folder or the client-accessible share
        /// path.
        /// </summary>
        [Setting]
        private string tempExposedPath;
        [Setting]
        private DriveLetter currentSourceDrive;
        [Setting]
        private DateTime snapshotTimeUTC;
        #endregion

        #region Public

        public Guid SnapshotGuid
        {
            get
            {
                return snapshotGuid;
            }
        }

        public string SnapshotRoot
        {
            get
            {
                return snapshotRoot;
            }
        }

        #region IMountable Methods

        string IMountable.SourcePath
        {
            get { return SnapshotRoot; }
        }

        /// <summary>
        /// The getter prefers the explicit path over the generated one. The setter only guards
        /// against a change while mounted.
        /// </summary>
        public string ExposedPath
        {
            get
            {
                if (string.IsNullOrEmpty(exposedPath))
                {
                    return tempExposedPath;
                }
                return exposedPath;
            }
            set
            {
                if (IsMounted)
                {
                    throw new ApplicationException(lsExCannotChangeMountPoint);
                }
            }
        }

        #endregion

        /// <summary>
        /// Captures what later calls need: the snapshot GUID, the snapshot root taken from the
        /// device path, the source drive, and the restore point in UTC, which is used to build the
        /// client-accessible path.
        /// </summary>
        public SnapshotMountable(IVSSBackupLocationProperties props)
        {
            snapshotGuid = props.VssSnapshotGuid;
            snapshotRoot = GetSnapshotRoot(props.DeviceSnapshotPath);
            currentSourceDrive = props.CurrentSourceDrive;
            snapshotTimeUTC = props.RestorePoint.ToUniversalTime();
            workingDirectory = BasicPreferences.GetInstance().TempPath;
        }

        public SnapshotMountable(IVSSBackupLocationProperties props, string exposedPath)
            : this(props)
        {
            this.exposedPath = exposedPath;
        }

        public SnapshotMountable(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Loads the localized values of the static message fields once per type, before any
        /// instance is used.
        /// </summary>
        static SnapshotMountable()
        {
            LocalizedSettings.Load(typeof(SnapshotMountable));
        }

        #endregion

        #region Protected / Private

        /// <summary>
        /// NotMounted when the exposed directory is absent; PathExists when it exists but the
        /// exposed name VSS reports differs from ExposedPath when compared as Path values; Mounted
        /// when they match.
        /// </summary>
        protected MountStatusIs GetMountStatus()
        {
            if (!MountToolLib.Providers.VHD.VHDBackupHelper.DirectoryExists(ExposedPath))
                return MountStatusIs.NotMounted;

            WelmeVio.VSSInterop.IVssSnapshotProperties props = WelmeVio.Replicator.VssFactory.CreateForQuery().GetSnapshotProperties(snapshotGuid);
            if (Path.FromString(props.ExposedName) != Path.FromString(this.ExposedPath))
                return MountStatusIs.PathExists;

            return MountStatusIs.Mounted;
        }

        /// <summary>
        /// Clears the flag first so that Mount starts from an unmounted state.
        /// </summary>
        protected override void MountOnStatusMismatch()
        {
            ClearIsMounted();
            Mount(false, true);
        }

        public override void ClearIsMounted()
        {
            isMounted = false;
        }

        /// <summary>
        /// Client-accessible snapshots are reached through a share path that needs no exposure, so
        /// they always count as matching. Otherwise only not mounted with no directory, or mounted
        /// with VSS exposing at ExposedPath, is consistent, and PathExists is always a mismatch.
        /// </summary>
        public override bool DoesStatusReflectReality()
        {
            if (IsClientAccessible)
                return true;

            MountStatusIs currState = GetMountStatus();
            // not mounted and isn't exposed - normal state
            if (!IsMounted && currState == MountStatusIs.NotMounted)
            {
                return true;
            }
            // mounted and exposed - normal state
            if (IsMounted && currState == MountStatusIs.Mounted)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests only the ClientAccessible bit of the snapshot attributes; other flags do not
        /// affect the result.
        /// </summary>
        public static bool IsClientAccessibleVSS(WelmeVio.VSSInterop.IVssSnapshotProperties props)
        {
            return (props.SnapshotAttributes & WelmeVio.VSSInterop.SnapshotLibraryAttributes.ClientAccessible) == WelmeVio.VSSInterop.SnapshotLibraryAttributes.ClientAccessible;
        }

        public string GetClientAccessiblePath()
        {
            return String.Format(@"\\localhost\{0}$\@GMT-{1:yyyy.MM.dd-HH.mm.ss}\", currentSourceDrive.Letter, snapshotTimeUTC);
        }

        /// <summary>
        /// Flags are ignored, because a snapshot is always exposed the same way.
        /// </summary>
        public override void Mount(bool readOnlyIGNORED, bool allowNoPartitionsIGNORED)
        {
            MountSnapshot();
        }

        /// <summary>
        /// Makes an existing snapshot available to the client
        /// </summary>
        public void MountSnapshot()
        {
            // For a client-accessible snapshot, mounting only records the share path and sets the
            // flag, with no reference count. Otherwise a temp folder ending in _vss is created
            // when no path is known, the snapshot's reference count is raised through the command
            // daemon, and VSS exposes the snapshot unless it already reports it exposed at this
            // path.
            WelmeVio.VSSInterop.IVssQuery query = WelmeVio.Replicator.VssFactory.CreateForQuery();
            if (IsClientAccessible)
            {
                tempExposedPath = GetClientAccessiblePath();
                WelmeVio.Logging.EventLog.AlternateLog("SnapshotMountable", String.Format("Client accessible snapshot '{0}' is exposed as '{1}'", snapshotGuid, tempExposedPath));
                isMounted = true;
                return;
            }
            else
            {
                if (string.IsNullOrEmpty(this.ExposedPath))
                {
                    // Only the temp path is set; ExposedPath then returns it because exposedPath
                    // is still empty.
                    tempExposedPath = GetTempMountPath(workingDirectory, "_vss");
                }
                WelmeVio.Logging.EventLog.AlternateLog("SnapshotMountable", String.Format("Exposing snapshot '{0}' at '{1}'", snapshotGuid, tempExposedPath));
            }
            #region Expose the snapshot
            try
            {
                WelmeVio.VSSInterop.IVssSnapshotProperties props = query.GetSnapshotProperties(this.SnapshotGuid);
                // The count is raised before exposing, so that Unmount, which unexposes only when
                // its decrement reaches zero, leaves the snapshot exposed while another holder
                // remains.
                WelmeVio.Commands.Remoting.CommandDaemonProxy.Instance.Execute<int>(
                    () => WelmeVio.RefCountManager.GuidRefCountManager<WelmeVio.SnapshotsRefCountManager>.Instance.IncrementRefCount(SnapshotGuid));
                if (Path.FromString(props.ExposedName) != Path.FromString(this.ExposedPath))
                {
                    // VSS returns the path it actually used, which becomes exposedPath.
                    this.exposedPath = query.ExposeSnapshot(this.snapshotGuid, WelmeVio.VSSInterop.ExposureType.Local, this.ExposedPath);
                }
            }
            #region Catch
            catch (WelmeVio.VSSInterop.SnapshotException ex)
            {
                // this can happen if exposure has already occured but our interface hasn't updated
                WelmeVio.Logging.EventLog.AlternateLog("SnapshotMountable", "Failed to mount - the VSS system is reporting inconsistent results: " + ex.Message);
                // The exposure failed, so this user's count is given back.
                WelmeVio.Commands.Remoting.CommandDaemonProxy.Instance.Execute<int>(
                    () => WelmeVio.RefCountManager.GuidRefCountManager<WelmeVio.SnapshotsRefCountManager>.Instance.DecrementRefCount(SnapshotGuid));
                // Wraps the VSS failure, after the count has been given back, as the localized
                // inconsistency error.
                throw new ApplicationException(lsExVSSInconsistentStates, ex);
            }
            #endregion
            #endregion
            #region Unexpose it if it didn't work
            // Confirms the exposure through GetMountStatus; on anything but Mounted it tries a
            // forced Unmount, ignoring errors, and then throws.
            if (GetMountStatus() == MountStatusIs.Mounted)
            {
                isMounted = true;
                WelmeVio.Logging.EventLog.AlternateLog("SnapshotMountable", String.Format("Successfully exposed snapshot '{0}' at '{1}'", snapshotGuid, this.ExposedPath));
            }
            else
            {
                #region Catch
                try
                {
                    this.Unmount(true);
                }
                catch
                {
                    // ignore - we tried
                }
                #endregion
                throw new ApplicationException(lsExVSSInconsistentStates);
            }
            #endregion
        }

        /// <summary>
        /// Client-accessible snapshots only clear the flag. Otherwise, when GetMountStatus reports
        /// more than NotMounted, the reference count is lowered and only the holder whose decrement
        /// reaches zero asks VSS to unexpose and removes the directory, while every caller clears
        /// both paths. In the remaining case only the flag is cleared.
        /// </summary>
        public override void Unmount(bool forceIGNORED)
        {
            WelmeVio.Logging.EventLog.AlternateLog("SnapshotMountable", String.Format("Unexposing snapshot '{0}' from '{1}'", snapshotGuid, tempExposedPath));

            if (IsClientAccessible)
            {
                isMounted = false;
                return;
            }

            WelmeVio.VSSInterop.IVssQuery query = WelmeVio.Replicator.VssFactory.CreateForQuery();

            if (GetMountStatus() > MountStatusIs.NotMounted)
            {
                #region Unexpose the snapshot
                if (WelmeVio.Commands.Remoting.CommandDaemonProxy.Instance.Execute<int>(
                    () => WelmeVio.RefCountManager.GuidRefCountManager<WelmeVio.SnapshotsRefCountManager>.Instance.DecrementRefCount(SnapshotGuid)) == 0)
                {
                    query.UnexposeSnapshot(this.snapshotGuid);
                    if (!string.IsNullOrEmpty(ExposedPath))
                    {
                        #region Catch
                        try
                        {
                            // Non-recursive delete, so only an empty mount folder is removed;
                            // errors are ignored.
                            System.IO.Directory.Delete(ExposedPath);
                        }
                        catch
                        {
                            // ignore
                        }
                        #endregion
                    }
                }
                tempExposedPath = "";
                exposedPath = "";
                #endregion
            }
            isMounted = false;
        }

        /// <summary>
        /// Queried from VSS on first use and cached in the nullable field, so later calls make no
        /// VSS query.
        /// </summary>
        public bool IsClientAccessible
        {
            get
            {
                if (!isClientAccessible.HasValue)
                {
                    WelmeVio.VSSInterop.IVssSnapshotProperties props = WelmeVio.Replicator.VssFactory.CreateForQuery().GetSnapshotProperties(snapshotGuid);
                    isClientAccessible = IsClientAccessibleVSS(props);
                }
                return isClientAccessible.Value;
            }
        }

        // assumes trailing '\' for dir
        public string TranslatePath(string fromPath)
        {
            //Exclude share root from path translation
            if (!IsMounted || fromPath.TrimEnd('\\').Length == 0)
            {
                // Unmounted objects and share roots such as '\' or an empty string pass through
                // unchanged.
                return fromPath;
            }

            // If it isn't a snapshot path, place it under the exposed path without its volume root
            if (!fromPath.StartsWith(SHADOW_COPY_PATH_ROOT, StringComparison.InvariantCultureIgnoreCase))
            {
                // A normal path keeps its part below the volume root under the exposed folder:
                // with ExposedPath E:\mnt\x and data\a.txt below the root, the result is
                // E:\mnt\x\data\a.txt.
                Path path = Path.FromString(fromPath);
                return ExposedPath.TrimEnd('\\') + @"\" + path.PathWithoutVolumeRoot.LogicalPath;
            }

            // Only a path of this very shadow copy is translated; copy 35 is not copy 3. The
            // comparison here is case sensitive, unlike the StartsWith check above.
            if (GetSnapshotRoot(fromPath) != snapshotRoot)
            {
                return fromPath;
            }
            // assume no trailing '\'
            return ExposedPath.TrimEnd('\\') + @"\" + fromPath.Substring(snapshotRoot.Length + 1);
        }

        /// <summary>
        /// Strips the snapshot root and any leading backslashes, so for root R the path R\dir\f
        /// gives dir\f; non-snapshot paths come back unchanged.
        /// </summary>
        public string GetRelativePathFromSnapshotRoot(string snapshotPath)
        {
            if (!IsSnapshotPath(snapshotPath))
            {
                return snapshotPath;
            }

            return snapshotPath.Substring(GetSnapshotRoot(snapshotPath).Length).TrimStart('\\');
        }

        public virtual bool IsSnapshotPath(string path)
        {
            // Case-sensitive, unlike the ignore-case prefix test in TranslatePath.
            return path.StartsWith(SHADOW_COPY_PATH_ROOT);
        }

        /// <summary>
        /// Null and non-snapshot paths are returned unchanged. Otherwise exactly one trailing
        /// backslash is appended so that a backslash after the prefix always exists, and the root
        /// is everything before it: the prefix plus '12\dir\f' and the prefix plus '12' alone both
        /// give the prefix plus '12'.
        /// </summary>
        public virtual string GetSnapshotRoot(string path)
        {
            if ((path == null) || !IsSnapshotPath(path))
            {
                return path;
            }

            path = path.TrimEnd('\\') + @"\";

            int end = path.IndexOf('\\', SHADOW_COPY_PATH_ROOT.Length);
            return path.Substring(0, end);
        }

        #endregion

    }
}
