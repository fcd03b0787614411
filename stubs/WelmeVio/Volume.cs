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
            return "";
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

        public static bool Assign(string volumeId, string mountPoint)
        {
            throw new NotImplementedException("Volume.Assign comes with the stand-in host's disks");
        }

        public static void Unassign(string volumeId, string mountPoint)
        {
            throw new NotImplementedException("Volume.Unassign comes with the stand-in host's disks");
        }

        public static bool GetAutoMount()
        {
            throw new NotImplementedException("Volume.GetAutoMount comes with the stand-in host's disks");
        }

        public static void GetDiskAttributes(int diskNumber, out bool online, out bool forceOnline)
        {
            throw new NotImplementedException("Volume.GetDiskAttributes comes with the stand-in host's disks");
        }

        public static uint GetNumberOfPartitions(string driveDeviceId, bool includeEmpty)
        {
            throw new NotImplementedException("Volume.GetNumberOfPartitions comes with the stand-in host's disks");
        }

        public static uint GetDriveNum(string deviceName)
        {
            throw new NotImplementedException("Volume.GetDriveNum comes with the stand-in host's disks");
        }
    }
}
