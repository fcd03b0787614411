// Stand-in for the Windows Virtual Disk Service (VDS): the loader's service has one virtual disk
// provider, whose virtual disks are the disks attached in the stand-in host (WelmeVio.HostDisks).
// The interface slots that MountToolLib never calls are not offered and say so.
using System;
using System.Collections.Generic;
using WelmeVio;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
    public class VdsServiceLoader : IVdsServiceLoader
    {
        public void LoadService(string machineName, out IVdsService vdsService)
        {
            vdsService = new HostVdsService();
        }
    }

    internal class HostVdsService : IVdsService
    {
        public int IsServiceReady() { return 0; }
        public void WaitForServiceReady() { }
        public void GetProperties(IntPtr pServiceProp) { throw NotOffered(); }

        public void QueryProviders(VDS_QUERY_PROVIDER_FLAG masks, out IEnumVdsObject ppEnum)
        {
            List<object> providers = new List<object>();
            if ((masks & VDS_QUERY_PROVIDER_FLAG.VDS_QUERY_VIRTUALDISK_PROVIDERS) != 0)
            {
                providers.Add(new HostVdProvider());
            }
            ppEnum = new HostVdsEnum(providers);
        }

        public void QueryMaskedDisks(out IEnumVdsObject ppEnum) { ppEnum = new HostVdsEnum(new List<object>()); }
        public void QueryUnallocatedDisks(out IEnumVdsObject ppEnum) { ppEnum = new HostVdsEnum(new List<object>()); }
        public void GetObject(Guid objectId, int type, out object ppObjectUnk) { throw NotOffered(); }
        public void QueryDriveLetters(char wcFirstLetter, uint count, IntPtr pDriveLetterPropArray) { throw NotOffered(); }
        public void QueryFileSystemTypes(out IntPtr ppFileSystemTypeProps, out uint plNumberOfFileSystems) { throw NotOffered(); }
        public void Reenumerate() { }
        public void Refresh() { }
        public void CleanupObsoleteMountPoints() { }
        public void Advise(object pSink, out uint pdwCookie) { throw NotOffered(); }
        public void Unadvise(uint dwCookie) { throw NotOffered(); }
        public void Reboot() { throw NotOffered(); }
        public void SetFlags(uint ulFlags) { throw NotOffered(); }
        public void ClearFlags(uint ulFlags) { throw NotOffered(); }

        internal static NotSupportedException NotOffered()
        {
            return new NotSupportedException("The stand-in VDS service does not offer this call");
        }
    }

    internal class HostVdsEnum : IEnumVdsObject
    {
        private readonly List<object> objects;
        private int next;

        internal HostVdsEnum(List<object> objects)
        {
            this.objects = objects;
        }

        public void Next(uint numberOfObjects, out object objectUnk, out uint numberFetched)
        {
            objectUnk = next < objects.Count ? objects[next++] : null;
            numberFetched = objectUnk == null ? 0u : 1u;
        }

        public void Skip(uint numberOfObjects) { next += (int)numberOfObjects; }
        public void Reset() { next = 0; }
        public void Clone(out IEnumVdsObject enumerator) { enumerator = new HostVdsEnum(objects) { next = next }; }
    }

    internal class HostVdProvider : IVdsVdProvider
    {
        public void QueryVDisks(out IEnumVdsObject ppEnum)
        {
            List<object> disks = new List<object>();
            foreach (HostDisk disk in HostMachine.Read().Disks)
            {
                disks.Add(new HostVdsVDisk(disk));
            }
            ppEnum = new HostVdsEnum(disks);
        }

        public void CreateVDisk(ref VIRTUAL_STORAGE_TYPE virtualDeviceType, string pPath, string pStringSecurityDescriptor, int flags, uint providerSpecificFlags, uint reserved, IntPtr pCreateDiskParameters, out object ppAsync) { throw HostVdsService.NotOffered(); }
        public void AddVDisk(ref VIRTUAL_STORAGE_TYPE virtualDeviceType, string pPath, out IVdsVDisk ppVDisk) { throw HostVdsService.NotOffered(); }

        public void GetDiskFromVDisk(IVdsVDisk pVDisk, out IVdsDisk ppDisk)
        {
            ppDisk = new HostVdsDisk(((HostVdsVDisk)pVDisk).Disk);
        }

        public void GetVDiskFromDisk(IVdsDisk pDisk, out IVdsVDisk ppVDisk) { throw HostVdsService.NotOffered(); }
    }

    internal class HostVdsVDisk : IVdsVDisk
    {
        internal HostVdsVDisk(HostDisk disk)
        {
            Disk = disk;
        }

        internal HostDisk Disk { get; private set; }

        public void Open(int accessMask, int flags, uint readWriteDepth, out IVdsOpenVDisk ppOpenVDisk) { throw HostVdsService.NotOffered(); }

        public void GetProperties(out VDS_VDISK_PROPERTIES pDiskProperties)
        {
            pDiskProperties = new VDS_VDISK_PROPERTIES
            {
                State = VDS_VDISK_STATE.VDS_VST_ATTACHED,
                pPath = Disk.Image,
                pDeviceName = @"\\.\PhysicalDrive" + Disk.Number
            };
        }

        public void GetHostVolume(out IVdsVolume ppVolume) { throw HostVdsService.NotOffered(); }

        public void GetDeviceName(out string ppDeviceName)
        {
            ppDeviceName = @"\\.\PhysicalDrive" + Disk.Number;
        }
    }

    internal class HostVdsDisk : IVdsDisk
    {
        private readonly HostDisk disk;

        internal HostVdsDisk(HostDisk disk)
        {
            this.disk = disk;
        }

        public void GetProperties(out VDS_DISK_PROP diskProperties)
        {
            diskProperties = new VDS_DISK_PROP
            {
                Status = disk.Online ? VDS_DISK_STATUS.VDS_DS_ONLINE : VDS_DISK_STATUS.VDS_DS_OFFLINE,
                health = VDS_HEALTH.VDS_H_HEALTHY,
                BusType = VDS_STORAGE_BUS_TYPE.VDSBusTypeFileBackedVirtual,
                PartitionStyle = VDS_PARTITION_STYLE.VDS_PST_MBR,
                ulBytesPerSector = 512,
                pwszName = @"\\?\PhysicalDrive" + disk.Number,
                pwszFriendlyName = "Virtual Disk",
                pwszDiskAddress = "Port0Path0Target0Lun" + disk.Number,
                pwszDevicePath = @"\\?\PhysicalDrive" + disk.Number
            };
        }

        public void GetPack(out IVdsPack ppPack) { throw HostVdsService.NotOffered(); }
        public void GetIdentificationData(IntPtr pLunInfo) { throw HostVdsService.NotOffered(); }
        public void QueryExtents(out IntPtr ppExtentArray, out uint plNumberOfExtents) { throw HostVdsService.NotOffered(); }
    }
}
