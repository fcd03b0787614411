using System;
using System.Collections.Generic;
using System.Linq;
using WelmeVio.IO;

namespace MountToolLib
{
    /// <summary>
    /// Tells the caller what to do when the recorded mount status and the real state differ.
    /// </summary>
    public enum ActionOnMountStatusMismatch
    {
        None,
        Unmount,
        Mount,
        MatchRealityToStatus,
        MatchStatusToReality
    }

    public delegate void ExposeMountableEventHandler(object sender, ExposeMountableEventArgs args);

    public delegate void UnexposeMountableEventHandler(object sender, UnexposeMountableEventArgs args);

    /// <summary>
    /// Implemented by objects that describe non-specific backup types; e.g. any number of machines found in a backup.
    /// </summary>
    public interface IBackupInformation
    {
        // Details about the info
        DateTime DateTime { get; }
        string OriginalMachineName { get; }

        // Details that are irrelevant if this is not a machine
        IMountableDrive[] AvailableDrives { get; }
        IBackupInformation[] AvailableGuests { get; }
    }

    /// <summary>
    /// An interface that describes the properties that a backup location must have.
    /// </summary>
    public interface IBackupLocationProperties
    {
        DateTime RestorePoint { get; }
        string BackupPath { get; }
        string FullDataPath { get; }
        string OriginatingMachine { get; }
        bool IsVSSBackup { get; }
    }

    /// <summary>
    /// The properties of a backup location that is held in a VSS snapshot.
    /// </summary>
    public interface IVSSBackupLocationProperties : IBackupLocationProperties
    {
        string DeviceSnapshotPath { get; }
        Guid VssSnapshotGuid { get; }
        DriveLetter CurrentSourceDrive { get; }
    }

    public interface IDataChangedActor
    {
        void DataChangedAction();
    }

    /// <summary>
    /// This is the basic interface for retrieving services from MountToolB.
    /// 
    /// For a full service, use IMountToolUIService instead.
    /// </summary>
    public interface IMountToolService : IDataChangedActor
    {
        void RequestExposeMountable(ExposeMountableEventArgs args);
        void RequestUnexposeMountable(UnexposeMountableEventArgs args);
        void Mount(IMountableDrive driveDetails, bool readOnly, bool allowNoPartitions);
        void Unmount(IMountableDrive driveDetails, bool force);
        IMountableDrive GetMountableForSingleVHD(Guid vssSnapshotGuid, string vhdPath);
        IMountableDrive GetMountableForSingleVHD(string vhdPath);
        void EnsureStatusReflectsReality();
        /// <summary>
        /// Retrieve a full list of all mounted instances.
        /// </summary>
        List<IMountableDrive> CurrentMountList { get; }
    }

    /// <summary>
    /// All is the union of HyperV and NonHyperV.
    /// </summary>
    [Flags]
    public enum SnapshotTypes
    {
        None = 0x0,
        HyperV = 0x1,
        NonHyperV = 0x2,
        All = 0x03
    }

    /// <summary>
    /// The interface for retrieving the full feature set of MountToolB.
    /// </summary>
    public interface IMountToolUIService : IMountToolService
    {
        List<DriveLetter> GetLocalDrivesWithSnapshots(bool searchRemovableMedia);

        int MaxRestorePoints { get; set; }

        bool AutoSaveChanges { get; set; }

        /// <summary>
        /// Even if notifications are not enabled - upon request, this object will return a full list of all backups it wants to advertise.
        /// Exceptions may be thrown, but the backup will still be returned.  E.g. in restoring a virtual machine from a backup, an exception will occur indicating whether there was a catastrophic failure to restore the guest VM itself.  The backup may still be available for viewing - e.g. if only some of the machines could not be restored.
        /// </summary>
        /// <returns></returns>
        /// <param name="numBackupsNotChecked">The number of backups that wasn't handed to this host because they're too new to be interesting</param>
        List<IBackupInformation> GetAvailableBackups(DriveLetter drive, SnapshotTypes types, out int numBackupsNotChecked, out Dictionary<IBackupLocationProperties, Exception> corruptedBackups);
        List<IBackupInformation> GetAvailableBackups(string path, SnapshotTypes types, out int numBackupsNotChecked, out Dictionary<IBackupLocationProperties, Exception> corruptedBackups);

        /// <summary>
        /// Register to this event to respond when MultipleVolumes Events occur. The sender arg should always be the mountable drive, and the arg is MountMultipleVolumesEventArgs, or MountNoPartition events. 
        /// </summary>
        event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;
        event EventHandler<SearchForBackupsEventArgs> HandleSearchForBackups;

        /// <summary>
        /// Retrieve a list of available drive letters on the system (overriding reserved drives).
        /// </summary>
        /// <returns></returns>
        List<DriveLetter> GetAvailableDriveLetters();

        /// <summary>
        /// Retrieve a list of available drive letters on the system.
        /// </summary>
        /// <returns></returns>
        List<DriveLetter> GetUnreservedAvailableDriveLetters();

