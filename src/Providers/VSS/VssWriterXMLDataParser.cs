/*
 * Turns a VSS writer metadata document into a VssWriterXMLData. Identity comes from the first
 * IDENTIFICATION element and the restore method from the first RESTORE_METHOD element. The parser
 * then walks every FILE_GROUP element in document order. Each child of a group becomes a FileList
 * holding its filespec, path and created-during-backup flag.
 */
using System;
using System.Xml;

namespace MountToolLib.Providers.VSS
{
    public class VssWriterXMLDataParser : BaseXMLParser, IXMLParser
    {
        private const string TAGNAME_IDENTIFICATION =   "IDENTIFICATION";
        private const string ATTRIBUTENAME_WRITERID =   "writerId";
        private const string ATTRIBUTENAME_INSTANCEID = "instanceId";
        private const string ATTRIBUTENAME_FRIENDLYNAME = "friendlyName";

        private const string TAGNAME_RESTOREMETHOD =    "RESTORE_METHOD";
        private const string ATTRIBUTENAME_METHOD =     "method";

        private const string TAGNAME_FILE_GROUP =           "FILE_GROUP";
        private const string ATTRIBUTENAME_COMPONENTNAME =  "componentName";    //this indicates which VSS Component this file group belongs to
        private const string ATTRIBUTENAME_CAPTION =        "caption";
        private const string ATTRIBUTENAME_FILESPEC =       "filespec";
        private const string ATTRIBUTENAME_PATH =           "path";
        private const string ATTRIBUTENAME_LOGICALPATH =    "logicalPath";              
        private const string ATTRIBUTENAME_FILESPECBACKUPTYPE = "filespecBackupType";   //check to see if it's an SDT data file or just info
        private const long VSS_FSTB_CREATED_DURING_BACKUP = 0x00010000;                 //0x00010000 implies this file is a info file

        public object GetXMLDataFromXMLDocument(XmlDocument XMLData)
        {
            // Only the first IDENTIFICATION element is read; any later ones are ignored.
            XmlNode id = XMLData.GetElementsByTagName(TAGNAME_IDENTIFICATION)[0];
            string WriterId = GetNodeAttribute(id, ATTRIBUTENAME_WRITERID);
            string InstanceId = GetNodeAttribute(id, ATTRIBUTENAME_INSTANCEID);
            string FriendlyName = GetNodeAttribute(id, ATTRIBUTENAME_FRIENDLYNAME);
            
            XmlNode restoreMethodNode = XMLData.GetElementsByTagName(TAGNAME_RESTOREMETHOD)[0];
            // The method attribute is read directly rather than through GetNodeAttribute.
            string RestoreMethod = restoreMethodNode.Attributes.GetNamedItem(ATTRIBUTENAME_METHOD).Value;
            
            VssWriterXMLData results = new VssWriterXMLData(WriterId, FriendlyName, InstanceId, RestoreMethod);

            FileGroup fileGroup;
            FileList fileList;
            foreach(XmlNode fileGroupNode in XMLData.GetElementsByTagName(TAGNAME_FILE_GROUP))
            {
                fileGroup = new FileGroup();
                fileGroup.Caption = GetNodeAttribute(fileGroupNode, ATTRIBUTENAME_CAPTION);
                fileGroup.ComponentName = GetNodeAttribute(fileGroupNode, ATTRIBUTENAME_COMPONENTNAME);
                fileGroup.LogicalPath = GetNodeAttribute(fileGroupNode, ATTRIBUTENAME_LOGICALPATH);

                // Every child node becomes a FileList whatever its name; attributes it lacks come
                // back as empty strings.
                foreach(XmlNode entry in fileGroupNode.ChildNodes)
                {
                    fileList = new FileList();
                    fileList.FileSpec = GetNodeAttribute(entry, ATTRIBUTENAME_FILESPEC);
                    fileList.Path = GetNodeAttribute(entry, ATTRIBUTENAME_PATH);
                    long backupType;
                    // The value is parsed as a decimal number, and a missing or non-numeric value
                    // leaves the flag false. For example, "65536" equals 0x10000, so the AND is
                    // non-zero and the flag is true. "3" ANDs to 0 and gives false, and "0x10000"
                    // does not parse at all, so it also gives false.
                    bool parsedInt = Int64.TryParse(GetNodeAttribute(entry, ATTRIBUTENAME_FILESPECBACKUPTYPE), out backupType);
                    fileList.IsCreatedDuringBackup = parsedInt && ((backupType & VSS_FSTB_CREATED_DURING_BACKUP) > 0);
                    fileGroup.FileLists.Add(fileList);
                }
                results.BackupLocationData.FileGroups.Add(fileGroup);
            }
            return results;
        }
    }
}
