using System;
using System.Xml;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.VSS
{
    public abstract class BaseVssWriterXMLDataProvider
    {
        #region Fields

        protected VSSWriter vssWriter;
        XmlDocument xmlData;
        protected string filePath;
        protected string folderPath;
        string dataPath;
        protected VssWriterXMLData metaData;

        #endregion

        #region Public Properties

        public VSSWriter VssWriter
        {
            get { return vssWriter; }
        }
        
        public XmlDocument XMLData
        {
            get { return xmlData; }
            set { xmlData = value; }
        }

        public string DataPath
        {
            get { return dataPath; }
            set 
            { 
                dataPath = value;
                SetFolderAndFilePaths();
            }
        }

        #endregion

        #region Private Methods
        
        // Figure out if the DataPath was provided as a full file path to the metaData file, or as
        // the file's folder path only. If the later is the case, we must search the folder for the file
        // to find out its full path.
        void SetFolderAndFilePaths()
        {
            if (IsXMLFilePath(dataPath))
            {
                this.filePath = dataPath;
                // Keeps the trailing backslash; a path with no backslash gives an empty folder.
                this.folderPath = dataPath.Substring(0, dataPath.LastIndexOf("\\") + 1);
            }
            else
            {
                this.folderPath = dataPath;
                if (!this.folderPath.EndsWith(@"\"))
                {
                    this.folderPath += @"\";
                }

                this.filePath = VHDBackupHelper.SearchFilePath(this.folderPath,
                    "*" + vssWriter.WriterId + "*.xml");
            }
        }

        #endregion

        #region Protected Methods

        protected virtual void ParseXMLMetaData()
        {
            GetXMLDocument();

            if (xmlData != null)
            {
                metaData = (VssWriterXMLData)new VssWriterXMLDataParser().GetXMLDataFromXMLDocument(xmlData);
            }
            else
            {
                metaData = new VssWriterXMLData();
            }
        }

        /// <summary>
        /// Opens the xml data file and assigns it to xmlData
        /// </summary>
        protected void GetXMLDocument()
        {
            // Skipped only when filePath is the empty string; xmlData then stays null and
            // ParseXMLMetaData falls back to empty metadata.
            if (this.filePath != String.Empty)
            {
                xmlData = VHDBackupHelper.GetXMLDocument(filePath);
            }
        }

        /// <summary>
        /// Extracts the volume id from the given string
        /// </summary>
        protected Guid ExtractVolumeGuid(string data)
        {
            int startIndex = data.IndexOf("{");
            int endIndex = data.IndexOf("}");

            if ((startIndex == -1) ||
                (endIndex == -1))
            {
                return Guid.Empty;
            }

            return new Guid(data.Substring(startIndex + 1, endIndex - startIndex - 1));
        }

        #endregion

        #region Private Methods

        bool IsXMLFilePath(string DataPath)
        {
            // The extension check ignores case, so ".XML" is a file too.
            return (!string.IsNullOrEmpty(DataPath)) &&
                   (DataPath.Length >= 4) &&
                   DataPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "D" format has no braces, e.g. a name like "&lt;guid&gt;.vhd" or
        /// "&lt;guid&gt;.vhdx".
        /// </summary>
        protected string GetImageFileName(Guid VolumeID)
        {
            // Retrieve image file name from folder path with the guid
            return VHDBackupHelper.SearchFilePath(folderPath, VolumeID.ToString("D") + ".vhd*");
        }
        #endregion
    }
}
