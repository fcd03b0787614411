/*
 * Reads the backup components XML at the given path and derives per-volume backup information from
 * the ASR writer's metadata embedded in it. The constructor sets the writer and path on the base
 * class and parses straight away, so backupComponentsData is filled before any other call. A
 * document that cannot be loaded leaves an empty data set. GetBackupInformation finds the ASR
 * writer component, takes its first AsrSif metadata and parses it. It then builds one
 * VHDBackupInformation from each fixed volume that has a drive letter and an image file, and
 * returns an empty list whenever a step finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.VSS
{
    public class BackupComponentsXMLDataProvider : BaseVssWriterXMLDataProvider, IFileBasedBackupInformationProvider
    {
        /// <summary>
        /// Matched against the start of each component's metadata with an ordinal comparison, so a
        /// different case or leading whitespace does not match.
        /// </summary>
        private const string ASR_METADATA_ROOTELEMENT = @"<AsrSif>";

        public BackupComponentsXMLData MetaDataCollection
        {
            get { return this.backupComponentsData; }
        }

        private BackupComponentsXMLData backupComponentsData = new BackupComponentsXMLData();

        public BackupComponentsXMLDataProvider(string DataPath) : base()
        {
            base.vssWriter = VSSWriter.Components;
            base.DataPath = DataPath;
            ParseXMLMetaData();
        }

        protected override void ParseXMLMetaData()
        {
            base.GetXMLDocument();

            if (base.XMLData != null)
            {
                this.backupComponentsData = (BackupComponentsXMLData)new BackupComponentsXMLDataParser().GetXMLDataFromXMLDocument(base.XMLData);
            }
            else
            {
                this.backupComponentsData = new BackupComponentsXMLData();
            }
        }

        public List<VHDBackupInformation> GetBackupInformation()
        {
            List<VHDBackupInformation> backupInfo = GetBackupInformationFromASRMetaData();
            if (backupInfo == null)
            {
                backupInfo = new List<VHDBackupInformation>();
            }
            return backupInfo;
        }

        /// <summary>
        /// Returns null rather than an empty list in four cases: no ASR writer, no AsrSif
        /// component, metadata that is not well-formed XML, or no usable drive. Otherwise it
        /// returns a single-entry list for the machine named in the metadata.
        /// </summary>
        private List<VHDBackupInformation> GetBackupInformationFromASRMetaData()
        {
            List<VHDBackupInformation> output = new List<VHDBackupInformation>();

            WriterComponent asrMetaData = null;
            foreach (WriterComponent wc in backupComponentsData.WriterComponents)
            {
                if (wc.WriterID == VSSWriter.ASR.WriterId)
                {
                    asrMetaData = wc;
                    break;
                }
            }
            if (asrMetaData == null)
            {
                return null;
            }

            string metaData = string.Empty;
            foreach (Component c in asrMetaData.Components)
            {
                // A component with no metadata, or metadata that is not AsrSif, is skipped.
                if (c.MetaData != null && c.MetaData.StartsWith(ASR_METADATA_ROOTELEMENT, StringComparison.Ordinal))
                {
                    metaData = c.MetaData;
                    break;
                }
            }
            // metaData stays empty only when no component matched the AsrSif prefix.
            if (metaData == string.Empty)
            {
                return null;
            }

            XmlDocument metaDataXML = new XmlDocument();
            try
            {
                metaDataXML.LoadXml(metaData);
            }
            catch (XmlException)
            {
                return null;
            }
            ASRWriterXMLData asrInfo = (ASRWriterXMLData)new ASRWriterXMLDataParser().GetXMLDataFromXMLDocument(metaDataXML);

            VHDBackupInformation bi = new VHDBackupInformation(asrInfo.MachineName);

            string logicalPath;
            string diskLabel;
            string volumeGuid;
            Guid volumeGuidId;
            string imageFileName;
            foreach (VolumeName vn in asrInfo.FixedVolumes)
            {
                logicalPath = CleanLogicalPath(vn.DosPath);
                diskLabel = vn.DiskLabel;
                volumeGuid = vn.VolumeGuid;
                volumeGuidId = ExtractVolumeGuid(volumeGuid);
                imageFileName = this.GetImageFileName(volumeGuidId);
                // A volume is kept only if it has an image file and its cleaned path starts with a
                // drive letter and colon. For example, "\\?\C:\" cleans to "C:\" and yields drive
                // C, while a path without a colon fails the index-1 check and is skipped.
                if (!string.IsNullOrEmpty(imageFileName) && !string.IsNullOrEmpty(logicalPath) && logicalPath.Length >= 2 && logicalPath[1] == ':')
                {
                    var driveName = new WelmeVio.IO.DriveLetter(logicalPath[0]);
                    bi.Add(new DriveVolumeInfo(driveName, diskLabel, volumeGuidId, imageFileName));
                }
            }
            if (!bi.HasDrives)
            {
                return null;
            }
            else
            {
                output.Add(bi);
                return output;
            }
        }

        private string GetDrivePathFromFixedVolume(string FixedVolume)
        {
            return FixedVolume.Substring(FixedVolume.LastIndexOf(@"\") + 1, 2) + @"\";
        }

        /// <summary>
        /// Drops everything before the character ahead of the first colon. For example, "\\?\C:\"
        /// has its colon at index 5 and becomes "C:\". A path with no colon is returned unchanged.
        /// </summary>
        public static string CleanLogicalPath(string PathToClean)
        {
            int PathAt = PathToClean.IndexOf(":");
            if (PathAt != -1)
            {
                return PathToClean.Substring(PathAt - 1);
            }
            else
            {
                return PathToClean;
            }
        }
    }
}
