// Stand-in for the maker's disk parts of WelmeVio.IO and WelmeVio.HelperApplications (diskpart.exe):
// disks, partitions and volumes of the stand-in host.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Mono.Unix;
using Path = WelmeVio.Traverser.Path;

namespace WelmeVio.IO
{
    [Serializable]
    public class DiskPartition
    {
        internal DiskPartition(bool dynamic)
        {
            IsDynamic = dynamic;
        }

        /// <summary>A partition of a dynamic disk (LDM), which holds no basic volume.</summary>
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

        internal DiskVolume(HostVolume volume)
        {
            volumeID = volume.Name;
            partitionIndex = volume.PartitionIndex;
            size = volume.Size;
            volumeName = volume.Label;
        }

        public DiskVolume(DiskVolume other)
        {
            volumeID = other.volumeID;
            partitionIndex = other.partitionIndex;
            size = other.size;
            volumeName = other.volumeName;
        }

        /// <summary>The \\?\Volume{...}\ name.</summary>
        public string VolumeID { get { return volumeID; } }
        /// <summary>The number of the partition on its disk, from 1.</summary>
        public uint PartitionIndex { get { return partitionIndex; } }
        public ulong Size { get { return size; } }
        /// <summary>The volume label.</summary>
        public string VolumeName { get { return volumeName; } }

        public static IEnumerable<DiskVolume> DiskVolumes(uint deviceNumber)
        {
            List<DiskPartition> partitions;
            List<DiskVolume> volumes;
            FindMountedVolumes(deviceNumber, out partitions, out volumes, partition => { });
            return volumes;
        }

        public static bool DoesDiskHavePartitions(uint deviceNumber)
        {
            return HostDisks.FindByNumber((int)deviceNumber).Partitions.Count > 0;
        }

        /// <summary>The disk's partitions, each handed to partitionCheck, and the volumes on
        /// them; true when there is a volume.</summary>
        public static bool FindMountedVolumes(uint deviceNumber, out List<DiskPartition> partitions, out List<DiskVolume> volumes, Action<DiskPartition> partitionCheck)
        {
            partitions = new List<DiskPartition>();
            volumes = new List<DiskVolume>();
            foreach (HostVolume volume in HostDisks.FindByNumber((int)deviceNumber).Partitions)
            {
                DiskPartition partition = new DiskPartition(volume.Dynamic);
                partitionCheck(partition);
                partitions.Add(partition);
                if (!volume.Dynamic)
                {
                    volumes.Add(new DiskVolume(volume));
                }
            }
            return volumes.Count > 0;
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
    /// <summary>The diskpart.exe commands the code uses, carried out on the stand-in host.</summary>
    public static class DiskPart
    {
        public static void AttachVDisk(string vhdPath)
        {
            HostVhd.CheckOpen(vhdPath);
            HostDisks.Attach(vhdPath);
        }

        public static void DetachVDisk(string vhdPath)
        {
            HostDisks.Detach(vhdPath);
        }

        public static void CreateDifferencingVDisk(string childVhd, string parentVhd)
        {
            HostVhd.CreateDifferencing(childVhd, parentVhd);
        }

        /// <summary>Brings the disk online and takes its volumes away from every folder.</summary>
        public static void EnsureOnlineAndRemoveMountPoints(int diskNumber)
        {
            HostDisks.FindByNumber(diskNumber);
            List<string> folders = HostMachine.Change(state =>
            {
                HostDisk disk = state.Disks.Find(d => d.Number == diskNumber);
                disk.Online = true;
                return HostDisks.RemoveMountPoints(state, disk);
            });
            folders.ForEach(HostDisks.Hide);
        }

        public static void SetAutoMount(bool enable)
        {
            HostMachine.Change(state => state.AutoMount = enable);
        }

        /// <summary>noErr: an unknown disk is passed over, as diskpart's NOERR does.</summary>
        public static void MakeDiskOnOrOffline(int diskNumber, bool online, bool noErr)
        {
            HostMachine.Change(state =>
            {
                HostDisk disk = state.Disks.Find(d => d.Number == diskNumber);
                if (disk == null && !noErr)
                {
                    throw new IOException("There is no disk " + diskNumber);
                }
                if (disk != null)
                {
                    disk.Online = online;
                }
                return 0;
            });
        }
    }

    /// <summary>Implemented by a viewer that can be shown inside the calling program.</summary>
    public interface IHasMainForm
    {
        Form GetMainForm(string[] args);
    }
}
