// The disks of the stand-in host: attaching an image records it as a new disk (the lowest free
// number from 1) and reads its partition table into volumes (a partition seen before on a disk
// with the same signature gets its old volume name back, as on Windows); assigning a volume to a folder
// copies the volume's files there (read through DiscUtils' FAT and NTFS readers). Writes made in
// such a folder do not go back into the image.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using DiscUtils;
using DiscUtils.Partitions;
using DiscUtils.Streams;

namespace WelmeVio
{
    internal static class HostDisks
    {
        internal static int Attach(string image)
        {
            List<HostVolume> partitions = ReadPartitions(image);
            return HostMachine.Change(state =>
            {
                if (FindByImage(state, image) != null)
                {
                    throw new Win32Exception(32, image + " is already attached");
                }
                foreach (HostVolume volume in partitions)
                {
                    if (state.Disks.Exists(d => d.Partitions.Exists(v => v.Name == volume.Name)))
                    {
                        volume.Name = VolumeName(Guid.NewGuid().ToString());
                    }
                }
                int number = 1;
                while (state.Disks.Exists(d => d.Number == number))
                {
                    number++;
                }
                state.Disks.Add(new HostDisk { Number = number, Image = HostVhd.FullPath(image), Online = true, Partitions = partitions });
                return number;
            });
        }

        /// <summary>Forgets the disk; its volumes disappear from every folder they were seen at.</summary>
        internal static void Detach(string image)
        {
            List<string> folders = HostMachine.Change(state =>
            {
                HostDisk disk = FindByImage(state, image);
                if (disk == null)
                {
                    throw new Win32Exception(HostVhd.ErrorInvalidParameter, image + " is not attached");
                }
                state.Disks.Remove(disk);
                return RemoveMountPoints(state, disk);
            });
            folders.ForEach(Hide);
        }

        /// <summary>Takes the disk's volumes away from their folders; returns the folders.</summary>
        internal static List<string> RemoveMountPoints(HostState state, HostDisk disk)
        {
            List<string> folders = new List<string>();
            foreach (HostVolume volume in disk.Partitions)
            {
                foreach (MountPoint mount in state.MountPoints.FindAll(m => m.Volume == volume.Name))
                {
                    state.MountPoints.Remove(mount);
                    folders.Add(mount.Folder);
                }
            }
            return folders;
        }

        internal static HostDisk FindByImage(HostState state, string image)
        {
            return state.Disks.Find(d => d.Image == HostVhd.FullPath(image));
        }

        internal static HostDisk FindByNumber(int number)
        {
            HostDisk disk = HostMachine.Read().Disks.Find(d => d.Number == number);
            if (disk == null)
            {
                throw new IOException("There is no disk " + number);
            }
            return disk;
        }

        /// <summary>The volume with that name on an attached disk, or null.</summary>
        internal static HostVolume FindVolume(HostState state, string volumeName, out HostDisk disk)
        {
            foreach (HostDisk d in state.Disks)
            {
                HostVolume volume = d.Partitions.Find(v => !v.Dynamic && string.Equals(v.Name, volumeName, StringComparison.OrdinalIgnoreCase));
                if (volume != null)
                {
                    disk = d;
                    return volume;
                }
            }
            disk = null;
            return null;
        }

        /// <summary>The number in \\.\PhysicalDriveN or \\?\PhysicalDriveN.</summary>
        internal static int NumberOf(string deviceName)
        {
            int at = deviceName.LastIndexOf("PhysicalDrive", StringComparison.OrdinalIgnoreCase);
            return int.Parse(deviceName.Substring(at + "PhysicalDrive".Length));
        }

