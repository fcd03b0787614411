using System;
using System.Management;
using System.Threading;
using MountToolLib.Providers.Mountable.VHDMountable;

namespace MountToolLib.Configuration
{
    /// <summary>
    /// Helpers for calling methods of the Hyper-V WMI classes.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Msvm_ConcreteJob states: 7 = completed; 2, 3 and 4 = new, starting, running.
        /// </summary>
        private const ushort JobCompleted = 7;

        /// <summary>
        /// The first instance of the WMI class serviceName in scope, or null when there is none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + serviceName)))
            {
                foreach (ManagementObject service in searcher.Get())
                {
                    return service;
                }
            }
            return null;
        }

        /// <summary>
        /// The result of a WMI method call; a call that started a job is waited for. 0 means
        /// success; a failed job gives ReturnCode.Failed with the job's error description.
        /// </summary>
        public static uint GetInvokeResult(ManagementBaseObject outParams, ManagementScope scope, out ManagementObject job, out string errorMessage)
        {
            job = null;
            errorMessage = string.Empty;
            uint result = (uint)outParams["ReturnValue"];
            if (result != (uint)ReturnCode.Started)
            {
                return result;
            }
            job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null);
            job.Get();
            while ((ushort)job["JobState"] < JobCompleted)
            {
                Thread.Sleep(500);
                job.Get();
            }
            if ((ushort)job["JobState"] != JobCompleted)
            {
                errorMessage = (string)job["ErrorDescription"];
                return (uint)ReturnCode.Failed;
            }
            return (uint)ReturnCode.Completed;
        }

        /// <summary>
        /// The disk that a mount job attached: the Msvm_MountedStorageImage related to the job
        /// gives its SCSI address, which VDS resolves to the disk.
        /// </summary>
        public static IDriveSpecifier GetRelatedVDSDiskForJob(ManagementScope scope, ManagementObject job)
        {
            foreach (ManagementObject image in job.GetRelated("Msvm_MountedStorageImage"))
            {
                VDSVDisk disk = new VDS().FindVDisk(Convert.ToInt32(image["PathId"]), Convert.ToInt32(image["TargetId"]), Convert.ToInt32(image["Lun"]), Convert.ToInt32(image["PortNumber"]));
                if (disk != null)
                {
                    return disk;
                }
            }
            throw new MSAPIException("Failed to mount", (uint)ReturnCode.Failed, "The mounted disk was not found");
        }
    }
}
