/*
 * Wraps the native RealimgTiny.dll to create, mount, unmount and inspect VHD images, and turns its
 * integer result codes into text. Every wrapper hands back the native code as it is:
 * RIMGTINY_SUCCESS (0) means success, while the list-returning wrappers treat only
 * ERROR_RI_UNSUCCESSFUL as failure. Enumerations follow one pattern. A managed list is wrapped in
 * a GCHandle and its IntPtr goes to the native call as pParam. A static callback resolves the
 * handle and appends one item per call. Afterwards the handle is freed and the delegate kept
 * alive. Logging relies on a static flag shared by StartLogging and StopLoggingNow.
 */
namespace RealimgTiny
{
    using Medo.IO;
    using MountToolLib;
    using MountToolLib.Providers;
    using MountToolLib.Providers.Mountable;
    using MountToolLib.Providers.Mountable.VHDMountable;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Result codes of the native library: 0 is success, 1 is a generic failure, and the rest are
    /// specific failures that GetErrorString turns into text.
    /// </summary>
    public static class RealimgTinyErrors
    {
        public const int RIMGTINY_SUCCESS = 0;
        public const int ERROR_RI_UNSUCCESSFUL = 1;
        /// <summary>
        /// ERROR_FIRST and ERROR_LAST bound the block that GetErrorString reads as library codes;
        /// ERROR_FIRST shares its value with the first specific code.
        /// </summary>
        public const int ERROR_FIRST = 100;
        public const int ERROR_RI_FAILED_TO_OPEN_FILE = 100;
        public const int ERROR_RI_FAILED_TO_CREATE_FILE = 101;
        public const int ERROR_RI_FAILED_TO_READ_FILE = 102;
        public const int ERROR_RI_FAILED_TO_WRITE_FILE = 103;
        public const int ERROR_RI_FAILED_TO_GET_PARENT = 104;
        public const int ERROR_RI_NOT_DIFFERENTIAL = 105;
        public const int ERROR_RI_NO_MEMORY = 106;
        public const int ERROR_RI_OUT_OF_CHAIN = 107;
        public const int ERROR_RI_INVALID_INDEX = 108;
        public const int ERROR_RI_NO_FREE_SPACE = 109;
        public const int ERROR_RI_INVALID_TIMESTAMP = 110;
        public const int ERROR_RI_FAILED_TO_OPEN_SNAPSHOT = 111;
        public const int ERROR_RI_FAILED_TO_CREATE_SNAPSHOT = 112;
        public const int ERROR_RI_FAILED_TO_GET_INDEX = 113;
        public const int ERROR_RI_FAILED_TO_GET_FREE_SPACE = 114;
        public const int ERROR_RI_FAILED_TO_GET_TIMESTAMP = 115;
        public const int ERROR_RI_FAILED_TO_OPEN_VOLUME = 116;
        public const int ERROR_RI_DRIVER_ALREADY_INSTALLED = 117;
        public const int ERROR_RI_DRIVER_NOT_INSTALLED = 118;
        public const int ERROR_RI_FAILED_TO_CREATE_BITMAP = 119;
        public const int ERROR_RI_NOT_VHD_FILE = 120;
        public const int ERROR_RI_VOLUME_SIZE_DISMATCH = 121;
        public const int ERROR_RI_FAILED_TO_LOCK_VOLUME = 122;
        public const int ERROR_RI_VHD_ON_RESTORING_VOLUME = 124;
        public const int ERROR_RI_CANT_RESTORE_SYSTEM_VOLUME = 125;
        public const int ERROR_RI_FAILED_TO_GET_VOLUME_LENGTH = 126;
        public const int ERROR_RI_FAILED_TO_OPEN_VHD = 127;
        public const int ERROR_RI_FAILED_TO_READ_VHD = 128;
        public const int ERROR_RI_NO_PARTITIONS_ON_VHD = 129;
        public const int ERROR_RI_VHD_SIZE_BIGGER_THAN_VOLUME_SIZE = 130;
        public const int ERROR_RI_FAILED_TO_WRITE_VOLUME = 131;
        public const int ERROR_RI_FAILED_TO_MODIFY_BOOT_SECTOR = 132;
        public const int ERROR_RI_FAILED_TO_RESIZE_BITMAP = 133;
        public const int ERROR_RI_FAILED_TO_OPEN_DISK = 134;
        public const int ERROR_RI_FAILED_TO_WRITE_DISK = 135;
        public const int ERROR_RI_VHD_ON_RESTORING_DISK = 136;
        public const int ERROR_RI_VHD_SIZE_BIGGER_THAN_DISK_SIZE = 137;
        public const int ERROR_RI_DYNAMIC_VOLUMES_IS_NOT_SUPPORTED = 138;
        public const int ERROR_RI_NO_FREE_SPACE_ON_DISK = 139;
        public const int ERROR_RI_NO_PROFILES_IN_VHD = 140;
        public const int ERROR_RI_INCORRECT_IMAGE = 141;
        public const int ERROR_RI_DISK_IN_USE = 142;
        /// <summary>
        /// The codes after this one lie outside that block, so GetErrorString gives its own text
        /// only to those it names in the check: 143, 147 and 148.
        /// </summary>
        public const int ERROR_LAST = 142;
        public const int ERROR_RI_OFFLINE_POLICY = 143;
        public const int ERROR_RI_ENCRYPTED_IMAGE = 144;
        public const int ERROR_RI_REMOTEIO_ALREADY_RUNNING = 145;
        public const int ERROR_RI_REMOTEIO_NOT_RUNNING = 146;
        public const int ERROR_RI_REBOOT_REQUIRED = 147;
        public const int ERROR_RI_SERVICE_MARKED_FOR_DELETION = 148;
        public const int ERROR_RI_FAILED_TO_GET_VOLUME_INFO = 149;
        public const int ERROR_RI_FAILED_FTP_UNEXPECTED = 150;
        /// <summary>
        /// From here the values continue in hex, from 0x97 (151) up to 0x9f (159).
        /// </summary>
        public const int ERROR_RI_FAILED_FTP_UNEXPECTED_NOFILE = 0x97;
        public const int ERROR_RI_FAILED_FTP_UNEXPECTED_BADFILE = 0x98;
        public const int ERROR_RI_FAILED_FTP_NO_SPACE = 0x99;
        public const int ERROR_RI_FAILED_FTP_SET_POINTER = 0x9a;
        public const int ERROR_RI_FAILED_TO_EXTRACT_RESOURCE = 0x9b;
        public const int ERROR_RI_FAILED_TO_START_PROCESS = 0x9c;
        public const int ERROR_RI_GETROOTDIR_NOTIDENTIFIED = 0x9d;
        public const int ERROR_RI_GETROOTDIR_MALFORMED = 0x9e;
        public const int ERROR_RI_GETROOTDIR_ARGS_INVALID = 0x9f;

