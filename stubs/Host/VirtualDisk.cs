// Stand-in for Medo.IO.VirtualDisk (a wrapper over Windows' virtdisk.dll): opens, creates,
// attaches and links .vhd images of the stand-in host.
using System;

namespace Medo.IO
{
    public class VirtualDisk : IDisposable
    {
        private readonly string fileName;

        public VirtualDisk(string fileName)
        {
            this.fileName = fileName;
        }

        public string FileName
        {
            get { return fileName; }
        }

        public void Open() { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void Open(VirtualDiskAccessMask accessMask) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void Attach(VirtualDiskAttachOptions options) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void Detach() { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void Close() { }
        public void Dispose() { Close(); }
        public void Create(string parentPath) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void Create(long size, VirtualDiskCreateOptions options) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public string GetAttachedPath() { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public string GetParentPath(out bool parentResolved) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void SetParentPath(string parentPath) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public ulong GetVHDSize() { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
        public void Merge(string destinationPath) { throw new NotImplementedException("VirtualDisk comes with the stand-in host's disks"); }
    }
}
