using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using MountToolLib.Providers.VHD;
using WelmeVio;
using WelmeVio.Replicator;
using WelmeVio.Logging;
using WelmeVio.VSSInterop.WriterMetadata;
using WelmeVio.Traverser;
using WelmeVio.VSSInterop;
using MountToolLib.Providers.GuestSnapshot;
using WelmeVio.Settings;
using MountToolLib.Providers.VSS.Writers;
using WelmeVio.IO;
using Path = WelmeVio.Traverser.Path;


namespace MountToolLib.ClusterSharedVolume
{
    public enum QuickRestorePointsError
    {
        Success = 0,
        General = 1,
        CreateDifferencingVHD = 2,
        ReparentVHD = 3,
        VhdApiNotAvailable = 4
    }

    /// <summary>
    /// Builds differencing disks in a "QuickRestore" folder next to the target. Each one has a
    /// backed-up virtual disk as its parent, so a guest can be started from the backup without
    /// copying it.
    /// </summary>
    [Serializable]
    public class QuickRestorePoints
    {
        public static readonly string QuickRestoreDirectory = "QuickRestore";
        /// <summary>
        /// The "hh" field is a 12-hour clock, so morning and afternoon times can produce the same
        /// suffix.
        /// </summary>
        private static readonly string DateTimeSuffixFormat = "_dd-MM-yy_hh-mm-ss";

        private bool apiAvailable;
        private Path baseDirectory;
        private Path targetPath;
        private Func<Path, Path> pathTranslator;
        private Dictionary<QuickRestorePointsError, string> errors;

        public QuickRestorePoints(Path targetPath, Func<Path, Path> pathTranslator)
        {
            // A throwaway mountable is created here only to ask whether the virtual disk API is
            // present.
            apiAvailable = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid()).IsApiAvailable;
            this.targetPath = targetPath;
            // A target at a volume root has no parent, so the folder goes at the root. For
            // example, "D:\x" gives "D:\QuickRestore".
            if (targetPath.Parent.IsEmpty)
                baseDirectory = targetPath.VolumeRoot.Construct(new Path.Component(QuickRestoreDirectory));
            else
                baseDirectory = targetPath.Parent.Construct(new Path.Component(QuickRestoreDirectory));

            this.pathTranslator = pathTranslator;
            errors = new Dictionary<QuickRestorePointsError, string>();
        }

        private bool ApiIsAvailable { get { return apiAvailable; } }

        /// <summary>
        /// Error messages generated while attempting to create Quick restore points.
        /// Dictionary may be empty.
        /// </summary>
        public Dictionary<QuickRestorePointsError, string> Errors
        {
            get { return errors; }
        }

        /// <summary>
        /// Create quick restore using the Client VSS Writer File R&R to generate XML files
        /// Tries to match the virtual disk to the correct guest snapshot and then constructs quick restore
        /// based on snapshot name and timestamp
        /// </summary>
        /// <param name="files">Guest name and list of virtual disks mapped by their WriterComponent guid</param>
        public bool CreateRestorePoints(IEnumerable<KeyValuePair<string, IEnumerable<Path>>> files)
        {
            bool success = true;

            if (!ApiIsAvailable)
            {
                recordError(QuickRestorePointsError.VhdApiNotAvailable, "All virtual machines", "VHD Api is not available");
                return false;
            }
            List<GuestSnapshotInformation> snapshotInfos = generateGuestSnapshots();

            // cleanup old QuickRestore folder
            try
            {
                // Clears everything left from the previous run first. If the delete fails, only a
                // warning is logged and the new points are written over what is left.
                Directory.Delete(baseDirectory.LogicalPath, true);
            }
            catch (Exception ex)
            {
                EventLog.LogEvent(EventLevel.Warning, "QuickRestorePoints", string.Format("Failed to clean up previous QuickRestore folder. {0}", ex.Message));
            }

            foreach (var kvp in files) // for each VM
            {
                try
                {
                    success &= createRestorePoints(kvp.Key, kvp.Value, snapshotInfos);
                }
                catch (Exception ex)
                {
                    recordError(QuickRestorePointsError.General, getVmNameFromCaption(kvp.Key), ex.Message);
                    success = false;
                }

            }

            return success;
        }

