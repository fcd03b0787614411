#pragma warning disable S101
#pragma warning disable S1199
#pragma warning disable S2257
#pragma warning disable S1118
#pragma warning disable S2291

using System;
using System.Management;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using RealimgTiny;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
    public struct VDS_PARTITION_INFO_MBR
    {
        private byte partitionType;
        private int bootIndicator;
        private int recognizedPartition;
        private uint hiddenSectors;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct VDS_PARTITION_INFO_GPT
    {
        private Guid partitionType;
        private Guid partitionId;
        private ulong attributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
        private string name;
    }

    public struct VDS_PARTITION_INFO_UNION
    {
        public VDS_PARTITION_INFO_GPT Gpt;

    }

    /// <summary>
    /// The marshaler copies fields by position, so field order and sizes must match the native
    /// VDS_DISK_PROP exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VDS_DISK_PROP
    {
        public Guid id;
        public VDS_DISK_STATUS Status;
        public VDS_LUN_RESERVE_MODE ReserveMode;
        public VDS_HEALTH health;
        public uint dwDeviceType;
        public uint dwMediaType;
        public ulong ullSize;
        public uint ulBytesPerSector;
        public uint ulSectorsPerTrack;
        public uint ulTracksPerCylinder;
        public uint ulFlags;
        public VDS_STORAGE_BUS_TYPE BusType;
        public VDS_PARTITION_STYLE PartitionStyle;
        /// <summary>
        /// Holds either the MBR signature or the GPT disk GUID. Read dwSignature only when
        /// PartitionStyle is VDS_PST_MBR, and DiskGuid only when it is VDS_PST_GPT.
        /// </summary>
        public Signature Signature;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszDiskAddress;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszFriendlyName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszAdaptorName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszDevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VDS_PARTITION_PROP
    {
        public VDS_PARTITION_STYLE PartitionStyle;
        public uint ulFlags;
        public uint ulPartitionNumber;
        public ulong ullOffset;
        public ulong ullSize;
        public VDS_PARTITION_INFO_UNION PartitionInfoUnion;
    }

    public enum VDS_VOLUME_TYPE
#pragma warning disable S1066
        // ReSharper disable UnusedMember.Global
        // ReSharper disable InconsistentNaming
        // ReSharper disable CommentTypo
        // ReSharper disable IdentifierTypo
    {
        VDS_VT_UNKNOWN = 0,
        VDS_VT_SIMPLE = 10,
        VDS_VT_SPAN = 11,
        VDS_VT_STRIPE = 12,
        VDS_VT_MIRROR = 13,
        VDS_VT_PARITY = 14
    }

    public enum VDS_SAN_POLICY
    {
        VDS_SP_UNKNOWN = 0,         // Unknown SAN OS policy
        VDS_SP_ONLINE = 1,          // Bring all SAN disks online
        VDS_SP_OFFLINE_SHARED = 2,  // Offline all shared disks
        VDS_SP_OFFLINE = 3,         // Offline all SAN disks not on boot, system, or pagefile disks
        VDS_SP_OFFLINE_INTERNAL = 4,// Offline all SAN disks not on boot, system, or pagefile disks
        VDS_SP_MAX = 5              // Maximum value
    }

    public enum VDS_VDISK_STATE
    {
        VDS_VST_UNKNOWN = 0,
        VDS_VST_ADDED = 1,
        VDS_VST_OPEN = 2,
        VDS_VST_ATTACH_PENDING = 3,
        VDS_VST_ATTACHED_NOT_OPEN = 4,
        VDS_VST_ATTACHED = 5,
        VDS_VST_DETACH_PENDING = 6,
        VDS_VST_COMPACTING = 7,
        VDS_VST_MERGING = 8,
        VDS_VST_EXPANDING = 9,
        VDS_VST_DELETED = 10,
        VDS_VST_MAX = 11
    }

    /// <summary>
    /// Only NONE (0) is defined, so any combination of these flags is 0.
    /// </summary>
    [Flags]
    public enum DETACH_VIRTUAL_DISK_FLAG : int
    {
        DETACH_VIRTUAL_DISK_FLAG_NONE = 0x00000000
    }

    /// <summary>
    /// The numbers come from the native definition and are not in sequence. Each value must stay as
    /// it is; member order does not matter.
    /// </summary>
    public enum VDS_VOLUME_STATUS
    {
        VDS_VS_UNKNOWN = 0,
        VDS_VS_ONLINE = 1,
        VDS_VS_NO_MEDIA = 3,
        VDS_VS_FAILED = 5,
        VDS_VS_OFFLINE = 4
    }

    public enum VDS_FILE_SYSTEM_TYPE
    {
        VDS_FST_UNKNOWN = 0,
        VDS_FST_RAW = 1,
        VDS_FST_FAT = 2,
        VDS_FST_FAT32 = 3,
        VDS_FST_NTFS = 4,
        VDS_FST_CDFS = 5,
        VDS_FST_UDF = 6,
        VDS_FST_EXFAT = 7
    }

    public enum VDS_TRANSITION_STATE
    {
        VDS_TS_UNKNOWN = 0,
        VDS_TS_STABLE = 1,
        VDS_TS_EXTENDING = 2,
        VDS_TS_SHRINKING = 3,
        VDS_TS_RECONFIGING = 4,
        VDS_TS_RESTRIPING = 8
    }

    /// <summary>
    /// Each value is a single bit, and several are combined in VDS_VOLUME_PROP.ulFlags. Test with a
    /// bitwise AND; for example, 0x3 means both system and boot volume.
    /// </summary>
    public enum VDS_VOLUME_FLAG
    {
        VDS_VF_SYSTEM_VOLUME = 0x00000001,      // The volume contains the \WINDOWS directory, \system32 directory, or paging file.
        VDS_VF_BOOT_VOLUME = 0x00000002,        // Boot volume.
        VDS_VF_ACTIVE = 0x00000004,             // Indicates whether the volume is the active volume.
        VDS_VF_READONLY = 0x00000008,           // Indicates whether the volume is read-only.
        VDS_VF_HIDDEN = 0x00000010,             // Indicates whether the drive letter is currently hidden.
        VDS_VF_CAN_EXTEND = 0x00000020,         // Indicates whether the volume can be extended.
        VDS_VF_CAN_SHRINK = 0x00000040,         // Indicates whether the volume can shrink.
        VDS_VF_PAGEFILE = 0x00000080,           // Indicates whether the volume contains a paging file.
        VDS_VF_HIBERNATION = 0x00000100,        // Indicates whether the volume contains a hibernation file.
        VDS_VF_CRASHDUMP = 0x00000200,          // Indicates whether the volume contains a crash dump file.
        VDS_VF_INSTALLABLE = 0x00000400,        // Indicates whether the system partition where the LDM system metadata partition resides.
        VDS_VF_LBN_REMAP_ENABLED = 0x00000800,  // Whether the hardware can hot relocate bad blocks on the volume.
        VDS_VF_FORMATTING = 0x00001000,         // Whether the volume is being formatted or a format has been requested.
        VDS_VF_NOT_FORMATTABLE = 0x00002000,    // Whether the volume is not formatable or a format has been requested.
        VDS_VF_NTFS_NOT_SUPPORTED = 0x00004000, // Whether NTFS format is not supported.
        VDS_VF_FAT32_NOT_SUPPORTED = 0x00008000,// Whether FAT32 format is not supported.
        VDS_VF_FAT_NOT_SUPPORTED = 0x00010000,  // Whether FAT format is not supported and not REFS support 16-Bit version of FAT with NTFS compression Format.
        VDS_VF_NO_DEFAULT_DRIVE_LETTER = 0x00020000, // Whether the volume cannot be assigned a default drive letter
        VDS_VF_PERMANENTLY_DISMOUNTED = 0x00040000,  // Whether the volume has been permanently dismounted
        VDS_VF_PERMANENT_DISMOUNT_SUPPORTED = 0x00080000, // Whether the volume supports being permanently dismounted
        VDS_VF_SHADOW_COPY = 0x00100000,    // Whether the volume is a shadow copy
        VDS_VF_FVE_ENABLED = 0x00200000,    // Whether the volume is a Fully Encrypted Volume (FVE)
        VDS_VF_DIRTY = 0x00400000           // Whether the volume is dirty
    }

    /// <summary>
    /// VDS_H_MAX and VDS_H_REMOVING share the value 11, so converting 11 to text may give either
    /// name. Compare by value, not by name.
    /// </summary>
    public enum VDS_HEALTH
    {
        VDS_H_UNKNOWN = 0,          // health is unknown
        VDS_H_HEALTHY = 1,          // volume\disk\etc is healthy.
        VDS_H_REBUILDING = 2,       // volume\disk\etc is rebuilding.
        VDS_H_STALE = 3,            // volume\disk\etc is stale
        VDS_H_FAILING = 4,          // volume\disk\etc is failing
        VDS_H_FAILING_REDUNDANCY = 5, // Same as above but disk is redundant.
        VDS_H_FAILED_REDUNDANCY = 6,// Disk\etc failed, recoverable but redundancy is lost.
        VDS_H_FAILED_REDUNDANCY_FAILING = 7, // Same as above but disk is redundant.
        VDS_H_FAILED = 8,           // \disk\etc can't be recovered.
        VDS_H_REPLACED = 9,         // \disk\etc has been moved
        VDS_H_PENDING_FAILURE = 10, // \disk\etc is close to failure
        VDS_H_REMOVING = 11,        // \disk\etc is being removed
        VDS_H_MAX = 11              // max health value
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VDS_VOLUME_PROP
    {
        public Guid id;
        public VDS_VOLUME_TYPE type;
        public VDS_VOLUME_STATUS status;
        public VDS_HEALTH health;
        public VDS_TRANSITION_STATE TransitionState;
        public ulong ullSize;
        /// <summary>
        /// A bit set of VDS_VOLUME_FLAG values; see that enum for how to test them.
        /// </summary>
        public uint ulFlags;
        public VDS_FILE_SYSTEM_TYPE RecommendedFileSystemType;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;
    }

    public enum VDS_LUN_RESERVE_MODE
    {
        VDS_LRM_NONE = 0,           // None or unreserved mode
        VDS_LRM_EXCLUSIVE_RW = 1,   // Exclusive mode with read\write access
        VDS_LRM_EXCLUSIVE_RO = 2,   // Exclusive mode with read-only access
        VDS_LRM_SHARED_RO = 3,      // Shared mode with read-only access
        VDS_LRM_SHARED_RW = 4,      // Shared mode with read\write access
    };

    /// <summary>
    /// VDSBusTypeFileBackedVirtual (0xF) lies above VDSBusTypeMax (0xE), so a range check against
    /// VDSBusTypeMax would reject file-backed virtual disks.
    /// </summary>
    public enum VDS_STORAGE_BUS_TYPE
    {
        VDSBusTypeUnknown = 0,          //Reserved for compatibility with the definitions in the storage.h
        VDSBusTypeScsi = 0x1,           //Small computer system interface
        VDSBusTypeAtapi = 0x2,          //Advanced technology attachment
        VDSBusTypeAta = 0x3,            //Advanced technology attachment
        VDSBusType1394 = 0x4,           //IEEE 1394
        VDSBusTypeSsa = 0x5,            //Serial storage architecture
        VDSBusTypeFibre = 0x6,          //Fibre channel
        VDSBusTypeUsb = 0x7,            //USB
        VDSBusTypeRAID = 0x8,           //RAID
        VDSBusTypeiScsi = 0x9,          //iSCSI
        VDSBusTypeSas = 0xA,            //Serial-attached SCSI
        VDSBusTypeSata = 0xB,           //SATA
        VDSBusTypeSd = 0xC,             //Secure digital (SD)
        VDSBusTypeMmc = 0xD,            //Multimedia card (MMC)
        VDSBusTypeMax = 0xE,            //Maximum bus type enum value
        VDSBusTypeFileBackedVirtual = 0xF,  //File-Backed virtual
        VDSBusTypeMaxReserved = 0x7F    // Maximum bus type reserved enum value
    };


    /// <summary>
    /// These bits may be OR-ed together. For example, 0x1 | 0x4 = 5 asks for both software and
    /// virtual-disk providers.
    /// </summary>
    public enum VDS_QUERY_PROVIDER_FLAG
    {
        VDS_QUERY_SOFTWARE_PROVIDERS = 0x00000001,
        VDS_QUERY_HARDWARE_PROVIDERS = 0x00000002,
        VDS_QUERY_VIRTUALDISK_PROVIDERS = 0x00000004
    }

    /// <summary>
    /// As with the volume status, the numeric values must stay fixed, while the order of members is
    /// free.
    /// </summary>
    public enum VDS_DISK_STATUS
    {
        VDS_DS_UNKNOWN = 0,// The selected disk is unknown to VDS. This value is not used.
        VDS_DS_ONLINE = 1,// The selected disk is online.
        VDS_DS_NOT_READY = 2, // The media device for selected disk is not ready.
        VDS_DS_NO_MEDIA = 3,// No media device for selected disk.
        VDS_DS_FAILED = 5,   // A corrupted operating system disk cannot be recovered or the disk driver or disk controller failed.
        VDS_DS_MISSING = 6, // The selected disk has not been found by the Logical Disk Manager (LDM)).
        VDS_DS_OFFLINE = 4 // The selected disk has been set to offline.
    }

    public enum VDS_DISK_EXTENT_TYPE
    {
        VDS_DET_UNKNOWN = 0x0, // Unknown extent type
        VDS_DET_FREE = 0x1, // Free space
        VDS_DET_DATA = 0x2, // Data partition
        VDS_DET_OEM = 0x3, // OEM partition
        VDS_DET_ESP = 0x4, // EFI System partition
        VDS_DET_MSR = 0x5, // Microsoft Reserved partition
        VDS_DET_LDM = 0x6, // LDM
        VDS_DET_CLUSTER = 0x7, // Cluster partition
        VDS_DET_UNUSABLE = 0x7FFF // Unusable area
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VDS_DISK_EXTENT
    {
        public Guid diskId;
        public VDS_DISK_EXTENT_TYPE type;
        public ulong ullOffset;
        public ulong ullSize;
        public Guid volumeId;
        public Guid plexId;
        public uint memberIdx;
    }

    public enum VDS_PARTITION_STYLE
    {
        VDS_PST_UNKNOWN = 0, // Partition style is not known or not applicable.
        VDS_PST_MBR = 0x1, // Master boot record (MBR). 
        VDS_PST_GPT = 0x2 // GUID partition table (GPT).
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VDS_VDISK_PROPERTIES
    {
        public Guid Id;

        public VDS_VDISK_STATE State;

        public VIRTUAL_STORAGE_TYPE VirtualDeviceType;

        public ulong VirtualSize;

        public ulong PhysicalSize;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pDeviceName;

        public DEPENDENT_DISK_FLAG DiskFlag;

        /// <summary>
        /// A bool field in a struct marshals as a 4-byte Win32 BOOL, which keeps pParentPath at its
        /// native offset.
        /// </summary>
        public bool bIsChild;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pParentPath;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VIRTUAL_STORAGE_TYPE
    {
        // Type of virtual storage device.
        // The device types are specified in dependent header files.
        public uint DeviceId;

        // Must be GUID_NULL unless otherwise specified in dependent header,
        // for example a custom file format.
        public Guid VendorId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct VDS_FILE_SYSTEM_TYPE_PROP
    {
        public VDS_FILE_SYSTEM_TYPE type;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public char[] wszName;

        public uint ulFlags;
        public uint ulCompressionFlags;
        public uint ulMaxLableLength;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszIllegalLabelCharSet;
    }

    /// <summary>
    /// COM calls are bound by vtable slot position, so in this and every VDS interface below,
    /// member order must not change and no member may be inserted ahead of an existing one.
    /// </summary>
    [ComImport]
    [Guid("118610B7-8D94-4030-B5B8-500889788E4E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumVdsObject
    {
        /// <summary>
        /// There is only one out slot, so numberOfObjects should be 1. Next is not PreserveSig, so
        /// the end-of-list success code S_FALSE does not throw; a loop must stop when numberFetched
        /// is 0.
        /// </summary>
        void Next(uint numberOfObjects, [MarshalAs(UnmanagedType.IUnknown)] out object objectUnk, out uint numberFetched);
        void Skip(uint NumberOfObjects);
        void Reset();
        void Clone(out IEnumVdsObject Enum);
    };

    [ComImport]
    [Guid("07E5C822-F00C-47A1-8FCE-B244DA56FD06")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsDisk
    {
        void GetProperties(out VDS_DISK_PROP diskProperties);
        void GetPack(out IVdsPack ppPack);
        void GetIdentificationData(IntPtr pLunInfo);
        /// <summary>
        /// The pointer refers to plNumberOfExtents VDS_DISK_EXTENT records laid end to end. Read
        /// them by stepping Marshal.SizeOf of that struct from the start address.
        /// </summary>
        void QueryExtents(out IntPtr ppExtentArray, out uint plNumberOfExtents);
    }

    [ComImport]
    [Guid("3B69D7F5-9D94-4648-91CA-79939BA263BF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsPack
    {
        void GetProperties(IntPtr pPackProp);
        void GetProvider([MarshalAs(UnmanagedType.IUnknown)] out object ppProvider);
        /// <summary>
        /// With PreserveSig the HRESULT is returned instead of thrown, so the caller must check for
        /// a negative value before using ppEnum.
        /// </summary>
        [PreserveSig] int QueryVolumes(out IEnumVdsObject ppEnum);
        [PreserveSig] int QueryDisks(out IEnumVdsObject ppEnum);
    }

    [ComImport]
    [Guid("88306BB2-E71F-478C-86A2-79DA200A0F11")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolume
    {
        void GetProperties(out VDS_VOLUME_PROP pVolumeProperties);
    }

    [ComImport]
    [Guid("6E6F6B40-977C-4069-BDDD-AC710059F8C0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsAdvancedDisk
    {
        void GetPartitionProperties(ulong ullOffset, out VDS_PARTITION_PROP pPartitionProp);
        /// <summary>
        /// A failure comes back as the returned HRESULT, not as an exception. The service allocates
        /// the array, which the marshaler copies and frees.
        /// </summary>
        [PreserveSig]
        int QueryPartitions([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out VDS_PARTITION_PROP[] ppPartitionPropArray, out int plNumberOfPartitions);
        void CreatePartition(ulong ullOffset, ulong ullSize, IntPtr para, [MarshalAs(UnmanagedType.IUnknown)] out object ppAsync);
        void DeletePartition(ulong ullOffset, [MarshalAs(UnmanagedType.Bool)] bool bForce, [MarshalAs(UnmanagedType.Bool)] bool bForceProtected);
        void ChangeAttributes(ulong ullOffset, IntPtr para);

        /// <summary>
        /// ullOffset is the partition's starting byte offset, as in VDS_PARTITION_PROP.ullOffset,
        /// and it selects the partition the letter applies to.
        /// </summary>
        void AssignDriveLetter(ulong ullOffset, char wcLetter);
        void DeleteDriveLetter(ulong ullOffset, char wcLetter);
        void GetDriveLetter(ulong ullOffset, out char pwcLetter);
    }

    [ComImport]
    [Guid("0818A8EF-9BA9-40D8-A6F9-E22833CC771E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsService
    {
        [PreserveSig] int IsServiceReady();
        void WaitForServiceReady();
        void GetProperties(IntPtr pServiceProp);
        void QueryProviders(VDS_QUERY_PROVIDER_FLAG masks, out IEnumVdsObject ppEnum);
        void QueryMaskedDisks(out IEnumVdsObject ppEnum);
        void QueryUnallocatedDisks(out IEnumVdsObject ppEnum);
        void GetObject(Guid objectId, int type, [MarshalAs(UnmanagedType.IUnknown)] out object ppObjectUnk);
        void QueryDriveLetters(char wcFirstLetter, uint count, IntPtr pDriveLetterPropArray);
        void QueryFileSystemTypes(out IntPtr ppFileSystemTypeProps, out uint plNumberOfFileSystems);
        void Reenumerate();
        void Refresh();
        void CleanupObsoleteMountPoints();
        void Advise([MarshalAs(UnmanagedType.IUnknown)] object pSink, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void Reboot();
        void SetFlags(uint ulFlags);
        void ClearFlags(uint ulFlags);
    }

    [ComImport]
    [Guid("B481498C-8354-45F9-84A0-0BDD2832A91F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVdProvider
    {
        void QueryVDisks(out IEnumVdsObject ppEnum);
        void CreateVDisk(ref VIRTUAL_STORAGE_TYPE virtualDeviceType, [MarshalAs(UnmanagedType.LPWStr)] string pPath, [MarshalAs(UnmanagedType.LPWStr)] string pStringSecurityDescriptor, int flags, uint providerSpecificFlags, uint reserved, IntPtr pCreateDiskParameters, [MarshalAs(UnmanagedType.IUnknown)] out object ppAsync);
        void AddVDisk(ref VIRTUAL_STORAGE_TYPE virtualDeviceType, [MarshalAs(UnmanagedType.LPWStr)] string pPath, out IVdsVDisk ppVDisk);
        void GetDiskFromVDisk(IVdsVDisk pVDisk, out IVdsDisk ppDisk);
        void GetVDiskFromDisk(IVdsDisk pDisk, out IVdsVDisk ppVDisk);
    }

    [ComImport]
    [Guid("1E062B84-E5E6-4B4B-8A25-67B81E8F13E8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVDisk
    {
        void Open(int accessMask, int flags, uint readWriteDepth, out IVdsOpenVDisk ppOpenVDisk);
        void GetProperties(out VDS_VDISK_PROPERTIES pDiskProperties);
        void GetHostVolume(out IVdsVolume ppVolume);
        void GetDeviceName([MarshalAs(UnmanagedType.LPWStr)] out string ppDeviceName);
    }

    [ComImport]
    [Guid("E0393303-90D4-4A97-AB71-E9B671EE2729")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsServiceLoader
    {
        void LoadService([In, MarshalAs(UnmanagedType.LPWStr)] string machineName, out IVdsService vdsService);
    }

    [ComImport]
    [Guid("FC5D23E8-A88B-41A5-8DE0-2D2F73C5A630")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsServiceSAN
    {
        /// <summary>
        /// The SAN policy applies to the whole machine and decides whether newly found disks come
        /// online, not only the disk in hand.
        /// </summary>
        void GetSANPolicy(out VDS_SAN_POLICY sanPolicy);
        void SetSANPolicy(VDS_SAN_POLICY sanPolicy);
    }

    [ComImport]
    [Guid("9AA58360-CE33-4F92-B658-ED24B14425B8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsSwProvider
    {
        void QueryPacks(out IEnumVdsObject ppEnum);
    }

    [ComImport]
    [Guid("40F73C8B-687D-4A13-8D96-3D7F2E683936")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsDisk2
    {
        void SetSANMode([MarshalAs(UnmanagedType.Bool)] bool bEnable);
    }


    [ComImport]
    [Guid("75C8F324-F715-4FE3-A28E-F9011B61A4A1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsOpenVDisk
    {
        void Attach();
        /// <summary>
        /// The HRESULT is returned rather than thrown, so a failed detach leaves the disk attached
        /// unless the caller checks the result. DETACH_VIRTUAL_DISK_FLAG_NONE (0) asks for a plain
        /// detach.
        /// </summary>
        [PreserveSig] int Detach(DETACH_VIRTUAL_DISK_FLAG Flags, uint ProviderSpecificFlags);
        void DetachAndDelete();
        void Compact();
        void Merge();
        void Expand();
    }

    [ComImport]
    [Guid("EE2D5DED-6236-4169-931D-B9778CE03DC6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolumeMF
    {
        void GetFileSystemProperties(IntPtr pFileSystemProp);
        void Format(VDS_FILE_SYSTEM_TYPE type, [MarshalAs(UnmanagedType.LPWStr)] string pwszLabel, uint dwUnitAllocationSize, [MarshalAs(UnmanagedType.Bool)] bool bForce, [MarshalAs(UnmanagedType.Bool)] bool bQuickFormat, [MarshalAs(UnmanagedType.Bool)] bool bEnableCompression, [MarshalAs(UnmanagedType.IUnknown)] out object ppAsync);
        void AddAccessPath([MarshalAs(UnmanagedType.LPWStr)] string pwszPath);
        void QueryAccessPaths(out IntPtr pwszPathArray, out int plNumberOfAccessPaths);
        void QueryReparsePoints(out IntPtr ppReparsePointProps, out int plNumberOfReparsePointProps);
        void DeleteAccessPath([MarshalAs(UnmanagedType.LPWStr)] string pwszPath, [MarshalAs(UnmanagedType.Bool)] bool bForce);
    }

    /// <summary>
    /// Started (0x1000) means the work continues asynchronously and is not an error. Every failure
    /// code lies at 0x8000 or above, so (code &amp; 0x8000) != 0 tests for failure.
    /// </summary>
    public enum ReturnCode : uint
    {
        Completed = 0,
        Started = 0x1000,
        Failed = 0x8000,
        AccessDenied = 0x8001,
        NotSupported = 0x8002,
        Unknown = 0x8003,
        Timeout = 0x8004,
        InvalidParameter = 0x8005,
        SystemInUser = 0x8006,
        InvalidState = 0x8007,
        IncorrectDataType = 0x8008,
        SystemNotAvailable = 0x8009,
        OutofMemory = 0x800A
    }

    /// <summary>
    /// Both fields start at offset 0, so the struct is 16 bytes and dwSignature is the first four
    /// bytes of DiskGuid. Writing one field overwrites the other.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Signature
    {
        [FieldOffset(0)]
        public uint dwSignature;

        [FieldOffset(0)]
        public System.Guid DiskGuid;
    }

    static class OtherResourceType
    {
        public const string DisketteController = @"Microsoft Virtual Diskette Controller";
    };

    /// <summary>
    /// Public const strings are copied into each calling assembly at build time, so changing a text
    /// here requires rebuilding those assemblies as well.
    /// </summary>
    public static class MSAPIErrorStrings
    {
        public const string lsFailedToUnmount = "Failed to unmount";
        public const string lsFailedToMount = "Failed to mount";
        public const string lsFailedToVerify = "Failed to verify";
        public const string lsFailedToReconnect = "Failed to reconnect";
        public const string lsFailedToMerge = "Failed to merge";
        public const string lsFailedToCreateDifference = "Failed to create difference";
        public const string lsFailedToGetVdiskInfo = "Failed to get vdisk info";
        public const string lsFailedToCreateFixedDisk = "Failed to create fixed disk";
        public const string lsFailedToCreateDynamicDisk = "Failed to create dynamic disk";
        public const string lsFailedToGetVHDSize = "Failed to get virtual disk size";
    }
}
