// Stand-in for the maker's disk parts of WelmeVio.IO and WelmeVio.HelperApplications (diskpart.exe):
// disks, partitions and volumes of the stand-in host.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Mono.Unix;
using WelmeVio.Traverser;
using Path = WelmeVio.Traverser.Path;

namespace WelmeVio.IO
{
    [Serializable]
    public class DiskPartition
    {
        public bool IsDynamic { get; private set; }
    }

    /// <summary>One volume on a disk.</summary>
    [Serializable]
    public class DiskVolume
    {
        private readonly string volumeID;
        private readonly uint partitionIndex;
        private readonly ulong size;
        private readonly string volumeName;

        public DiskVolume(DiskVolume other)
        {
            volumeID = other.volumeID;
            partitionIndex = other.partitionIndex;
            size = other.size;
            volumeName = other.volumeName;
        }

        /// <summary>The \\?\Volume{...}\ name.</summary>
        public string VolumeID { get { return volumeID; } }
        public uint PartitionIndex { get { return partitionIndex; } }
        public ulong Size { get { return size; } }
        /// <summary>The volume label.</summary>
        public string VolumeName { get { return volumeName; } }

        public static IEnumerable<DiskVolume> DiskVolumes(uint deviceNumber)
        {
            throw new NotImplementedException("DiskVolume.DiskVolumes comes with the stand-in host's disks");
        }

        public static bool DoesDiskHavePartitions(uint deviceNumber)
        {
            throw new NotImplementedException("DiskVolume.DoesDiskHavePartitions comes with the stand-in host's disks");
        }

        public static bool FindMountedVolumes(uint deviceNumber, out List<DiskPartition> partitions, out List<DiskVolume> volumes, Action<DiskPartition> partitionCheck)
        {
            throw new NotImplementedException("DiskVolume.FindMountedVolumes comes with the stand-in host's disks");
        }
    }

    /// <summary>What the file system records of a file, including its hard links.</summary>
    public class ExtendedFileInfo
    {
        /// <summary>Throws Win32Exception (file not found) for a missing file.</summary>
        public static ExtendedFileInfo FromPath(Path path)
        {
            string real = HostMachine.Resolve(path.LogicalPath);
            if (!File.Exists(real))
            {
                throw new Win32Exception(2, "The system cannot find the file specified: " + path.LogicalPath);
            }
            UnixFileInfo unix = new UnixFileInfo(System.IO.Path.GetFullPath(real));
            return new ExtendedFileInfo
            {
                CreationTime = File.GetCreationTime(real),
                FileIndex = (ulong)unix.Inode,
                NumberOfLinks = (uint)unix.LinkCount,
                VolumeSerialNumber = (uint)unix.Device
            };
        }

        public DateTime CreationTime { get; private set; }
        public ulong FileIndex { get; private set; }
        public uint NumberOfLinks { get; private set; }
        public uint VolumeSerialNumber { get; private set; }
    }
}

namespace WelmeVio.HelperApplications
{
    public static class DiskPart
    {
        public static void AttachVDisk(string vhdPath)
        {
            throw new NotImplementedException("DiskPart comes with the stand-in host's disks");
        }

        public static void DetachVDisk(string vhdPath)
        {
            throw new NotImplementedException("DiskPart comes with the stand-in host's disks");
        }

        public static void CreateDifferencingVDisk(string childVhd, string parentVhd)
        {
            throw new NotImplementedException("DiskPart comes with the stand-in host's disks");
        }

        public static void EnsureOnlineAndRemoveMountPoints(int diskNumber)
        {
            throw new NotImplementedException("DiskPart comes with the stand-in host's disks");
        }

        public static void SetAutoMount(bool enable)
        {
            throw new NotImplementedException("DiskPart comes with the stand-in host's disks");
        }

        public static void MakeDiskOnOrOffline(int diskNumber, bool online, bool readOnly)
        {
            throw new NotImplementedException("DiskPart comes with the stand-in host's disks");
        }
    }

    /// <summary>Implemented by a viewer that can be shown inside the calling program.</summary>
    public interface IHasMainForm
    {
        Form GetMainForm(string[] args);
    }
}