        /// <summary>Shows the volume's files at folder; false when no attached disk has the volume.</summary>
        internal static bool Show(string volumeName, string folder)
        {
            HostDisk disk;
            HostVolume volume = FindVolume(HostMachine.Read(), volumeName, out disk);
            if (volume == null || HostMachine.Canonical(folder) == null)
            {
                return false;
            }
            Directory.CreateDirectory(folder);
            using (DiscUtils.Vhd.Disk image = HostVhd.OpenChain(disk.Image, FileAccess.Read))
            using (SparseStream partition = image.Partitions.Partitions[(int)volume.PartitionIndex - 1].Open())
            {
                IList<DiscUtils.FileSystemInfo> fileSystems = FileSystemManager.DetectFileSystems(partition);
                if (fileSystems.Count > 0)
                {
                    using (DiscFileSystem files = fileSystems[0].Open(partition))
                    {
                        Copy(files, "", folder);
                    }
                }
            }
            HostMachine.Change(state =>
            {
                state.MountPoints.Add(new MountPoint { Volume = volume.Name, Folder = HostMachine.Canonical(folder) });
                return 0;
            });
            return true;
        }

        /// <summary>Empties a folder a volume was seen at; a drive's folder goes too, freeing the letter.</summary>
        internal static void Hide(string folder)
        {
            HostFiles.Empty(folder);
            string drives = HostMachine.Canonical(Path.Combine(HostMachine.Root, "drives"));
            if (Directory.Exists(folder) && HostMachine.Canonical(Path.GetDirectoryName(HostMachine.Canonical(folder))) == drives)
            {
                Directory.Delete(folder);
            }
        }

        private static void Copy(DiscFileSystem files, string from, string to)
        {
            foreach (string file in files.GetFiles(from))
            {
                using (Stream source = files.OpenFile(file, FileMode.Open, FileAccess.Read))
                using (FileStream target = File.Create(Path.Combine(to, Name(file))))
                {
                    source.CopyTo(target);
                }
            }
            foreach (string folder in files.GetDirectories(from))
            {
                if (Name(folder) != "System Volume Information")
                {
                    string target = Path.Combine(to, Name(folder));
                    Directory.CreateDirectory(target);
                    Copy(files, folder, target);
                }
            }
        }

        private static string Name(string path)
        {
            return Path.GetFileName(path.TrimEnd('\\').Replace('\\', '/'));
        }

        /// <summary>As Windows remembers a volume by disk signature and partition offset, the same
        /// partition gets the same \\?\Volume{...}\ name each time it is attached.</summary>
        private static string VolumeName(string identity)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return @"\\?\Volume{" + new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(identity))) + @"}\";
            }
        }

        private static List<HostVolume> ReadPartitions(string image)
        {
            List<HostVolume> partitions = new List<HostVolume>();
            using (DiscUtils.Vhd.Disk disk = HostVhd.OpenChain(image, FileAccess.Read))
            {
                if (disk.Partitions == null)
                {
                    return partitions;
                }
                // A disk without a signature is known by its base image instead.
                string identity = disk.Signature != 0 ? disk.Signature.ToString() : ((DiscUtils.Vhd.DiskImageFile)System.Linq.Enumerable.Last(disk.Layers)).UniqueId.ToString();
                uint index = 0;
                foreach (PartitionInfo partition in disk.Partitions.Partitions)
                {
                    HostVolume volume = new HostVolume
                    {
                        Name = VolumeName(identity + "@" + partition.FirstSector),
                        PartitionIndex = ++index,
                        Size = (ulong)(partition.SectorCount * disk.SectorSize),
                        Label = "",
                        Dynamic = partition.BiosType == BiosPartitionTypes.WindowsDynamicVolume
                    };
                    using (SparseStream content = partition.Open())
                    {
                        IList<DiscUtils.FileSystemInfo> fileSystems = FileSystemManager.DetectFileSystems(content);
                        if (fileSystems.Count > 0)
                        {
                            using (DiscFileSystem files = fileSystems[0].Open(content))
                            {
                                volume.Label = files.VolumeLabel.Trim();
                            }
                        }
                    }
                    partitions.Add(volume);
                }
            }
            return partitions;
        }
    }
}
