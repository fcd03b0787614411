using System;
using System.Collections.Generic;

using System.IO;

using WelmeVio.IO;
using WelmeVio.Traverser;

using Path = WelmeVio.Traverser.Path;

using MountToolLib.Providers.VSS;
using MountToolLib.Providers.GuestSnapshot;
using MountToolLib.Mountables;

using MountToolLib.Providers.VSS.Writers;

namespace MountToolLib.Providers.VHD
{
    /// <summary>
    /// This is the information extracted from the inside of a guest.
    /// </summary>
    [Serializable]
    public class GuestVHDBackupInformation : VHDBackupInformation
    {
        private List<FileList> metadataFiles;
        private string machineGUID;

        // Don't serialise because it might go stale
        [NonSerialized]
        private GuestComponentData guestComponentData;

        public string MachineGUID
        {
            get { return machineGUID; }
        }

        public GuestVHDBackupInformation(String machineName, String machineGuid, List<FileList> metadataFiles, GuestComponentData guestComponentData)
            : base(machineName)
        {
            this.machineGUID = machineGuid;
            this.metadataFiles = metadataFiles;
            this.guestComponentData = guestComponentData;
            // Only entries whose FileSpec is a literal disk file name become drives; wildcard
            // specs starting with "*" are skipped, and non-disk files such as snapshot XMLs stay
            // only in metadataFiles.
            foreach (FileList fileList in this.metadataFiles)
            {
                if (!fileList.FileSpec.StartsWith("*") &&
                    VHDBackupHelper.IsVirtualDiskFile(fileList.FileSpec))
                {
                    // This is a virtual disk file - either a live VHD, or a snapshot VHD
                    Path imagePath = (Path.FromString(fileList.Path) / fileList.FileSpec);
                    // Differencing disks (.avhd/.avhdx) are not added as drives here; they are
                    // only reached through the snapshot XMLs in GetUnreferencedVHDs.
                    if (VHDBackupHelper.IsVhdOrVhdx(fileList.FileSpec))
                    {
                        // So this should "set" the right volume. Except in the case of Avhd / 
                        // Avhdx where the filename might look like <GUID>_(<volume>).<exe>

                        // In this case the metadata doesn't contain a possible volume
                        // name - just the GUID. So we'll keep that GUID
                        string volumeName = GetVolumeNameForVhd(fileList.FileSpec); 
                        
                        // The drive letter is None and the volume GUID is empty, so these drives
                        // are identified by the volume name and image path alone.
                        Add(new DriveVolumeInfo(DriveLetter.None, volumeName, Guid.Empty, imagePath.LogicalPath));
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites a differencing-disk name so the trailing "_&lt;id&gt;" segment moves after the
        /// extension, e.g. "disk_(abc).avhdx" becomes "disk.avhdx ((abc))". Any other name is
        /// returned unchanged.
        /// </summary>
        public static string GetVolumeNameForVhd(string imageName)
        {
            if (!VHDBackupHelper.IsAvhdOrAvhdx(imageName))
                return imageName;

            // avhds will often end in ..._(e63ebe16-3cd9-11e4-8d5b-5ef20401ae08).avhd", so we need
            // to make sure this is stripped out
            string result = imageName;

            // The avhd/avhdx check above guarantees a '.', so LastIndexOf never returns -1 here.
            string imageWithoutExtension = imageName.Substring(0, imageName.LastIndexOf('.'));
            string extension = System.IO.Path.GetExtension(imageName);

            // Only the last underscore segment is treated as the id, so underscores earlier in the
            // name are kept and rejoined.
            string[] imageParts = imageWithoutExtension.Split('_');
            if (imageParts.Length > 1)
            {
                string guid = imageParts[imageParts.Length - 1];

                List<string> listParts = new List<string>(imageParts);
                listParts.RemoveAt(imageParts.Length - 1);

                result = string.Join("_", listParts.ToArray()) + extension + " (" + guid + ")";
            }

            return result;
        }

        /// <summary>Returns an array of drives found in this VSS backup</summary>
        /// <returns>array of drives found in the VSS backup, empty array if there are none</returns>
        public override DriveVolumeInfo[] Drives
        {
            get
            {
                // Returns a sorted copy, so callers cannot change the stored list through the
                // array.
                List<DriveVolumeInfo> drivesList = new List<DriveVolumeInfo>(base.Drives);
                drivesList.Sort();
                return drivesList.ToArray();
            }
        }

        /// <summary>
        /// Throws IncompleteBackupOfGuestException when the snapshot XML is neither in the metadata
        /// nor present at its mounted path.
        /// </summary>
        public SnapshotBackupInformation GetSpecificSnapshot(string snapshotID, IGetMountedPathForHostFile hostRef)
        {
            string hostPath = GetSnapshotXmlSourcePath(snapshotID);

            string mountedGuestPath = hostRef.GetMountedPathForHostFile(hostPath);

            if (!File.Exists(mountedGuestPath))
            {
                throw new IncompleteBackupOfGuestException(
                    string.Format("Snapshot xml {0} is missing from the backup", hostPath));
            }

            HyperVSnapshotXMLDataProvider provider = new HyperVSnapshotXMLDataProvider();
            provider.LoadHyperVSnapshotXMLFile(mountedGuestPath);
            return provider.GetBackupInformation(guestComponentData);
        }

        /// <summary>
        /// Returns the host-side logical path of "&lt;snapshotID&gt;.xml" from the VSS metadata. It
        /// falls back to the machine's "&lt;guid&gt;-BackupSnapshot.xml" only when
        /// guestComponentData maps the expected name to that file.
        /// </summary>
        private string GetSnapshotXmlSourcePath(string snapshotID)
        {
            FileList snapshotMetadata = metadataFiles.Find(delegate(FileList metadataFile) {
                // Comparison is case-insensitive, because both sides are lowercased.
                return metadataFile.FileSpec.ToLower() == string.Format("{0}.xml", snapshotID).ToLower();
            });

            if (snapshotMetadata == null)
            {
                // this may have not detected it. try to get the machines backup with a guid name, which
                // has the same path where other XMLs were found, to ensure we send the same file to the master

                FileList guidVersionXML = metadataFiles.Find(delegate(FileList metadataFile) {
                        return metadataFile.FileSpec.ToLower() 
                            == string.Format("{0}-BackupSnapshot.xml", MachineGUID).ToLower();
                    });

                if (guidVersionXML != null)
                {
                    Path xmlGuidPath = Path.FromString(guidVersionXML.Path) / guidVersionXML.FileSpec;
                    Path modifiedXmlPath = xmlGuidPath.Parent / (snapshotID + ".xml");
                    // guestComponentData is not serialised, so after deserialisation it is null
                    // and this fallback will throw.
                    if (guestComponentData.FixIfRenamed(modifiedXmlPath) == xmlGuidPath)
                    {
                        return xmlGuidPath.LogicalPath;
                    }
                }

                throw new IncompleteBackupOfGuestException(
                    string.Format("Snapshot xml for {0} is not in the VSS metadata of this backup", snapshotID));
            }
            Path xmlPath = Path.FromString(snapshotMetadata.Path) / snapshotMetadata.FileSpec;
            return xmlPath.LogicalPath;
        }

        /// <summary>
        /// Returns the current snapshot for the VM. That is, the snapshot named with the GUID of the
        /// VM, as opposed to one named for some other checkpoint
        /// </summary>
        public SnapshotBackupInformation GetCurrentSnapshot(IGetMountedPathForHostFile hostRef)
        {
            // The current snapshot is the XML named after the machine GUID.
            return GetSpecificSnapshot(this.MachineGUID, hostRef);
        }

        ///<summary>
        /// In the case of avhd files, they just get copied as they're found. But to link
        /// the complete chain of avhds, we have to construct the part of the vhd traversal
        /// that indicates which ones are not used by a snapshot 
        /// </summary>
        /// <param name="hostRef">The object to resolve a metadata path to a host path</param>
        /// <param name="allSnapshots">return a list of protected snapshots</param>
        /// <returns>List<string> of logical filenames that are found in the vss backup</returns>
        public List<string> GetUnreferencedVHDs(IGetMountedPathForHostFile hostRef, out List<SnapshotBackupInformation> allSnapshots)
        {
            // allSnapshots is always assigned, even when no XML is found, so callers can rely on a
            // non-null list.
            allSnapshots = new List<SnapshotBackupInformation>();
            HyperVSnapshotXMLDataProvider xmlDataProvider = new HyperVSnapshotXMLDataProvider();

            // The extension check is exact after lowercasing, unlike the "*.vhd*" wildcard that
            // GetHostVolumesAndVhds uses.
            List<string> vhdExtensions = new List<string>(new string[]{".vhd", ".vhdx", ".avhd",".avhdx"});

            // Get all the virtual disk files
            List<Path> virtualDiskFiles = metadataFiles.FindAll(
                delegate(FileList fl) { 
                    // Wildcard FileSpecs end in a disk extension too and stay in the list, so the
                    // result can hold wildcard paths.
                    return vhdExtensions.Contains(System.IO.Path.GetExtension(fl.FileSpec.ToLower())); 
                }
                ).ConvertAll(
                    delegate(FileList fl) { return Path.FromString(fl.Path) / fl.FileSpec; }
                );
                
            // Now get all the snapshot XMLs, and load the ones that are found 
            List<String> snapshotFilenames = new List<String>(
                    metadataFiles.FindAll(delegate(FileList fl) { 
                        // Every .xml in the metadata is treated as a snapshot file, not only the
                        // ones named for a snapshot.
                        return fl.FileSpec.ToLower().EndsWith(".xml");
                    }).ConvertAll(delegate(FileList fl) {
                        return (Path.FromString(fl.Path) / fl.FileSpec).LogicalPath; 
                    })
                );
            foreach (string snapshotFilename in snapshotFilenames)
            {
                // Because we're referring to the file name that
                // was in the metadata, we'll lookup the one that has
                // been copied, and use that instead
                string mountedFilename = hostRef.GetMountedPathForHostFile(snapshotFilename);
                // XMLs that were listed but never copied are skipped silently, so their disks stay
                // reported as unreferenced.
                if (File.Exists(mountedFilename))
                {
                    // ignore the result - it's being processed in place
                    xmlDataProvider.LoadHyperVSnapshotXMLFile(mountedFilename);
                    SnapshotBackupInformation snapshotResults = xmlDataProvider.GetBackupInformation(guestComponentData);
                    allSnapshots.Add(snapshotResults);
                    foreach (GuestSnapshotDriveInfo driveInfo in snapshotResults.Drives)
                    {
                        // Removal relies on Path equality; a path that differs only in form from
                        // the metadata path is not removed.
                        virtualDiskFiles.Remove(
                            Path.FromString(driveInfo.LogicalPath));                        
                    }                                                    
                }
            }

            // Now return all the paths that don't have a match to an xml
            return virtualDiskFiles.ConvertAll(delegate(Path p) { return p.LogicalPath; });
        } 
    }
}