        /// <summary>
        /// Keeps the last segment after '/' or '\'. For example, "Host/Guests/Vm1" gives "Vm1". A
        /// caption that ends in a slash gives an empty name.
        /// </summary>
        private string getVmNameFromCaption(string caption)
        {
            // remove the slashes to extract the vm name from the caption
            string[] captionParts = caption.Split(new char[] { '/', '\\' });
            if (captionParts.Length > 0)
                return captionParts[captionParts.Length - 1];
            return caption;
        }

        /// <summary>
        /// Creates quick restore points for an individual VM
        /// </summary>
        /// <param name="vmCaption">Vm name</param>
        /// <param name="sourcePaths">Paths to the vhd files</param>
        /// <param name="snapshotInfos">List of snapshot info collected from files generated by the R&R writer</param>
        private bool createRestorePoints(string vmCaption, IEnumerable<Path> sourcePaths, List<GuestSnapshotInformation> snapshotInfos)
        {
            bool allSucceeded = true;
            // create subdir with the VM name
            string vmName = getVmNameFromCaption(vmCaption);
            vmName = PathHandler.SanitizePath(vmName);
            Path vmDirectory = baseDirectory.Construct(new Path.Component(vmName));
            // if folder exists this is safe to call
            Directory.CreateDirectory(vmDirectory.LogicalPath);
            foreach (Path sourcePath in sourcePaths)
            {
                bool isVhd = VHDBackupHelper.IsVhd(sourcePath.LogicalPath);// File name ends with ".vhd"
                bool isVhdx = VHDBackupHelper.IsVhdx(sourcePath.LogicalPath); //  or ".vhdx"
                bool isAvhd = VHDBackupHelper.IsAvhd(sourcePath.LogicalPath); // a snapshot
                bool isAvhdx = VHDBackupHelper.IsAvhdx(sourcePath.LogicalPath); // a 2012+ snapshot
                if (isVhd || isAvhd || isVhdx || isAvhdx)
                {
                    bool localSuccess = true;
                    // get the real (non snapshot) backup path of the vhd
                    Path backupVhdPath = pathTranslator(sourcePath);

                    string parentPath = backupVhdPath.LogicalPath;

                    // work out the name of the destination file
                    string quickRestoreVhdName = generateQRVhdFilename(snapshotInfos, sourcePath);
                    if (string.IsNullOrEmpty(quickRestoreVhdName))
                        continue;
                    Path quickRestoreVhdPath = vmDirectory.Construct((Path.Component)quickRestoreVhdName);

                    Path tempPath = Path.Empty;
                    try
                    {
                        // if this is a snapshot get the path of the backup's parent
                        if (isAvhd || isAvhdx)
                        {
                            // hyper-v can't handle changing a parent so if this is a snapshot copy its parent out and change the
                            // original avhd to reference the copy. The Quick Restore descendant will then reference the copy not the original.
                            tempPath = changeExtension(backupVhdPath, isAvhd ? ".vhd" : ".vhdx");

                            File.Move(backupVhdPath.LogicalPath, tempPath.LogicalPath);

                            quickRestoreVhdPath = changeExtension(quickRestoreVhdPath, isAvhd ? ".vhd" : ".vhdx");
                        }

                        // A point that can't be deleted gets a date-time suffix inserted. If that
                        // name also exists, the loop tries again.
                        while (File.Exists(quickRestoreVhdPath.LogicalPath))
                        {
                            try
                            {
                                File.Delete(quickRestoreVhdPath.LogicalPath);
                            }
                            catch (Exception e)
                            {
                                string existingPath = quickRestoreVhdPath.LogicalPath;
                                // we just add a numeric string to it to make up a unique file name.
                                quickRestoreVhdPath = modifyNewVhdFilename(quickRestoreVhdPath, generateDateTimeSuffix());
                                EventLog.LogEvent(EventLevel.Information, "QuickRestorePoints", string.Format("{0} exists and cannot be removed. Creating differencing VHD {1} instead. {2}", existingPath, quickRestoreVhdPath.LogicalPath, e.Message));
                            }
                        }

                        string referenceFile = isAvhd || isAvhdx ? tempPath.LogicalPath : parentPath;

                        IVHDMountableInfo mountableInfo = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());

                        // repoint the new differencing vhd or avhd/x to the parent file 
                        try
                        {
                            mountableInfo.CreateDifferencing(quickRestoreVhdPath.LogicalPath, referenceFile);
                        }
                        catch(Exception ex)
                        {
                            localSuccess = false;
                            string failMessage = string.Format("Failed to create child {0} based on parent {1}. {2}", quickRestoreVhdPath.LogicalPath, referenceFile, ex.Message);
                            EventLog.LogEvent(EventLevel.Error, "QuickRestorePoints", failMessage);
                            recordError(
                                QuickRestorePointsError.CreateDifferencingVHD,
                                vmName,
                                failMessage);
                        }
                        // The backed-up file is moved back here after the child was created. If
                        // creation failed, the finally below moves it back.
                        if ((isAvhd || isAvhdx) && localSuccess)
                        {
                            // point the original avhd/x back to its original parent

                            // move the avhd/x back, then fix it's child reference
                            File.Move(tempPath.LogicalPath, parentPath);
                            try
                            {
                                // After the move back, the child has to be pointed at the restored
                                // path, or it would still reference the temporary name.
                                mountableInfo.Reconnect(quickRestoreVhdPath.LogicalPath, parentPath);
                            }
                            catch(Exception ex)
                            {
                                string failMessage = string.Format("Failed to link child {0} to parent {1}. {2}", quickRestoreVhdPath.LogicalPath, parentPath, ex.Message);
                                EventLog.LogEvent(EventLevel.Error, "QuickRestorePoints", failMessage);
                                recordError(
                                    QuickRestorePointsError.ReparentVHD,
                                    vmName,
                                    failMessage);
                                localSuccess = false;
                            }
                            
                        } 
                    }
                    catch (Exception ex)
                    {
                        localSuccess = false;
                        EventLog.LogEvent(EventLevel.Error, "QuickRestorePoints", string.Format("Failed to create a quick restore point for {0}. {1}", vmName, ex.Message));

                        recordError(
                            QuickRestorePointsError.General,
                            vmName,
                            string.Format("{0} : {1}", sourcePath.LogicalPath, ex.Message));
                    }
                    finally
                    {
                        // A snapshot file renamed above and not yet moved back goes back to its name.
                        if (!tempPath.IsEmpty && File.Exists(tempPath.LogicalPath) && !File.Exists(parentPath))
                            File.Move(tempPath.LogicalPath, parentPath);
                    }

                    allSucceeded &= localSuccess;
                }
            }
            return allSucceeded;
        }

        /// <summary>
        /// Collects guest snapshot data from the Hyper-V writer's components. The component name
        /// has to parse as a GUID, and only the XML file with the same GUID becomes the current
        /// snapshot.
        /// </summary>
        private List<GuestSnapshotInformation> generateGuestSnapshots()
        {
            List<GuestSnapshotInformation> snapshotInfos = new List<GuestSnapshotInformation>();

            // attempt to locate the xml files generated by the Hyper-V writer
            foreach (var component in VssFactory.VssApplicationSupport.MetadataCollection.Components)
            {
                // only the Hyper-V writer's components describe virtual machines
                if (component.WriterId != VssFactory.VssApplicationSupport.WriterGuids.HyperV)
                    continue;

                // get the Hyper-V SnapshotId
                Guid vmId = GetGuidFromString(component.ComponentName);
                // An unparsable GUID comes back as the empty GUID, which stands for "not found".
                if (vmId == default(Guid)) // failed to convert to Guid
                    continue;
                GuestSnapshotInformation gsi = new GuestSnapshotInformation();

                HyperVSnapshotXMLDataProvider xmlReader = new HyperVSnapshotXMLDataProvider();
                bool updated = false;
                foreach (var file in component.Files)
                {
                    // We're looking for an R&R xml file for the known snapshot ( they're named with the snap id )
                    string fileName = file.FileSpec;
                    Path path = Path.FromString(file.Path).Construct(new Path.Component(fileName));

                    if (fileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Guid id = GetGuidFromString(System.IO.Path.GetFileNameWithoutExtension(fileName));
                        if (IsBlankGuid(id)) // name is not the right format for guid
                            continue;

                        xmlReader.LoadHyperVSnapshotXMLFile(path.LogicalPath);
                        // found the guest snapshot that is referenced by the current HyperV writer
                        if (id == vmId)
                        {
                            gsi.SetCurrentSnapshot(xmlReader.GetBackupInformation());
                            updated = true;
                        }
                        else
                        {
                            gsi.AddSnapshot(xmlReader.GetBackupInformation());
                            updated = true;
                        }
                    }
                }
                // make sure at least one file was correct (prevents adding empty snapshots)
                if (updated)
                {
                    snapshotInfos.Add(gsi);
                }
            }
            return snapshotInfos;
        }

        /// <summary>
        /// Returns the name of the vhd specified by the guest snapshot or an empty string.
        /// </summary>
        /// <param name="sourceVhdFullPath">Host path of the vhd</param>
        /// <returns>Host name</returns>
        private string generateQRVhdFilename(List<GuestSnapshotInformation> snapshotInfos, Path sourceVhdFullPath)
        {
            string snapVhdName = string.Empty;
            foreach (GuestSnapshotInformation gsi in snapshotInfos)
            {
                if (gsi.GetLatestForDrive(sourceVhdFullPath.LogicalPath) != null)
                {
                    snapVhdName = gsi.GetSnapshotSpecifiedVhdName(sourceVhdFullPath.LogicalPath);
                }
            }

            return PathHandler.SanitizePath(snapVhdName);
        }

        /// <summary>
        /// Insert a string ( typically a datetime suffix ) into a full path before the extension.
        /// </summary>
        /// <param name="fullPath">File path</param>
        /// <param name="stringToInsert">Date time string</param>
        /// <returns>Modified file path</returns>
        private Path modifyNewVhdFilename(Path fullPath, string stringToInsert)
        {
            string partialPath = fullPath.FullPath;
            int extensionIndex = partialPath.LastIndexOf('.');
            if (extensionIndex < 0)
                return fullPath;
            partialPath = partialPath.Insert(extensionIndex, stringToInsert);
            return Path.FromString(partialPath);
        }

        /// <summary>
        /// Change an avhd file to vhd extension.
        /// </summary>
        /// <param name="path">Path to the avhd file</param>
        /// <returns>Path to the equivalent vhd file</returns>
        private Path changeExtension(Path path, string newExtension)
        {
            return Path.FromString(System.IO.Path.ChangeExtension(path.FullPath, newExtension));
        }

        /// <summary>
        /// Is used to mark the name of QuickRestore vhd files, so they are more unique.
        /// </summary>
        /// <returns></returns>
        private string generateDateTimeSuffix()
        {
            return DateTimeEx.Now.ToString(DateTimeSuffixFormat);
        }

        /// <summary>
        /// Log details of errors to a dictionary.
        /// </summary>
        /// <param name="errorType"></param>
        /// <param name="vmName"></param>
        /// <param name="message"></param>
        private void recordError(QuickRestorePointsError errorType, string vmName, string message)
        {
            if (!errors.ContainsKey(errorType))
                errors[errorType] = string.Empty;

            errors[errorType] += string.Format("VM : {0} - Message : {1} <br />", vmName, message);
        }

        private bool IsBlankGuid(Guid guid)
        {
            return guid == default(Guid);
        }

        /// <summary>
        /// The extension is stripped first, so "{guid}.xml" parses. A string that is not a GUID
        /// gives the empty GUID instead of throwing.
        /// </summary>
        private Guid GetGuidFromString(string guidStr)
        {
            string cleanedGuidStr = System.IO.Path.GetFileNameWithoutExtension(guidStr);
            Guid guid;
            try
            {
                guid = new Guid(cleanedGuidStr);
            }
            catch
            {
                guid = default(Guid);
            }
            return guid;
        }
    }
}
