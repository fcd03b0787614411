namespace RealimgTiny
{
    using Medo.IO;
    using MountToolLib;
    using MountToolLib.Providers;
    using MountToolLib.Providers.Mountable;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Numeric result codes returned by the native RealimgTiny.dll calls; 0 means success and 1
    /// means a generic failure.
    /// </summary>
    public static class RealimgTinyErrors
    {
        public const int RIMGTINY_SUCCESS = 0;
        public const int ERROR_RI_UNSUCCESSFUL = 1;
        /// <summary>
        /// ERROR_FIRST and ERROR_LAST bound the contiguous range that GetErrorString maps to text;
        /// codes added after 142 fall outside it.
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
        public const int ERROR_LAST = 142;
        public const int ERROR_RI_OFFLINE_POLICY = 143;
        public const int ERROR_RI_ENCRYPTED_IMAGE = 144;
        public const int ERROR_RI_REMOTEIO_ALREADY_RUNNING = 145;
        public const int ERROR_RI_REMOTEIO_NOT_RUNNING = 146;
        public const int ERROR_RI_REBOOT_REQUIRED = 147;
        public const int ERROR_RI_SERVICE_MARKED_FOR_DELETION = 148;
        public const int ERROR_RI_FAILED_TO_GET_VOLUME_INFO = 149;
        public const int ERROR_RI_FAILED_FTP_UNEXPECTED = 150;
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
        /// Turns a native result code into a message. Codes 0, 1, 100 to 142, 143, 147 and 148 get
        /// fixed text; 123 is in range but has no case and returns an empty string.
        /// </summary>
        public static string GetErrorString(int error)
        {
            string str = string.Empty;
            // Any other code, including 144 to 146 and 149 upward, is treated as a Win32 error
            // number and described by the system message.
            if ((((error >= 100) && (error <= 142)) || (error == 1)) || (error == 0) || (error == 143) || (error == 147) || (error == 148))
            {
                switch (error)
                {
                    case 0:
                        str = "No error";
                        return str;

                    case 1:
                        str = "Error.";
                        return str;

                    case 100:
                        str = "Failed to open file.";
                        return str;

                    case 0x65:
                        str = "Failed to create file.";
                        return str;

                    case 0x66:
                        str = "Failed to read file.";
                        return str;

                    case 0x67:
                        str = "Failed to write file.";
                        return str;

                    case 0x68:
                        str = "Failed to get parent VHD file.";
                        return str;

                    case 0x69:
                        str = "The file is not a differential VHD.";
                        return str;

                    case 0x6a:
                        str = "No memory.";
                        return str;

                    case 0x6b:
                        str = "The file is out of the VHD chain.";
                        return str;

                    case 0x6c:
                        str = "Invalid index value.";
                        return str;

                    case 0x6d:
                        str = "No free space.";
                        return str;

                    case 110:
                        str = "Invalid timestamp value.";
                        return str;

                    case 0x6f:
                        str = "Failed to open snapshot.";
                        return str;

                    case 0x70:
                        str = "Failed to create snapshot.";
                        return str;

                    case 0x71:
                        str = "Failed to getx profile index.";
                        return str;

                    case 0x72:
                        str = "Failed to get free space.";
                        return str;

                    case 0x73:
                        str = "Failed to get profile timestamp.";
                        return str;

                    case 0x74:
                        str = "Failed to open volume.";
                        return str;

                    case 0x75:
                        str = "The driver is already installed.";
                        return str;

                    case 0x76:
                        str = "The driver is not installed.";
                        return str;

                    case 0x77:
                        str = "Failed to create bitmap file.";
                        return str;

                    case 120:
                        str = "The file is not a VHD image.";
                        return str;

                    case 0x79:
                        str = "Physical volume size doesn't equal VHD volume size. This mode is not supported yet.";
                        return str;

                    case 0x7a:
                        str = "Failed to lock volume.";
                        return str;

                    case 0x7c:
                        str = "VHD file locates on restoring volume.";
                        return str;

                    case 0x7d:
                        str = "Can't restore system volume.";
                        return str;

                    case 0x7e:
                        str = "Failed to get volume length.";
                        return str;

                    case 0x7f:
                        str = "Failed to open VHD file.";
                        return str;

                    case 0x80:
                        str = "Failed to read VHD file.";
                        return str;

                    case 0x81:
                        str = "No partitions on VHD disk.";
                        return str;

                    case 130:
                        str = "VHD volume size is greater than physical volume size. This mode is not supported yet.";
                        return str;

                    case 0x83:
                        str = "Failed to write volume.";
                        return str;

                    case 0x84:
                        str = "Failed to modify boot sector.";
                        return str;

                    case 0x85:
                        str = "Failed to resize $Bitmap file.";
                        return str;

                    case 0x86:
                        str = "Failed to open disk.";
                        return str;

                    case 0x87:
                        str = "Failed to write disk.";
                        return str;

                    case 0x88:
                        str = "VHD file locates on restoring disk.";
                        return str;

                    case 0x89:
                        str = "VHD disk size is greater than physical disk size. This mode is not supported yet.";
                        return str;

                    case 0x8a:
                        str = "Can't resize dynamic volume.";
                        return str;

                    // From here on several messages end in a newline, so callers appending text
                    // will see a line break.
                    case 0x8b:
                        str = "No free space on disk to resize volume.\n";
                        return str;

                    case 140:
                        str = "Profiles information is not stored on this VHD image.\n";
                        return str;

                    case 0x8d:
                        str = "Incorrect VHD image to restore volume.\n";
                        return str;

                    case 0x8e:
                        str = "Disk is in use.\n";
                        return str;

                    case 0x8f:
                        str = "SAN policy is Offline.\n";
                        return str;

                    case 0x93:
                        str = "Reboot is required.\n";
                        return str;

                    case 0x94:
                        str = "Service marked for deletion.\n";
                        return str;
                }
                return str;
            }
            // Example: 5 gives the system text for that Win32 code followed by " Error: 5".
            str = new Win32Exception(error).Message + " Error: " + error.ToString(CultureInfo.InvariantCulture);
            return str;
        }
    }

    /// <summary>
    /// Managed wrappers over RealimgTiny.dll. Callers get back the native int result code; the
    /// enumeration calls collect callback results into lists.
    /// </summary>
    public static class RealimgTinyAPI
    {
        /// <summary>
        /// Kept in a static field so the delegate passed to native logging stays alive while the
        /// DLL may still call it.
        /// </summary>
        private static readonly RETURNTRACEMSGPROC_Delegate LoggingDelegate = LoggingCallback;

        /// <summary>
        /// Not synchronised; concurrent StartLogging or StopLoggingNow calls can race on this flag.
        /// </summary>
        private static bool loggingInProgress_ = false;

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
        [DllImport("RealimgTiny.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern int UnmountVHDByPath([In, MarshalAs(UnmanagedType.LPWStr)] string szVHDPath, bool bForce);

        public static int CreateDifferentialVHD(RealimgTinyCreateDifferentialArgs args)
        {
            return CreateDifferentialVHD(args.VHDPath, args.ParentImage);
        }

        public static int CreateDynamicVHD(RealimgTinyCreateDynamicArgs args)
        {
            return CreateDynamicVHD(args.VHDPath, args.Size);
        }

        /// <summary>
        /// The native flag asks for a zeroed image, so a fast creation is requested by passing
        /// false.
        /// </summary>
        public static int CreateFixedVHD(RealimgTinyCreateFixedArgs args)
        {
            return CreateFixedVHD2(args.VHDPath, args.Size, !args.IsFast);
        }

        /// <summary>
        /// Returns the first disk the native callback reports for diskId, or an empty disk when the
        /// call returns 1 or reports nothing.
        /// </summary>
        public static int GetMountedDiskInfo(uint diskId, out RealimgTinyMountedDisk disk)
        {
            // The delegate is only referenced through ptr, so it is kept reachable until the
            // native call returns.
            GETMOUNTEDINFOPROC_Delegate callback = new GETMOUNTEDINFOPROC_Delegate(GetMountedDisksCallback);
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(callback);
            List<RealimgTinyMountedDisk> list = new List<RealimgTinyMountedDisk>();
            GCHandle handle = new GCHandle();
            int num = 1;
            try
            {
                // The list is handed to native code as a GCHandle pointer and recovered in the
                // callback; the handle must be freed on every path.
                handle = GCHandle.Alloc(list);
                bool flag = false;
                // The native call is tried at most twice, retrying only on NullReferenceException;
                // if both tries throw, the retry exception below is raised.
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        num = GetMountedDiskInfo(diskId, ptr, GCHandle.ToIntPtr(handle));
                        flag = true;
                        break;
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
                if (!flag)
                {
                    throw new MountToolLib.Providers.Mountable.VHDMountable.RealSCSIGetMountedDiskInfoException();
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
            // A result of 1 means failure, so any partial list is discarded.
            if (num == 1)
            {
                disk = new RealimgTinyMountedDisk();
                return num;
            }
            RealimgTinyMountedDisk[] diskArray = list.ToArray();
            disk = (diskArray.Length == 0) ? new RealimgTinyMountedDisk() : diskArray[0];
            return num;
        }

        /// <summary>
        /// As in GetMountedDiskInfo, the handle is freed and the delegate kept alive on every path.
        /// </summary>
        public static int GetMountedDisks(out RealimgTinyMountedDisk[] disks)
        {
            GETMOUNTEDINFOPROC_Delegate callback = new GETMOUNTEDINFOPROC_Delegate(GetMountedDisksCallback);
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(callback);
            List<RealimgTinyMountedDisk> list = new List<RealimgTinyMountedDisk>();
            GCHandle handle = GCHandle.Alloc(list);
            int num;
            try { num = GetMountedDisks(ptr, GCHandle.ToIntPtr(handle)); }
            finally { handle.Free(); GC.KeepAlive(callback); }
            disks = (num == 1) ? new RealimgTinyMountedDisk[0] : list.ToArray();
            return num;
        }

        /// <summary>
        /// A null parentVHDPath is rejected with 1 before any native call; on any result other than
        /// 1 it is replaced with the parent path.
        /// </summary>
        public static int GetParent(string childVHDPath, ref string parentVHDPath)
        {
            if (parentVHDPath == null)
            {
                return 1;
            }
            // The buffer holds 520 characters, and the native call fills it with the parent path.
            StringBuilder szParentImage = new StringBuilder(520);
            int vHDParent = GetVHDParent(childVHDPath, szParentImage);
            if (vHDParent != 1)
            {
                parentVHDPath = szParentImage.ToString();
            }
            return vHDParent;
        }

        public static int GetPartitions(string vhdPath, out RealimgTinyPartition[] partitions)
        {
            GETPARTITIONSPROC_Delegate callback = new GETPARTITIONSPROC_Delegate(GetPartitionsCallback);
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(callback);
            List<RealimgTinyPartition> list = new List<RealimgTinyPartition>();
            GCHandle handle = GCHandle.Alloc(list);
            int num;
            try { num = GetPartitions(vhdPath, ptr, GCHandle.ToIntPtr(handle)); }
            finally { handle.Free(); GC.KeepAlive(callback); }
            partitions = (num == 1) ? new RealimgTinyPartition[0] : list.ToArray();
            return num;
        }

        /// <summary>
        /// Runs on the native thread once per disk; pParam is the GCHandle of the list passed by
        /// the caller.
        /// </summary>
        private static void GetMountedDisksCallback(IntPtr pParam, uint diskId, ushort partitionCount, bool bWritable, bool bPersistable, bool status, IntPtr szVHDFileName, uint winDiskId)
        {
            GCHandle handle = GCHandle.FromIntPtr(pParam);
            string str = Marshal.PtrToStringUni(szVHDFileName);
            List<RealimgTinyMountedDisk> target = (List<RealimgTinyMountedDisk>) handle.Target;
            RealimgTinyMountedDisk item = new RealimgTinyMountedDisk {
                DiskId = diskId,
                PartitionCount = partitionCount,
                IsReadOnly = !bWritable,
                IsMounted = status,
                VHDFileName = str,
                WindowsDriveNumber = winDiskId
            };
            // Builds the Windows device path from the Windows disk number, e.g. winDiskId 3 gives
            // \\.\PHYSICALDRIVE3.
            string str2 = $@"\\.\PHYSICALDRIVE{winDiskId}";
            item.DeviceID = str2;
            target.Add(item);
        }

        private static void GetPartitionsCallback(IntPtr pParam, int iPartitionIndex, ref long startingOffset, ref long partitionSize)
        {
            GCHandle handle = GCHandle.FromIntPtr(pParam);
            ((List<RealimgTinyPartition>) handle.Target).Add(new RealimgTinyPartition { PartitionIndex = iPartitionIndex, StartingOffset = startingOffset, PartitionSize = partitionSize });
        }

        /// <summary>
        /// pParam is the function pointer of the caller's TraceMessageDelegate, converted back into
        /// a delegate for each message.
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
            uint diskId = 0;
            int num2 = 1;
            int num4 = 0;
            int num3 = 0;
            while (num3 < 2)
            {
                num2 = MountVHD(args.VHDPath, ref diskId, !args.IsReadOnly, args.AssignDriveLetter, false);
                // A mount failure ends the attempts straight away, and its code is returned.
                if (num2 != 0)
                {
                    break;
                }
                try
                {
                    num4 = GetMountedDiskInfo(diskId, out disk);
                }
                catch (MountToolLib.Providers.Mountable.VHDMountable.RealSCSIGetMountedDiskInfoException)
                {
                    // The disk of the failed attempt is unmounted before the retry.
                    UnmountVHD(diskId, true);
                    num2 = RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL;
                    num3++;
                    continue;
                }
                return num4;
            }
            disk = new RealimgTinyMountedDisk();
            return num2;
        }

        /// <summary>
        /// A second call while logging is active returns 0 and keeps the first callback. The caller
        /// must keep dlg alive until StopLoggingNow is called, because only its function pointer is
        /// passed on.
        /// </summary>
        public static int StartLogging(TraceMessageDelegate dlg)
        {
            if (loggingInProgress_)
            {
                return 0;
            }
            int num = StartLogging(Marshal.GetFunctionPointerForDelegate(LoggingDelegate), Marshal.GetFunctionPointerForDelegate(dlg));
            if (num == 0)
            {
                loggingInProgress_ = true;
            }
            return num;
        }

        public static int StopLoggingNow()
        {
            if (!loggingInProgress_)
            {
                return 0;
            }
            int num = StopLogging();
            // The flag is cleared even when the native stop fails, so a later StartLogging call
            // will reach the DLL again.
            loggingInProgress_ = false;
            return num;
        }

        public static int Unmount(RealimgTinyUnmountArgs args)
        {
            return (!args.UnmountByPath) ? UnmountVHD(args.DiskId, args.Force) : UnmountVHDByPath(args.VHDPath, args.Force);
        }

        /// <summary>
        /// Always a forced unmount.
        /// </summary>
        public static int Unmount(uint diskId)
        {
            return UnmountVHD(diskId, true);
        }

        private delegate void GETMOUNTEDINFOPROC_Delegate(IntPtr pParam, uint diskId, ushort partitionCount, bool bWritable, bool bPersistable, bool status, IntPtr szVHDFileName, uint winDiskId);

        private delegate void GETPARTITIONSPROC_Delegate(IntPtr pParam, int iPartitionIndex, ref long startingOffset, ref long partitionSize);

        private delegate void RETURNTRACEMSGPROC_Delegate(IntPtr pParam, IntPtr szTraceMessage);

        public delegate void TraceMessageDelegate(string message);
    }
}
