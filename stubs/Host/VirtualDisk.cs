// Stand-in for Medo.IO.VirtualDisk (a wrapper over Windows' virtdisk.dll): the .vhd images of the
// stand-in host, handled by WelmeVio's HostVhd and HostDisks. Like the virtdisk calls it wraps,
// every member but Attach works on an image that was not opened first.
using System;
using WelmeVio;

namespace Medo.IO
{
    public class VirtualDisk : IDisposable
    {
        private readonly string fileName;

        public VirtualDisk(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>Throws Win32Exception for a missing file, a .vhdx, or (0xC03A0019) a missing parent.</summary>
        public void Open()
        {
            HostVhd.CheckOpen(fileName);
        }

        public void Open(VirtualDiskAccessMask accessMask)
        {
            HostVhd.CheckOpen(fileName);
        }

        public void Attach(VirtualDiskAttachOptions options)
        {
            HostDisks.Attach(fileName);
        }

        public void Detach()
        {
            HostDisks.Detach(fileName);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Creates a differencing image whose parent is parentPath.</summary>
        public void Create(string parentPath)
        {
            HostVhd.CreateDifferencing(fileName, parentPath);
        }

        public void Create(long size, VirtualDiskCreateOptions options)
        {
            HostVhd.Create(fileName, size, (options & VirtualDiskCreateOptions.FullPhysicalAllocation) != 0);
        }

        /// <summary>\\.\PhysicalDriveN of the attached image, or null when it is not attached.</summary>
        public string GetAttachedPath()
        {
            HostDisk disk = HostDisks.FindByImage(HostMachine.Read(), fileName);
            return disk == null ? null : @"\\.\PhysicalDrive" + disk.Number;
        }

        public string GetParentPath(out bool parentResolved)
        {
            return HostVhd.ParentOf(fileName, out parentResolved);
        }

        public void SetParentPath(string parentPath)
        {
            HostVhd.SetParent(fileName, parentPath);
        }

        /// <summary>The virtual size in bytes.</summary>
        public ulong GetVHDSize()
        {
            return HostVhd.GetSize(fileName);
        }

        /// <summary>Merges this image into destinationPath, one of its parents.</summary>
        public void Merge(string destinationPath)
        {
            HostVhd.Merge(fileName, destinationPath);
        }
    }
}
