/*
 * Carries event data for choosing a partition of a multi-volume VHD and for a backup search.
 * MultipleVolumesEventArgs starts with no selected partition; a handler sets SelectedPartition,
 * and IsUserSelected and IsUserMounted are derived from it. SearchForBackupsEventArgs starts with
 * an empty FoundBackups list for handlers to fill.
 */
using System;
using WelmeVio.IO;
using MountToolLib.Traverser;

namespace MountToolLib
{

    public class MultipleVolumesEventArgs : EventArgs
    {

        private DriveLetter targetDriveLetter;
        private IVHDMountable vhdMountable;
        private bool readOnly;
        private IMountablePartition selectedPartition;

        public DriveLetter TargetDriveLetter { get {return targetDriveLetter;} }
        public IVHDMountable IVHDMountable { get{return vhdMountable;} }
        public bool ReadOnly {get{return readOnly;}}

        public IMountablePartition SelectedPartition { get { return selectedPartition; } set { selectedPartition = value; } }
        public bool IsUserSelected{ get { return selectedPartition != null; } }
        /// <summary>
        /// False when nothing is selected; the &amp;&amp; keeps a null SelectedPartition from being
        /// dereferenced.
        /// </summary>
        public bool IsUserMounted { get { return IsUserSelected && SelectedPartition.IsMounted; } }
        
        public MultipleVolumesEventArgs(IVHDMountable vhdMountable,bool readOnly,DriveLetter targetDriveLetter) {
            this.vhdMountable = vhdMountable;
            this.readOnly = readOnly;
            this.targetDriveLetter = targetDriveLetter;
            this.selectedPartition = null;

        }
    }

    public class SearchForBackupsEventArgs : EventArgs
    {
        public string SearchPath { get; set; }
        public SnapshotTypes SearchType { get; set; }
        public System.Collections.Generic.List<IBackupInformation> FoundBackups { get; set; }

        public SearchForBackupsEventArgs(string path, SnapshotTypes type)
        {
            SearchPath = path;
            SearchType = type;
            // The list is created here, so handlers can add to it without a null check.
            FoundBackups = new System.Collections.Generic.List<IBackupInformation>();
        }
    }
}
