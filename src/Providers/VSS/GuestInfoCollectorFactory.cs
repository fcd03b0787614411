/*
 * Builds lists of virtual disk chains for a Hyper-V guest from the Hyper-V VSS writer metadata
 * XML. The factory returns the metadata-based collector. The collector parses the XML, takes the
 * file groups whose ComponentName equals the guest ID and collects their .vhd and .vhdx files that
 * were not created during backup. GetVDChains then asks the WMI image management service for each
 * disk's parent and links the disks into chains from child to base. Failures are logged and give
 * an empty list.
 */
namespace MountToolLib.Providers.VSS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using WelmeVio.FileCatalogue.BackupManagement;
    using WelmeVio.HyperV;
    using WelmeVio.Logging;
    using WelmeVio.Text;
    using WelmeVio.WMI;

    /// <summary>
    /// Factory that produces IHyperVGuestInfoCollector instances.
    /// </summary>
    public class GuestInfoCollectorFactory
    {
        /// <summary>
        /// Creates a new instance of IHyperVGuestInfoCollector (currently VssMetadataBasedHyperVGuestInfoCollector only).
        /// </summary>
        /// <returns>A newly created instance of IHyperVGuestInfoCollector.</returns>
        public static IHyperVGuestInfoCollector NewGuestInfoCollector()
        {
            // Returns a new collector on each call.
            return new VssMetadataBasedHyperVGuestInfoCollector();
        }
    }

    /// <summary>
    /// Collects information about Hyper-V guests using the Hyper-V VSS metadata file.
    /// </summary>
    public class VssMetadataBasedHyperVGuestInfoCollector : IHyperVGuestInfoCollector
    {
        /// <summary>
        /// Detects all virtual disks used by a given Hyper-V guest.
        /// </summary>
        /// <param name="guestId">ID of the guest to match.</param>
        /// <param name="vssMetadataXMLForHyperV">The VSS metadata XML string for Hyper-V.</param>
        /// <returns>
        /// A list of list of virtual disk paths used by the system.
        /// </returns>
        public List<List<string>> DetectVirtualDisksWhichAreUsed(string guestId, string vssMetadataXMLForHyperV)
        {
            EventLog.AlternateLog("HyperV", string.Format("DEBUG: VssMetadataBasedHyperVGuestInfoCollector.DetectVirtualDisksWhichAreUsed call for {0}", guestId));

            // An empty guest ID returns an empty list without parsing the XML.
            if (string.IsNullOrEmpty(guestId))
            {
                return new List<List<string>>();
            }

            List<List<string>> virtualDiskChains = null;

            List<string> virtualDisks = new List<string>();
            try
            {
                // ParseVssMetadataForHyperV returns null for empty or invalid XML; reading
                // BackupLocationData from null then throws, and the catch below returns an empty
                // list.
                var allComponents = this.ParseVssMetadataForHyperV(vssMetadataXMLForHyperV).BackupLocationData.FileGroups;

                // The guest ID is compared exactly and case-sensitively.
                IEnumerable<FileGroup> selectedFileGroups = from fg in allComponents
                                                            where fg.ComponentName == guestId
                                                            select fg;

                foreach (var fileGroup in selectedFileGroups)
                {
                    foreach (var item in fileGroup.FileLists)
                    {
                        // Files marked as created during backup are skipped.
                        if (!item.IsCreatedDuringBackup &&
                             this.IsVirtualDisk(item.FileSpec))
                        {
                            // Joins the folder with the file spec, for example "C:\VMs" and
                            // "disk.vhdx" give "C:\VMs\disk.vhdx".
                            string currentDiskPath = System.IO.Path.Combine(item.Path, item.FileSpec);
                            virtualDisks.Add(currentDiskPath);
                        }
                    }
                }

                // Fill out chains
                virtualDiskChains = this.GetVDChains(virtualDisks);
            }
            catch (Exception ex)
            {
                EventLog.LogError(
                    ErrorLevel.Warning, 
                    GetType().Name,
                    string.Empty, 
                    string.Format("Failed to get virtual disks for '{0}'", guestId), 
                    ex);

                // On any failure, disks collected so far are dropped and an empty list is
                // returned.
                virtualDiskChains = new List<List<string>>();
            }

            return virtualDiskChains;
        }

        /// <summary>
        /// Takes the XML accompanied with the VHD backup and constructs an object model out of it.
        /// </summary>
        /// <param name="vssMetadataXMLForHyperV">The XML to parse.</param>
        /// <returns>
        /// The object model built from the XML file.
        /// </returns>
        public VssWriterXMLData ParseVssMetadataForHyperV(string vssMetadataXMLForHyperV)
        {
            VssWriterXMLData metadata = null;
            VssWriterXMLDataParser vssDataParser = new VssWriterXMLDataParser();
            
            // Null or empty input returns null without parsing.
            if (!StringHelper.IsNullOrEmpty(vssMetadataXMLForHyperV))
            {
                XmlDocument xmlData = new XmlDocument();

                try
                {
                    xmlData.LoadXml(vssMetadataXMLForHyperV);

                    metadata = vssDataParser.GetXMLDataFromXMLDocument(xmlData) as VssWriterXMLData;
                }
                catch (Exception ex)
                {
                    // Load and parse errors are logged, and null is returned.
                    EventLog.LogUnhandledException("VssMetadataBasedHyperVGuestInfoCollector", string.Empty, ex);
                }
            }

            return metadata;
        }

        /// <summary>
        /// Only the trailing letters are checked, so "disk.VHDX" counts, and so does any name
        /// ending in "vhd", such as "snap.avhd".
        /// </summary>
        private bool IsVirtualDisk(string fileName)
        {
            return !StringHelper.IsNullOrWhiteSpace(fileName) &&
                (fileName.EndsWith("vhd", StringComparison.InvariantCultureIgnoreCase) ||
                 fileName.EndsWith("vhdx", StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Resolves parents breadth-first into a child-to-parent map, where an empty value means no
        /// parent or a failed lookup. The leaves are input disks that no disk names as its parent,
        /// and each chain follows parents from a leaf until none is left. Example: inputs
        /// diff.avhdx and base.vhdx, where base is diff's parent, give one chain [diff.avhdx,
        /// base.vhdx].
        /// </summary>
        private List<List<string>> GetVDChains(List<string> vdPaths)
        {
            List<List<string>> resultChains = new List<List<string>>();

            // Create virtual disk chains for each guest
            Dictionary<string, string> vdDependencies = new Dictionary<string, string>();
            Queue<string> pathsToResolveParentOf = new Queue<string>(vdPaths);

            while (pathsToResolveParentOf.Count > 0)
            {
                var vdPath = pathsToResolveParentOf.Dequeue();

                // Paths already in the map, compared ignoring case, are not looked up again, so
                // each disk costs at most one WMI call and the loop ends.
                if (!vdDependencies.Keys.Any(key => key.Equals(vdPath, StringComparison.CurrentCultureIgnoreCase)))
                {
                    Msvm_VirtualHardDiskSettingData vhdSettings = null;
                    
                    try
                    {
                        vhdSettings = WMIDynamicObject<Msvm_ImageManagementService>.Instance.GetVirtualHardDiskSettingData(vdPath);
                    }
                    catch (Exception ex)
                    {
                        EventLog.LogError(
                            ErrorLevel.Warning, 
                            GetType().Name,
                            string.Empty, 
                            string.Format("Failed to get settings for '{0}'", vdPath), 
                            ex);
                    }

                    // A failed lookup records an empty parent, which ends the chain at this disk.
                    string parentPath = vhdSettings != null ? vhdSettings.ParentPath : string.Empty;
                    vdDependencies[vdPath] = parentPath;

                    // Parents that are among the input disks are not enqueued, because those disks
                    // are already in the queue.
                    if (!StringHelper.IsNullOrWhiteSpace(parentPath) &&
                        !vdPaths.Any(p => StringHelper.EqualWithInvariantCultureIgnoringCase(p, parentPath)))
                    {
                        pathsToResolveParentOf.Enqueue(parentPath);
                    }
                }
            }

            List<string> leafNodes = new List<string>();

            foreach (var vdPath in vdPaths)
            {
                // A parent found only through WMI is never a leaf itself but still appears in the
                // chains above it.
                if (!vdDependencies.Values.Any(p => StringHelper.EqualWithInvariantCultureIgnoringCase(p, vdPath)))
                {
                    leafNodes.Add(vdPath);
                }
            }

            foreach (var leafNode in leafNodes)
            {
                var currentChain = new List<string>();
                resultChains.Add(currentChain);
                EventLog.AlternateLog(GetType().Name, "Starting new chain");

                string currentPath = leafNode;
                while (!StringHelper.IsNullOrWhiteSpace(currentPath))
                {
                    currentChain.Add(currentPath);
                    EventLog.AlternateLog(GetType().Name, string.Format("Adding virtual disk to chain: {0}", currentPath));
                    // Finds the parent by key, ignoring case; a missing key gives null and an
                    // empty parent gives "", and either one ends the walk.
                    currentPath = vdDependencies.Where(kvp => kvp.Key.Equals(currentPath, StringComparison.CurrentCultureIgnoreCase)).Select(kvp => kvp.Value).FirstOrDefault();
                }
            }

            return resultChains;
        }
    }
}
