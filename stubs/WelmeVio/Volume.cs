// Stand-in for the maker's WelmeVio.IO.Volume (Win32 volume and mount point calls), acting on the
// stand-in host: a drive's volume is its folder under drives/, a disk's volume is seen at the
// folders it is assigned to.
using System;
using System.Collections.Generic;
using System.IO;

namespace WelmeVio.IO
{
    public static class Volume
    {
        public enum DriveLetterTypes
        {
            DOS_DEVICE
        }

        /// <summary>Letters with no drive folder and no volume assigned, as "X:".</summary>
        public static string[] GetFreeDriveLetters(DriveLetterTypes types)
        {
            List<string> free = new List<string>();
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                if (!Directory.Exists(HostMachine.DriveFolder(letter)))
                {
                    free.Add(letter + ":");
                }
            }
            return free.ToArray();
        }

        /// <summary>The \\?\Volume{...}\ name of the volume seen at a mount point, or null.</summary>
        public static string GetVolumeName(string mountPoint)
        {
            return GetVolumeNameFromMountPoint(mountPoint);
        }

        public static string GetVolumeNameFromMountPoint(string mountPoint)
        {
            foreach (MountPoint mount in HostMachine.Read().MountPoints)
            {
                if (HostMachine.SameFolder(mount.Folder, mountPoint))
                {
                    return mount.Volume;
                }
            }
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                if (HostMachine.SameFolder(HostMachine.DriveFolder(letter), mountPoint) && Directory.Exists(HostMachine.DriveFolder(letter)))
                {
                    return HostMachine.DriveVolumeName(letter);
                }
            }
            return null;
        }

        /// <summary>"\Device\..." for a drive "X:" in use, else null.</summary>
        public static string QueryDosDevice(string deviceName)
        {
            if (deviceName != null && deviceName.Length == 2 && deviceName[1] == ':' && Directory.Exists(HostMachine.DriveFolder(deviceName[0])))
            {
                return @"\Device\HostDrive" + char.ToUpperInvariant(deviceName[0]);
            }
            return null;
        }

        /// <summary>The label of the volume at a drive or mount point, empty when it has none.</summary>
        public static string GetVolumeLabel(string path)
        {
            string volumeName = GetVolumeNameFromMountPoint(path);
            if (volumeName == null)
            {
                throw new IOException("No volume at " + path);
            }
            HostDisk disk;
            HostVolume volume = HostDisks.FindVolume(HostMachine.Read(), volumeName, out disk);
            return volume == null ? "" : volume.Label;
        }

        /// <summary>"X:\" for each drive letter of the volume, then its other mount folders.</summary>
        public static string[] GetVolumeMountPoints(string volumeName)
        {
            List<string> mountPoints = new List<string>();
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                if (string.Equals(HostMachine.DriveVolumeName(letter), volumeName, StringComparison.OrdinalIgnoreCase) && Directory.Exists(HostMachine.DriveFolder(letter)))
                {
                    mountPoints.Add(letter + @":\");
                }
            }
            foreach (MountPoint mount in HostMachine.Read().MountPoints)
            {
                if (string.Equals(mount.Volume, volumeName, StringComparison.OrdinalIgnoreCase))
                {
                    mountPoints.Add(mount.Folder);
                }
            }
            return mountPoints.ToArray();
        }

        /// <summary>Shows a disk's volume at a folder (created when missing); false when no
        /// attached disk has the volume, or the folder shows a volume or is not empty.</summary>
        public static bool Assign(string volumeId, string mountPoint)
        {
            if (HostMachine.Read().MountPoints.Exists(m => HostMachine.SameFolder(m.Folder, mountPoint))
                || (Directory.Exists(mountPoint) && Directory.GetFileSystemEntries(mountPoint).Length > 0))
            {
                return false;
            }
            return HostDisks.Show(volumeId, mountPoint);
        }

        /// <summary>Takes the volume away from the folder; a drive letter's folder is removed.</summary>
        public static void Unassign(string volumeId, string mountPoint)
        {
            bool removed = HostMachine.Change(state => state.MountPoints.RemoveAll(m =>
                string.Equals(m.Volume, volumeId, StringComparison.OrdinalIgnoreCase) && HostMachine.SameFolder(m.Folder, mountPoint)) > 0);
            if (removed)
            {
                HostDisks.Hide(mountPoint);
            }
        }

        public static bool GetAutoMount()
        {
            return HostMachine.Read().AutoMount;
        }

        public static void GetDiskAttributes(int diskNumber, out bool online, out bool forceOnline)
        {
            online = HostDisks.FindByNumber(diskNumber).Online;
            forceOnline = false;
        }

        /// <summary>The number of partitions on the disk \\.\PhysicalDriveN.</summary>
        public static uint GetNumberOfPartitions(string driveDeviceId, bool includeEmpty)
        {
            return (uint)HostDisks.FindByNumber(HostDisks.NumberOf(driveDeviceId)).Partitions.Count;
        }

        /// <summary>N of \\?\PhysicalDriveN.</summary>
        public static uint GetDriveNum(string deviceName)
        {
            return (uint)HostDisks.NumberOf(deviceName);
        }
    }
}
