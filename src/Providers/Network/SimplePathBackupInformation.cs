/*
 * Discovers imaging backups under a root path and describes each one as a
 * SimplePathBackupProperties. Refresh finds WindowsImageBackup folders within depth 3 of the root
 * and treats every subfolder as one computer's backup. For each it records the computer's name,
 * the folder above WindowsImageBackup and the subfolder's creation time; FullDataPath later
 * rebuilds the subfolder path from those pieces.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Runtime.Serialization;

using WelmeVio.Traverser;
using WelmeVio.Replicator;

using WelmeVio.Settings;

using MountToolLib.Providers.VHD;

using Path = System.IO.Path;

namespace MountToolLib.Providers.Network
{
    [Serializable]
    [ClassSetting(ClassSectionType.BackupProductSetting)]
    public class SimplePathBackupProperties : SettingsBase, IBackupLocationProperties
    {
        public const String IMAGING_BACKUP_DIR = "WindowsImageBackup";
        #region Backup properties
        [Setting]
        private string originatingMachine;

        [Setting]
        private String backupPath;

        [Setting]
        private DateTime restorePoint;
        #endregion

        public SimplePathBackupProperties(string originatingMachine, string backupPath, DateTime restorePoint)
        {
            this.backupPath = backupPath;
            this.restorePoint = restorePoint;
            this.originatingMachine = originatingMachine;
        }

        /// <summary>
        /// Deserialization constructor; it leaves restoring the fields to the SettingsBase
        /// constructor.
        /// </summary>
        public SimplePathBackupProperties(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public DateTime RestorePoint
        {
            get { return restorePoint; }
        }

        public string OriginatingMachine
        {
            get { return originatingMachine; }
        }

        public string FullDataPath
        {
            get { return GetVHDBackupDirectory(); }
        }

        public bool IsVSSBackup
        {
            // Backups of this kind are never VSS backups.
            get { return false; }
        }

        public string BackupPath
        {
            get
            {
                return backupPath;
            }
        }

		/// <summary>
		/// Only the part before the first dot is kept: a machine "PC1.lab" with backupPath
		/// "\\srv\share" gives "\\srv\share\WindowsImageBackup\PC1".
		/// </summary>
		private String GetVHDBackupDirectory()
		{
			string ComputerName = originatingMachine;

			int ComputerNameEnd = ComputerName.IndexOf(".");

			if (ComputerNameEnd > -1)
			{
				ComputerName = ComputerName.Substring(0, ComputerNameEnd);
			}

			return Path.Combine(Path.Combine(backupPath, SimplePathBackupProperties.IMAGING_BACKUP_DIR), ComputerName);
		}
    }

    public class SimplePathBackupInformation
    {
        List<IBackupLocationProperties> list;
        string _rootUncPath;

        public SimplePathBackupInformation(string rootUncPath)
        {
            this._rootUncPath = rootUncPath;
            // The constructor scans at once, so Backups is filled before its first use.
            this.Refresh();
        }

        public void Refresh()
        {
            // A fresh list replaces the old one, so repeated calls don't pile up duplicates.
            list = new List<IBackupLocationProperties>();

            foreach (string windowsImagesPath in VHDBackupHelper.SearchFilePathForFolders(_rootUncPath, SimplePathBackupProperties.IMAGING_BACKUP_DIR, 3))
            {
                // The trailing backslash is trimmed first so that GetDirectoryName drops the
                // WindowsImageBackup folder itself: "\\srv\share\WindowsImageBackup\" gives
                // "\\srv\share".
                string parentDirectory = Path.GetDirectoryName(windowsImagesPath.TrimEnd(new char[] {'\\'}));
                foreach (String imageDir in Directory.GetDirectories(windowsImagesPath))
                {                    
                    // The folder's creation time serves as the restore point.
                    DateTime creationTime = Directory.GetCreationTime(imageDir);

                    string computerName = Path.GetFileName(imageDir.TrimEnd( new char[] {'\\'}));

                    list.Add(new SimplePathBackupProperties(computerName, parentDirectory, creationTime));
                }
            }
        }
        public List<IBackupLocationProperties> Backups
        {
            get
            {
                // Sorting a copy leaves the stored list in discovery order.
                List<IBackupLocationProperties> sortedList = new List<IBackupLocationProperties>(list);
                sortedList.Sort(new BackupLocationPropertiesComparer());
                return sortedList;
            }
        }
    }
}
