/*
 * Plain data classes holding a parsed VSS writer metadata document. They carry the writer's
 * identity and restore method, plus a BackupLocation of file groups, each with its file lists.
 * Every collection starts as an empty list, so a parser can add to it at once and readers can
 * iterate without null checks unless a setter assigns null.
 */
using System;
using System.Collections.Generic;

namespace MountToolLib.Providers.VSS
{
    public class VssWriterXMLData
    {
        private string writerID;
        private string friendlyName;
        private string instanceID;
        private string restoreMethod;

        public BackupLocation BackupLocationData
        {
            get { return this.backupLocationData; }
            set { this.backupLocationData = value; }
        }
        private BackupLocation backupLocationData = new BackupLocation();

        /// <summary>
        /// Leaves every identity field as an empty string rather than null.
        /// </summary>
        public VssWriterXMLData()
        {
            writerID = "";
            friendlyName = "";
            instanceID = "";
            restoreMethod = "";
        }

        /// <summary>
        /// Stores the values as given, so null arguments stay null here.
        /// </summary>
        public VssWriterXMLData(string WriterID, string FriendlyName, string InstanceID, string RestoreMethod)
        {
            writerID = WriterID;
            friendlyName = FriendlyName;
            instanceID = InstanceID;
            restoreMethod = RestoreMethod;
        }

        public string WriterID
        {
            get { return writerID; }
            set { writerID = value; }
        }

        public string FriendlyName
        {
            get { return friendlyName; }
            set { friendlyName = value; }
        }

        public string InstanceID
        {
            get { return instanceID; }
            set { instanceID = value; }
        }

        public string RestoreMethod
        {
            get { return restoreMethod; }
            set { restoreMethod = value; }
        }
    }

    /// <summary>
    /// Container for a writer document's file groups, in the order the parser adds them.
    /// </summary>
    public class BackupLocation
    {
        public List<FileGroup> FileGroups
        {
            get { return this.fileGroups; }
            set { this.fileGroups = value; }
        }
        private List<FileGroup> fileGroups = new List<FileGroup>();

        public BackupLocation()
        {
            //no code needed
        }
    }

    public class FileGroup
    {
        /// <summary>
        /// Filled from the FILE_GROUP element's attributes, each empty when the attribute is
        /// absent. ComponentName is the key HyperVWriterXMLDataProvider uses to look up guest
        /// component data.
        /// </summary>
        private string logicalPath;
        private string componentName;
        private string caption;

        public List<FileList> FileLists
        {
            get { return this.fileLists; }
            set { this.fileLists = value; }
        }
        private List<FileList> fileLists = new List<FileList>();

        public string LogicalPath
        {
            get { return logicalPath; }
            set { logicalPath = value; }
        }

        public string ComponentName
        {
            get { return componentName; }
            set { componentName = value; }
        }

        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }

        public FileGroup()
        {
            //no code needed
        }
    }

    /// <summary>
    /// The only class in this file marked serializable.
    /// </summary>
    [Serializable()]
    public class FileList
    {
        private string path;
        private string fileSpec;
        /// <summary>
        /// True only when the entry's numeric backup type included the created-during-backup bit.
        /// </summary>
        private bool isCreatedDuringBackup;

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string FileSpec
        {
            get { return fileSpec; }
            set { fileSpec = value; }
        }

        public bool IsCreatedDuringBackup
        {
            get { return isCreatedDuringBackup; }
            set { isCreatedDuringBackup = value; }
        }

        public FileList()
        {
        }
    }
}