        /// <summary>
        /// Returns the library's own text for recognised codes. Any other value is read as a Win32
        /// error code and gives the system message followed by " Error: " and the number in
        /// invariant digits. For example, 144 is defined above but fails the check, so it yields
        /// the system text for 144 followed by " Error: 144".
        /// </summary>
        public static string GetErrorString(int error)
        {
            // The check admits 0, 1, every value from 100 to 142, and 143, 147 and 148.
            if ((error >= ERROR_FIRST && error <= ERROR_LAST) || error == ERROR_RI_UNSUCCESSFUL || error == RIMGTINY_SUCCESS || error == ERROR_RI_OFFLINE_POLICY || error == ERROR_RI_REBOOT_REQUIRED || error == ERROR_RI_SERVICE_MARKED_FOR_DELETION)
            {
                switch (error)
                {
                    case RIMGTINY_SUCCESS:
                        return "No error";

                    case ERROR_RI_UNSUCCESSFUL:
                        return "Error.";

                    case ERROR_RI_FAILED_TO_OPEN_FILE:
                        return "Failed to open file.";

                    case ERROR_RI_FAILED_TO_CREATE_FILE:
                        return "Failed to create file.";

                    case ERROR_RI_FAILED_TO_READ_FILE:
                        return "Failed to read file.";

                    case ERROR_RI_FAILED_TO_WRITE_FILE:
                        return "Failed to write file.";

                    case ERROR_RI_FAILED_TO_GET_PARENT:
                        return "Failed to get parent VHD file.";

                    case ERROR_RI_NOT_DIFFERENTIAL:
                        return "The file is not a differential VHD.";

                    case ERROR_RI_NO_MEMORY:
                        return "No memory.";

                    case ERROR_RI_OUT_OF_CHAIN:
                        return "The file is out of the VHD chain.";

                    case ERROR_RI_INVALID_INDEX:
                        return "Invalid index value.";

                    case ERROR_RI_NO_FREE_SPACE:
                        return "No free space.";

                    case ERROR_RI_INVALID_TIMESTAMP:
                        return "Invalid timestamp value.";

                    case ERROR_RI_FAILED_TO_OPEN_SNAPSHOT:
                        return "Failed to open snapshot.";

                    case ERROR_RI_FAILED_TO_CREATE_SNAPSHOT:
                        return "Failed to create snapshot.";

                    case ERROR_RI_FAILED_TO_GET_INDEX:
                        return "Failed to getx profile index.";

                    case ERROR_RI_FAILED_TO_GET_FREE_SPACE:
                        return "Failed to get free space.";

                    case ERROR_RI_FAILED_TO_GET_TIMESTAMP:
                        return "Failed to get profile timestamp.";

                    case ERROR_RI_FAILED_TO_OPEN_VOLUME:
                        return "Failed to open volume.";

                    case ERROR_RI_DRIVER_ALREADY_INSTALLED:
                        return "The driver is already installed.";

                    case ERROR_RI_DRIVER_NOT_INSTALLED:
                        return "The driver is not installed.";

                    case ERROR_RI_FAILED_TO_CREATE_BITMAP:
                        return "Failed to create bitmap file.";

                    case ERROR_RI_NOT_VHD_FILE:
                        return "The file is not a VHD image.";

                    case ERROR_RI_VOLUME_SIZE_DISMATCH:
                        return "Physical volume size doesn't equal VHD volume size. This mode is not supported yet.";

                    case ERROR_RI_FAILED_TO_LOCK_VOLUME:
                        return "Failed to lock volume.";

                    case ERROR_RI_VHD_ON_RESTORING_VOLUME:
                        return "VHD file locates on restoring volume.";

                    case ERROR_RI_CANT_RESTORE_SYSTEM_VOLUME:
                        return "Can't restore system volume.";

                    case ERROR_RI_FAILED_TO_GET_VOLUME_LENGTH:
                        return "Failed to get volume length.";

                    case ERROR_RI_FAILED_TO_OPEN_VHD:
                        return "Failed to open VHD file.";

                    case ERROR_RI_FAILED_TO_READ_VHD:
                        return "Failed to read VHD file.";

                    case ERROR_RI_NO_PARTITIONS_ON_VHD:
                        return "No partitions on VHD disk.";

                    case ERROR_RI_VHD_SIZE_BIGGER_THAN_VOLUME_SIZE:
                        return "VHD volume size is greater than physical volume size. This mode is not supported yet.";

                    case ERROR_RI_FAILED_TO_WRITE_VOLUME:
                        return "Failed to write volume.";

                    case ERROR_RI_FAILED_TO_MODIFY_BOOT_SECTOR:
                        return "Failed to modify boot sector.";

                    case ERROR_RI_FAILED_TO_RESIZE_BITMAP:
                        return "Failed to resize $Bitmap file.";

                    case ERROR_RI_FAILED_TO_OPEN_DISK:
                        return "Failed to open disk.";

                    case ERROR_RI_FAILED_TO_WRITE_DISK:
                        return "Failed to write disk.";

                    case ERROR_RI_VHD_ON_RESTORING_DISK:
                        return "VHD file locates on restoring disk.";

                    case ERROR_RI_VHD_SIZE_BIGGER_THAN_DISK_SIZE:
                        return "VHD disk size is greater than physical disk size. This mode is not supported yet.";

                    case ERROR_RI_DYNAMIC_VOLUMES_IS_NOT_SUPPORTED:
                        return "Can't resize dynamic volume.";

                    case ERROR_RI_NO_FREE_SPACE_ON_DISK:
                        // From this case on, the texts end with a newline, so a caller that
                        // appends more text starts on a new line.
                        return "No free space on disk to resize volume.\n";

                    case ERROR_RI_NO_PROFILES_IN_VHD:
                        return "Profiles information is not stored on this VHD image.\n";

                    case ERROR_RI_INCORRECT_IMAGE:
                        return "Incorrect VHD image to restore volume.\n";

                    case ERROR_RI_DISK_IN_USE:
                        return "Disk is in use.\n";

                    case ERROR_RI_OFFLINE_POLICY:
                        return "SAN policy is Offline.\n";

                    case ERROR_RI_REBOOT_REQUIRED:
                        return "Reboot is required.\n";

                    case ERROR_RI_SERVICE_MARKED_FOR_DELETION:
                        return "Service marked for deletion.\n";
                }
                // Reached only for a value that passes the check above but has no case; the result
                // is then empty.
                return string.Empty;
            }
            return new Win32Exception(error).Message + " Error: " + error.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Static entry points to the native library. The public wrappers turn argument objects into
    /// native parameters and collect callback results into arrays.
    /// </summary>
    public static class RealimgTinyAPI
    {
        /// <summary>
        /// Kept in a static field so that the delegate whose pointer goes to the native
        /// StartLogging stays reachable for the life of the type. A delegate held only by native
        /// code could be collected while it is still being called.
        /// </summary>
        private static readonly RETURNTRACEMSGPROC_Delegate LoggingDelegate = LoggingCallback;

        /// <summary>
        /// Shared by StartLogging and StopLoggingNow, so repeating either call returns success
        /// without reaching the native library.
        /// </summary>
        private static bool loggingInProgress_ = false;

        /// <summary>
        /// All imports use stdcall. Callers use the public ones directly; the private ones are
        /// reached only through the wrappers below.
        /// </summary>
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern uint GetAvailableDriverVersion();
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern uint GetDriverVersion();
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern bool IsDriverInstalled();
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int IsValid([In, MarshalAs(UnmanagedType.LPWStr)] string szImagePath, ref bool valid);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int InstallDriver();
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int Merge([In, MarshalAs(UnmanagedType.LPWStr)] string szChildImage);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int Reconnect([In, MarshalAs(UnmanagedType.LPWStr)] string szChildImage, [In, MarshalAs(UnmanagedType.LPWStr)] string szParentImage);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int SetVHDFileGUID([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDFile, ref Guid uniqueId);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int GetVHDFileGUID([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDFile, ref Guid uniqueId);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int SetVHDPartitionSerial([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, int iPartitionIndex, ulong ullSerialNumber);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int GetVHDPartitionSerial([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, int iPartitionIndex, ref ulong ullSerialNumber);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int UninstallDriver();
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int UnmountVHD(uint diskId, bool bForce);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int CreateDifferentialVHD([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, [In, MarshalAs(UnmanagedType.LPWStr)] string szParentImage);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int CreateDynamicVHD([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, ulong ullSize);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int CreateFixedVHD([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, ulong ullSize);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int CreateFixedVHD2([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, ulong ullSize, bool bZeroFixedImage);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int GetMountedDiskInfo(uint diskId, IntPtr pCallback, IntPtr pParam);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int GetMountedDisks(IntPtr pCallback, IntPtr pParam);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int GetPartitions([In, MarshalAs(UnmanagedType.LPWStr)] string szImagePath, IntPtr pCallback, IntPtr pParam);
        [DllImport("RealimgTiny.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        private static extern int GetVHDParent([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, StringBuilder szParentImage);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int MountVHD([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, ref uint diskId, bool bWritable, bool bAssignDriveLetter, bool bPersistable);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int StartLogging(IntPtr pCallback, IntPtr pParam);
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int StopLogging();
        /// <summary>
        /// Selects the disk by image path rather than by id; only Unmount(args) calls it.
        /// </summary>
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int UnmountVHDByPath([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, bool bForce);

        /// <summary>
        /// Unpacks the argument object and returns the native result code as it is.
        /// </summary>
        public static int CreateDifferentialVHD(RealimgTinyCreateDifferentialArgs args)
        {
            return CreateDifferentialVHD(args.VHDPath, args.ParentImage);
        }

        public static int CreateDynamicVHD(RealimgTinyCreateDynamicArgs args)
        {
            return CreateDynamicVHD(args.VHDPath, args.Size);
        }

        /// <summary>
        /// IsFast is inverted into bZeroFixedImage: IsFast true passes false, so the image is
        /// created without zeroing.
        /// </summary>
        public static int CreateFixedVHD(RealimgTinyCreateFixedArgs args)
        {
            return CreateFixedVHD2(args.VHDPath, args.Size, !args.IsFast);
        }

        /// <summary>
        /// Returns the first disk the native callback reports for diskId, or an empty disk when the
        /// call returns ERROR_RI_UNSUCCESSFUL or reports nothing.
        /// </summary>
        public static int GetMountedDiskInfo(uint diskId, out RealimgTinyMountedDisk disk)
        {
            // The delegate is only referenced through ptr, so it is kept reachable until the
            // native call returns.
            GETMOUNTEDINFOPROC_Delegate callback = new GETMOUNTEDINFOPROC_Delegate(GetMountedDisksCallback);
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(callback);
            List<RealimgTinyMountedDisk> list = new List<RealimgTinyMountedDisk>();
            // Starts unallocated so the finally block can use IsAllocated to tell whether Alloc
            // ran before an exception.
            GCHandle handle = new GCHandle();
            int result = RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL;
            try
            {
                // A normal GCHandle lets the native side carry a reference to the managed list as
                // an IntPtr, which the callback resolves with FromIntPtr.
                handle = GCHandle.Alloc(list);
                bool called = false;
                // At most two attempts, retried only when the native call throws
                // NullReferenceException. Any other exception leaves at once through the finally
                // block.
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        result = GetMountedDiskInfo(diskId, ptr, GCHandle.ToIntPtr(handle));
                        called = true;
                        break;
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
                // Both attempts threw, so a dedicated exception is raised; Mount catches it,
                // unmounts and retries.
                if (!called)
                {
                    throw new RealSCSIGetMountedDiskInfoException();
                }
            }
            finally
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
                GC.KeepAlive(callback);
            }
            // A failure result means any partial list is discarded.
            if (result == RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL)
            {
                disk = new RealimgTinyMountedDisk();
                return result;
            }
            // Only the first reported disk is returned; any further callbacks for the same id are
            // dropped.
            RealimgTinyMountedDisk[] diskArray = list.ToArray();
            disk = (diskArray.Length == 0) ? new RealimgTinyMountedDisk() : diskArray[0];
            return result;
        }

        /// <summary>
        /// As in GetMountedDiskInfo, the handle is freed and the delegate kept alive on every path.
        /// </summary>
        public static int GetMountedDisks(out RealimgTinyMountedDisk[] disks)
        {
            GETMOUNTEDINFOPROC_Delegate callback = new GETMOUNTEDINFOPROC_Delegate(GetMountedDisksCallback);
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(callback);
            List<RealimgTinyMountedDisk> list = new List<RealimgTinyMountedDisk>();
            // Allocated before the try, so the finally block can free it without checking
            // IsAllocated.
            GCHandle handle = GCHandle.Alloc(list);
            int result;
            try { result = GetMountedDisks(ptr, GCHandle.ToIntPtr(handle)); }
            finally { handle.Free(); GC.KeepAlive(callback); }
            // On failure an empty array replaces whatever the callback gathered.
            disks = (result == RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL) ? new RealimgTinyMountedDisk[0] : list.ToArray();
            return result;
        }

        /// <summary>
        /// A null parentVHDPath is rejected with ERROR_RI_UNSUCCESSFUL before any native call; on
        /// any other result it is replaced with the parent path.
        /// </summary>
        public static int GetParent(string childVHDPath, ref string parentVHDPath)
        {
            // Only null is rejected; any other value, even an empty string, lets the call go
            // ahead.
            if (parentVHDPath == null)
            {
                return RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL;
            }
            // 520 characters is the capacity handed to the native call as its output buffer.
            StringBuilder szParentImage = new StringBuilder(520);
            int result = GetVHDParent(childVHDPath, szParentImage);
            if (result != RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL)
            {
                parentVHDPath = szParentImage.ToString();
            }
            return result;
        }

        /// <summary>
        /// Collects one RealimgTinyPartition per callback, in the order the library reports them.
        /// It uses the same handle and keep-alive pattern as GetMountedDisks.
        /// </summary>
        public static int GetPartitions(string vhdPath, out RealimgTinyPartition[] partitions)
        {
            GETPARTITIONSPROC_Delegate callback = new GETPARTITIONSPROC_Delegate(GetPartitionsCallback);
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(callback);
            List<RealimgTinyPartition> list = new List<RealimgTinyPartition>();
            GCHandle handle = GCHandle.Alloc(list);
            int result;
            try { result = GetPartitions(vhdPath, ptr, GCHandle.ToIntPtr(handle)); }
            finally { handle.Free(); GC.KeepAlive(callback); }
            // Failure yields an empty array. Every other code returns the collected list, even
            // when that list is empty.
            partitions = (result == RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL) ? new RealimgTinyPartition[0] : list.ToArray();
            return result;
        }

        /// <summary>
        /// The library calls this once per disk while GetMountedDisks or GetMountedDiskInfo is
        /// running; pParam is the GCHandle to the list being filled.
        /// </summary>
        private static void GetMountedDisksCallback(IntPtr pParam, uint diskId, ushort partitionCount, bool bWritable, bool bPersistable, bool status, IntPtr szVHDFileName, uint winDiskId)
        {
            GCHandle handle = GCHandle.FromIntPtr(pParam);
            // The native name is copied into a managed string here, before the callback returns.
            string vhdFileName = Marshal.PtrToStringUni(szVHDFileName);
            List<RealimgTinyMountedDisk> disks = (List<RealimgTinyMountedDisk>) handle.Target;
            // IsReadOnly is the inverse of bWritable, and status becomes IsMounted.
            RealimgTinyMountedDisk item = new RealimgTinyMountedDisk {
                DiskId = diskId,
                PartitionCount = partitionCount,
                IsReadOnly = !bWritable,
                IsMounted = status,
                VHDFileName = vhdFileName,
                WindowsDriveNumber = winDiskId
            };
            // The device path is built from the Windows disk number; for example, winDiskId 2
            // gives \\.\PHYSICALDRIVE2.
            item.DeviceID = $@"\\.\PHYSICALDRIVE{winDiskId}";
            disks.Add(item);
        }

        /// <summary>
        /// startingOffset and partitionSize arrive by reference and are copied into the new item at
        /// once, so later changes on the native side do not reach it.
        /// </summary>
        private static void GetPartitionsCallback(IntPtr pParam, int iPartitionIndex, ref long startingOffset, ref long partitionSize)
        {
            GCHandle handle = GCHandle.FromIntPtr(pParam);
            ((List<RealimgTinyPartition>) handle.Target).Add(new RealimgTinyPartition { PartitionIndex = iPartitionIndex, StartingOffset = startingOffset, PartitionSize = partitionSize });
        }

        /// <summary>
        /// Shared callback for all trace messages. pParam is the function pointer that StartLogging
        /// made from the caller's TraceMessageDelegate; it is turned back into a delegate here and
        /// called with the message text.
        /// </summary>
        private static void LoggingCallback(IntPtr pParam, IntPtr szTraceMessage)
        {
            string message = Marshal.PtrToStringUni(szTraceMessage);
            TraceMessageDelegate func = Marshal.GetDelegateForFunctionPointer(pParam, typeof (TraceMessageDelegate)) as TraceMessageDelegate;
            if (func != null)
            {
                func(message);
            }
        }

        /// <summary>
        /// Mounts the image non-persistently. If reading the mounted disk info fails, that disk is
        /// unmounted and the mount tried again, for at most two attempts in all; when both fail,
        /// the result is a failure.
        /// </summary>
        public static int Mount(RealimgTinyMountArgs args, out RealimgTinyMountedDisk disk)
        {
            // MountVHD fills this with the library's id for the new disk, which the info call and
            // any unmount then use.
            uint diskId = 0;
            int result = RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL;
            int infoResult = 0;
            int attempt = 0;
            while (attempt < 2)
            {
                // Always mounted non-persistently; writability is the inverse of IsReadOnly.
                result = MountVHD(args.VHDPath, ref diskId, !args.IsReadOnly, args.AssignDriveLetter, false);
                // A failed native mount ends the loop at once with no retry, returning that code
                // with an empty disk.
                if (result != RealimgTinyErrors.RIMGTINY_SUCCESS)
                {
                    break;
                }
                try
                {
                    // On a normal return, the result code comes from GetMountedDiskInfo, not from
                    // MountVHD.
                    infoResult = GetMountedDiskInfo(diskId, out disk);
                }
                catch (RealSCSIGetMountedDiskInfoException)
                {
                    // The disk of the failed attempt is unmounted before the retry.
                    UnmountVHD(diskId, true);
                    result = RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL;
                    attempt++;
                    continue;
                }
                return infoResult;
            }
            // Reached after a failed mount, or after both info attempts threw.
            disk = new RealimgTinyMountedDisk();
            return result;
        }

        /// <summary>
        /// The library receives the shared LoggingDelegate as its callback and the caller's dlg, as
        /// a function pointer, as its parameter. Only that pointer is kept, so the caller must keep
        /// dlg referenced while logging runs. If logging is already on, the method returns success
        /// without registering dlg, and the earlier delegate keeps receiving messages.
        /// </summary>
        public static int StartLogging(TraceMessageDelegate dlg)
        {
            if (loggingInProgress_)
            {
                return RealimgTinyErrors.RIMGTINY_SUCCESS;
            }
            int result = StartLogging(Marshal.GetFunctionPointerForDelegate(LoggingDelegate), Marshal.GetFunctionPointerForDelegate(dlg));
            // The flag is set only on success, so a failed start can simply be repeated.
            if (result == RealimgTinyErrors.RIMGTINY_SUCCESS)
            {
                loggingInProgress_ = true;
            }
            return result;
        }

        /// <summary>
        /// The flag is cleared whatever StopLogging returns, so the next StartLogging always
        /// reaches the library again.
        /// </summary>
        public static int StopLoggingNow()
        {
            if (!loggingInProgress_)
            {
                return RealimgTinyErrors.RIMGTINY_SUCCESS;
            }
            int result = StopLogging();
            loggingInProgress_ = false;
            return result;
        }

        public static int Unmount(RealimgTinyUnmountArgs args)
        {
            // UnmountByPath decides whether VHDPath or DiskId identifies the disk; Force is passed
            // through either way.
            return (!args.UnmountByPath) ? UnmountVHD(args.DiskId, args.Force) : UnmountVHDByPath(args.VHDPath, args.Force);
        }

        /// <summary>
        /// Always forces the unmount.
        /// </summary>
        public static int Unmount(uint diskId)
        {
            return UnmountVHD(diskId, true);
        }

        /// <summary>
        /// Shapes of the callbacks the library calls. Their bool parameters use the default
        /// marshalling as a four-byte Win32 BOOL, so they must match the native signatures.
        /// </summary>
        private delegate void GETMOUNTEDINFOPROC_Delegate(IntPtr pParam, uint diskId, ushort partitionCount, bool bWritable, bool bPersistable, bool status, IntPtr szVHDFileName, uint winDiskId);

        private delegate void GETPARTITIONSPROC_Delegate(IntPtr pParam, int iPartitionIndex, ref long startingOffset, ref long partitionSize);

        /// <summary>
        /// Shape of LoggingCallback, whose pointer StartLogging passes to the library.
        /// </summary>
        private delegate void RETURNTRACEMSGPROC_Delegate(IntPtr pParam, IntPtr szTraceMessage);

        /// <summary>
        /// Public delegate that a caller passes to StartLogging to receive each trace message as a
        /// string.
        /// </summary>
        public delegate void TraceMessageDelegate(string message);
    }
}
