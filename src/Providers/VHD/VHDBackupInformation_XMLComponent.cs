/*
 * Reads host volume information from the components metadata XML of a backup. Find locates the
 * backup directory and its "*_Components*.xml" file. parseConfigXML finds the BACKUP_METADATA
 * entry whose metadata attribute holds AsrSif text and parses that text as a second XML document.
 * It then takes the machine name from the System node and turns each FixedVolumes child into a
 * drive entry, keeping only volumes whose VHD image, named after the volume GUID, exists in the
 * data directory. The local-volume and brute-force providers derive from this class and reuse
 * AddInfo.
 */
using System;
using WelmeVio.IO;
using WelmeVio.Globalization;
using WelmeVio.Functional;
using WelmeVio.Traverser;

using System.Xml;

namespace MountToolLib.Providers.VHD
{
    public class VHDBackupInformation_XMLComponent : VHDBackupInformation
    {
        [LocalizedSetting]
        private static string lsExAsrSifNotFound = "Failed to find AsrSif metadata for component";
        [LocalizedSetting]
        private static string lsExAsrSifSystemNodeNotFound = "Failed to find System node in AsrSif metadata";

        static VHDBackupInformation_XMLComponent()
        {
            LocalizedSettings.Load(typeof(VHDBackupInformation_XMLComponent));
        }

        protected VHDBackupInformation_XMLComponent(string machineName)
            : base(machineName)
        {
        }
        
        public static WelmeVio.Functional.Maybe<VHDBackupInformation_XMLComponent> Find(string ComputerName, string DevicePath)
        {
            string dataPath = VHDBackupHelper.GetVHDBackupDirectory(ComputerName, DevicePath);
            XmlDocument doc = GetVHDComponentsXMLDocument(dataPath);

            return parseConfigXML(doc, dataPath);
        }

        private static XmlDocument GetVHDComponentsXMLDocument(string DrivePath)
        {
            string foundText = VHDBackupHelper.SearchFilePath(DrivePath, "*_Components*.xml");

            return VHDBackupHelper.GetXMLDocument(foundText);
        }

        private static Maybe<VHDBackupInformation_XMLComponent> parseConfigXML(XmlDocument doc, string DataPath)
        {
            // A missing components file gives no result rather than an exception.
            if (doc == null)
            {
                return Maybe<VHDBackupInformation_XMLComponent>.Nothing;
            }

            XmlNodeList metadataNodes = doc.SelectNodes("//BACKUP_METADATA");
            XmlNode asrSifNode = null;

            foreach (XmlNode node in metadataNodes)
            {
                // If several nodes match, the last one wins.
                if (node.Attributes.GetNamedItem("metadata").Value.StartsWith("<AsrSif>", StringComparison.Ordinal))
                {
                    asrSifNode = node;
                }
            }

            // A components file without AsrSif metadata is an error, unlike a missing file.
            if (asrSifNode == null)
            {
                throw new ApplicationException(lsExAsrSifNotFound);
            }

            XmlDocument metaDataDoc = new XmlDocument();
            // The attribute value is itself an XML document, so it is loaded separately.
            string metaDataText = asrSifNode.Attributes.GetNamedItem("metadata").Value;

            metaDataDoc.LoadXml(metaDataText);

            XmlNode systemNode = metaDataDoc.SelectSingleNode("//System");

            if (systemNode.OuterXml == "")
            {
                throw new ApplicationException(lsExAsrSifSystemNodeNotFound);
            }

            VHDBackupInformation_XMLComponent fromFile = new VHDBackupInformation_XMLComponent(systemNode.Attributes.GetNamedItem("MachineName").Value);

            foreach (XmlNode node in metaDataDoc.SelectSingleNode("//FixedVolumes").ChildNodes)
            {
                string DosPath = VHDBackupHelper.CleanLogicalPath(node.Attributes["DosPath"].Value);
                Guid id = ExtractVolumeGuid(node.Attributes["VolumeGuid"].Value);
                string volumeName = node.Attributes["Label"].Value;
                // Looks for this volume's image file; an empty result drops the volume.
                string vhdName = GetImageFileName(id, DataPath);

                // A volume with no drive letter, such as a reserved system partition, is skipped.
                if (!string.IsNullOrEmpty(vhdName) && DosPath.Length >= 2 && DosPath[1] == ':')
                {
                    DriveLetter driveLetter = new DriveLetter(DosPath[0]);
                    
                    fromFile.AddInfo(driveLetter, volumeName, id, vhdName);
                }
            }
            
            // Zero usable volumes gives Nothing, so the file is reported as having no data.
            if (!fromFile.HasDrives)
            {
                return Maybe<VHDBackupInformation_XMLComponent>.Nothing;
            }

            return fromFile;
        }

        /// <summary>
        /// Takes the text between the first "{" and the first "}", so "x{G}y" yields G, which is
        /// then parsed as a Guid.
        /// </summary>
        private static Guid ExtractVolumeGuid(string VolumeText)
        {
            int start = VolumeText.IndexOf("{") + 1;
            int end = VolumeText.IndexOf("}");
            return new Guid(VolumeText.Substring(start, end - start));
        }

        private static string GetImageFileName(Guid VolumeID, string DataPath)
        {
            // The "D" format writes the GUID as 32 hex digits in hyphenated groups, so the pattern
            // matches that name followed by any extension starting with .vhd.
            return VHDBackupHelper.SearchFilePath(DataPath, VolumeID.ToString("D") + ".vhd*");
        }

        /// <summary>
        /// Wraps the values in a DriveVolumeInfo and adds it to this collection.
        /// </summary>
        protected void AddInfo(DriveLetter Drive, string volumeName, Guid VolumeID, string LogicalPath)
        {
            this.Add(new DriveVolumeInfo(Drive, volumeName, VolumeID, LogicalPath));
        }


    }
}