        /// <summary>
        /// Reserve specific drive letters.
        /// </summary>
        /// <param name="letters"></param>
        void SetReservedDriveLetters(params DriveLetter[] letters);

        /// <summary>
        /// Clear any reserved drive letters.
        /// </summary>
        void ClearReservedDriveLetters();
    }

    /// <summary>
    /// Interface to indicate that a single object can be mounted / unmounted.
    /// </summary>
    public interface IMountable
    {
        // Returns true if the implementor attempts to return true for DoesStatusReflectReality - e.g. MountableDrives may have
        // two MountableVHDs on a host, and two MountablePartitions to mount as drive letters.
        bool DoesStatusReflectReality();

        /// <summary>
        /// allowNoPartitions lets a mount succeed on a disk that has no partitions to expose.
        /// </summary>
        void Mount(bool readOnly, bool allowNoPartitions);
        void Unmount(bool force);
        void ClearIsMounted();
        void EnsureStatusReflectsReality();
        bool IsMounted { get; }
        string SourcePath { get; }
        string ExposedPath { get; set; }     // read-only mountables simply return SourcePath, writeable mountables will do something useful.
        string WorkingDirectory { get; set; }
        ActionOnMountStatusMismatch ActionOnMountStatusMismatch { get; set; }
    }

    public interface IMountableCompareParameters
    {
        bool IsSameMountableParameters(IMountable other);
    }

    /// <summary>
    /// Interface representing anything that can be mounted.
    /// </summary>
    public interface IMountableDrive : IMountable
    {
        Guid TaskId { get; }
        DriveLetter MountedDriveLetter { get; set; }
        string OriginalSourceString { get; }
        DateTime OriginalDateTime { get; }

        /// <summary>
        /// Register to this event to respond when MultipleVolumes Events occur. The sender arg should always be the mountable drive, and the arg is MountMultipleVolumesEventArgs, or MountNoPartition events. 
        /// </summary>
        event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;
    }

    /// <summary>
    /// Represents an exposed partition ( usually a FAT or NTFS partition, but it could be anything).
    /// </summary>
    public interface IMountablePartition : IMountable
    {
        /// <summary>
        /// The VirtualPartitionIndex property is the virtual index assigned to the partition by the VHD API. 
        /// Note that the value of the VirtualPartitionIndex is typically the index of the VHD partition minus 1, if the VHD:
        ///     contains 1 or more extra partitions to those found inside the VHD.
        /// A 1 greater than the index of the partition inside the VHD, if the VHD only has a single partition.
        /// 
        /// This is calculated and cached during a Mount API call. Until then,the VirtualPartitionIndex will reflect the index 
        /// the partition has on the source VHD.
        /// 
        /// Seriously ... Always retreive this after a Mount API call.
        /// </summary>
        uint PartitionIndex { get; }

        /// <summary>
        /// PartitionSize property is the size in bytes of the partition, if it is known, otherwise it is 0. 
        /// </summary>
        ulong Size { get; }

        /// <summary>
        /// Seriously ... Always retreive this after a Mount API call.
        /// 
        /// <see cref="PartitionIndex"/>
        /// </summary>
        string VolumeName { get; }
    }

    public interface IVHDCreator
    {
        void CreateFixedVHD(string filePath, ulong vhdSize);
        void CreateDynamicVHD(string filePath, ulong vhdSize);
        uint MountSpecificVHD(string filePath, bool ro);

        void UnmountSpecificVHD(string filePath, bool force);
    }

    /// <summary>
    /// Represents a virtual hard disk that can be mounted, along with the operations on its differencing chain.
    /// </summary>
    public interface IVHDMountable : IMountable
    {
        uint VHDPartitions { get; }
        new string SourcePath { get; set; }
        /// <summary>
        /// Partition indexes of the returned volumes are only reliable after Mount.
        /// </summary>
        IMountablePartition[] GetMountableVolumes();
        bool MountViaDifferencingVhd { get; set; }
        /// <summary>
        /// Rewrites the parent path that is stored in the child.
        /// </summary>
        void Reconnect(string child, string parent);
        void Merge(string source, string dest);
        string GetParent(string child);
        /// <summary>
        /// Creates a child disk whose reads fall through to the parent. Writes go to the child
        /// only.
        /// </summary>
        void CreateDifferencing(string child, string parent);
        ulong GetVHDSize(string vhdPath);
        bool IsApiAvailable { get; }
        bool IsMergeSupported { get; }
        bool IsAssignRequired { get; }
        bool KeepDifferencing { get; set; }
    }

    /// <summary>
    /// A mountable virtual hard disk that also reports details of the attached device.
    /// </summary>
    public interface IVHDMountableInfo : IVHDMountable
    {
        string DriveDeviceID { get; }
        string MountedVhd { get; }
        uint DeviceNumber { get; }
    }
}
