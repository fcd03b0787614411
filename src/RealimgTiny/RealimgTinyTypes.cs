/*
 * Plain value types passed to and returned from the RealimgTiny disk routines: one argument struct
 * per operation (creating dynamic, fixed or differencing images, mounting, unmounting),
 * descriptions of a mounted disk and its partitions, and a few Win32 error codes and the path
 * length limit.
 */
#pragma warning disable S101

using System;
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo

namespace RealimgTiny
{
    public enum Win32Errors
    {
        ERROR_SUCCESS = 0,
        /// <summary>
        /// These are the standard Win32 codes for output that did not fit the buffer supplied;
        /// ERROR_MORE_DATA (234) means more output remains than fit.
        /// </summary>
        ERROR_BUFFER_OVERFLOW = 111,
        ERROR_MORE_DATA = 234
    }

    public static class Win32Constants
    {
        /// <summary>
        /// Matches the Windows MAX_PATH limit of 260 characters, which includes the terminating
        /// null.
        /// </summary>
        public const int MaxPath = 260;
    }

    public struct RealimgTinyCreateDynamicArgs
    {
        public string VHDPath;
        public ulong Size;
    }

    public struct RealimgTinyCreateFixedArgs
    {
        public string VHDPath;
        public ulong Size;
        public bool IsFast;
    }

    public struct RealimgTinyCreateDifferentialArgs
    {
        public string VHDPath;
        public string ParentImage;
    }

    public struct RealimgTinyMountArgs
    {
        public string VHDPath;
        public bool IsReadOnly;
        public bool AssignDriveLetter;
    }

    public struct RealimgTinyUnmountArgs
    {
        public string VHDPath;
        public uint DiskId;
        public bool UnmountByPath;
        public bool Force;
    }

    public struct RealimgTinyPartition
    {
        public int PartitionIndex;
        public long StartingOffset;
        public Int64 PartitionSize;
    }

    public struct RealimgTinyMountedDisk
    {
        public uint DiskId;
        public uint PartitionCount;
        public bool IsReadOnly;
        public bool IsMounted;
        public string VHDFileName;
        public string DeviceID;
        public uint WindowsDriveNumber;
    }
}
