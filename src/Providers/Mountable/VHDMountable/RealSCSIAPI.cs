/*
 * Implements IVHDAPI by forwarding mount, unmount, validation, merge, differencing and creation
 * requests to the RealSCSIWrapper singleton. Mounting and the mounted check both read the
 * wrapper's list of mounted disks and match entries by comparing Path values built from the
 * requested and reported file names. As a result, an image that is already attached is returned as
 * it is instead of being mounted again. IsVhdApiAvailable gates use of the class on Windows
 * version, a registry setting and a nonzero driver version.
 */
using System;
using System.Linq;
using System.IO;

using Path = WelmeVio.Traverser.Path;

using WelmeVio.Logging;

using RealimgTiny;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
    public class RealSCSIAPI : IVHDAPI
    {
        public RealSCSIAPI() {}
        
        public uint DriverVersion
        {
            get
            {
                return RealSCSIWrapper.Instance.GetDriverVersion();
            }
        }

        public static bool AllowRealSCSIAPI
        {
            get
            {
                return MountableUtils.CheckRegistryForAllowedAPI("AllowRealSCSI");
            }
        }

        #region IVHDAPI Members

        /// <summary>
        /// Rejects null and any name whose lowercase form ends in vhdx, so "Disk.VHDX" returns
        /// false while "disk.vhd" returns true; no other extension is checked.
        /// </summary>
        public bool SupportsVHD(string vhd)
        {
            return vhd != null && !vhd.ToLower().EndsWith("vhdx");
        }

        public bool IsVhdApiAvailable
        {
            get
            {
                // The conditions are evaluated left to right and stop at the first false one, so
                // the driver version is queried only when the Windows version and registry checks
                // pass.
                return 
                    !WelmeVio.SupportedApplications.WindowsInfo.Instance.PreVista && 
                    !WelmeVio.SupportedApplications.WindowsInfo.Instance.Version10OrLater &&
                    AllowRealSCSIAPI && 
                    DriverVersion != 0;
            }
        }

        public bool SupportsDifferencingToAVHD
        {
            get
            {
                return true;
            }
        }

        public void APIUnmountVHD(string vhdToUnmount, bool force)
        {
            RealSCSIWrapper.Instance.Unmount(vhdToUnmount, force);
            // Dispose runs on the shared wrapper after every successful Unmount, forced or not,
            // and is skipped if Unmount throws.
            RealSCSIWrapper.Instance.Dispose();
        }

        public IDriveSpecifier APIMountVHD(string vhdToMount, bool readOnly)
        {
            RealimgTinyMountedDisk disk = MountVHD(vhdToMount, readOnly);
            return new DriveSpecifier(disk.DeviceID, disk.WindowsDriveNumber);
        }

        /// <summary>
        /// Returns the matching entry from GetMountedDisks when the image is already attached.
        /// Otherwise it mounts the image, and if that first attempt throws
        /// SANPolicyOfflineException, it mounts again with the third argument set to false. Any
        /// other exception, or a failure of the retry, propagates to APIMountVHD.
        /// </summary>
        private RealimgTinyMountedDisk MountVHD(string vhd, bool readOnly)
        {
            RealimgTinyMountedDisk diskInfo;
            RealimgTinyMountedDisk[] mountedDisks = RealSCSIWrapper.GetMountedDisks();
            if (mountedDisks != null)
            {
                foreach (RealimgTinyMountedDisk disk in mountedDisks)
                {
                    // Both names go through Path.FromString and are compared with the Path ==
                    // operator, the same test APIIsMounted uses.
                    if (Path.FromString(vhd) == Path.FromString(disk.VHDFileName))
                    {
                        return disk;
                    }
                }
            }

            try
            {
                RealSCSIWrapper.Instance.Mount(vhd, readOnly, true, out diskInfo);
            }
            catch (SANPolicyOfflineException)
            {
                RealSCSIWrapper.Instance.Mount(vhd, readOnly, false, out diskInfo);
            }

            return diskInfo;
        }

        public bool APIValidateVHD(string vhdToMount)
        {
            return RealSCSIWrapper.Instance.IsValid(vhdToMount);
        }

        public void APIReconnectVHD(string childPath, string parentPath, bool forceIGNORED)
        {
            RealSCSIWrapper.Instance.Reconnect(childPath, parentPath);
        }

        public void APIMergeVHD(string sourcePath, string destinationPath)
        {
            RealSCSIWrapper.Instance.Merge(sourcePath, destinationPath);
        }

        public string APIGetParentVHD(string childPath)
        {
            return RealSCSIWrapper.Instance.GetParent(childPath);
        }

        public void APICreateDifferencingVHD(string childVhd, string parentVhd)
        {
            RealSCSIWrapper.Instance.CreateDifferencing(childVhd, parentVhd);
        }

        public void APICreateFixedVHD(string filePath, ulong maxInternalSize)
        {
            // The requested size passes through RoundUpToBlockSize with BlockSize512 before
            // creation; the dynamic variant below does the same.
            ulong internalSize = WelmeVio.IO.StorageInfo.RoundUpToBlockSize(maxInternalSize, WelmeVio.IO.StorageInfo.BlockSize512);
            RealSCSIWrapper.Instance.CreateFixed(filePath, internalSize);
        }

        public void APICreateDynamicVHD(string filePath, ulong maxInternalSize)
        {
            ulong internalSize = WelmeVio.IO.StorageInfo.RoundUpToBlockSize(maxInternalSize, WelmeVio.IO.StorageInfo.BlockSize512);
            RealSCSIWrapper.Instance.CreateDynamic(filePath, internalSize);
        }

        public bool APIIsMounted(string mountedVHD, bool disableLogging)
        {
            // A null list from GetMountedDisks counts as nothing mounted, so the method returns
            // false before any logging.
            RealimgTinyMountedDisk[] mountedDisks = RealSCSIWrapper.GetMountedDisks();
            if (mountedDisks == null)
            {
                return false;
            }

            // When logging is enabled, every reported VHDFileName is joined with ", " into the
            // message, e.g. "[C:\a.vhd, D:\b.vhd]" for two disks.
            if (!disableLogging)
                EventLog.AlternateLog("RealSCSIAPI.APIIsMounted", string.Format("Looking for {0}, GetMountedDisks returned found [{1}]",
                mountedVHD, string.Join(", ", mountedDisks.Select(md => md.VHDFileName).ToArray())));

            foreach (RealimgTinyMountedDisk diskInfo in mountedDisks)
            {
                if (Path.FromString(mountedVHD) == Path.FromString(diskInfo.VHDFileName))
                {
                    return true;
                }
            }

            return false;
        }

        public ulong APIGetVHDSize(string vhdPath)
        {
            return RealSCSIWrapper.Instance.GetVHDSize(vhdPath);
        }

        #endregion
    }
}
