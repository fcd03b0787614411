namespace MountToolLib.Services
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using WelmeVio.IO;
    using WelmeVio.Logging;
    using WelmeVio.Settings;
    using Providers;
    using Providers.Network;
    using Providers.SystemBackup;
    using Providers.VHD;
    using Providers.VSS;

    /// <summary>
    /// Mount Service that mounts VHDs to a mount path.
    /// </summary>
    [ClassSetting(ClassSectionType.UserSpecific)]
    [Serializable]
    public class MountToolUIServiceUsingSystemBackupInformation : SettingsBase, IMountToolUIService, IMountToolService, IDataChangedActor
    {
        /// <summary>
        /// the message about the BackupAssist service not being available
        /// </summary>
        private const String lsThisToolRequiresTheBackupAssistServiceToBeRunnin = "This tool requires the BackupAssist Service to be running, unless it is run as the default administrator account or UAC is turned off, otherwise it is not currently capable of making drive letters available to your login session.";

        /// <summary>
        /// don't pester the user if we're being called via WMI.
        /// </summary>
        private static bool flagUITestMode = false;

        /// <summary>
        /// the maximum restore points to search for in the specified path.
        /// 0 = all restore points.
        /// </summary>
        private int maxRestorePoints;

        /// <summary>
        /// recently discovered restore points for system backups
        /// </summary>
        private VSSSnapshotInformation vssInfo;

        /// <summary>
        /// The list of VHDs that have been mounted. Settings can persist this.
        /// </summary>
        [Setting]
        private ArrayList mounts;

        /// <summary>
        /// a searchable structure containing the same mounts as the mounts list
        /// </summary>
        private Dictionary<Guid, IMountableDrive> mountList;

        [Setting]
        private MountablesService mountablesService;

        [Setting]
        [KeySetting]
        private string key;

        /// <summary>
        /// Not persisted; reserved letters must be set again for each instance.
        /// </summary>
        private List<DriveLetter> reservedDriveLetters = new List<DriveLetter>();

        /// <summary>
        /// is any message box supposed to show?
        /// 
        /// hides the UAC message.
        /// </summary>
        public static bool UITestMode
        {
            get
            {
                return flagUITestMode;
            }
            set
            {
                flagUITestMode = value;
            }
        }

        public int MaxRestorePoints
        {
            get
            {
                return this.maxRestorePoints;
            }
            set
            {
                this.maxRestorePoints = value;
            }
        }

        public MountablesService MountablesService
        {
            get { return this.mountablesService; }
        }

        public bool AutoSaveChanges { get; set; }

        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        #region Properties

        /// <summary>
        /// gets the list of mountable drivedetails that are currently mounted
        /// </summary>
        public List<IMountableDrive> CurrentMountList
        {
            // Returns a copy, so callers can change the list without altering the mount list.
            get { return new List<IMountableDrive>(this.mountList.Values); }
        }

        #endregion Properties

        #region Method(s)

        /// <summary>
        /// Sets the drive letters that are in use (so the UI can display accordingly, and also
        /// not be tempted to exclude the drive this app is running from.
        /// </summary>
        /// <param name="reservedLetters"></param>
        public void SetReservedDriveLetters(params DriveLetter[] reservedLetters)
        {
            this.reservedDriveLetters.Clear();
            // Replaces the earlier reservation instead of adding to it.
            this.reservedDriveLetters.AddRange(reservedLetters);
        }

        public void ClearReservedDriveLetters()
        {
            this.reservedDriveLetters.Clear();
        }

        /// <summary>
        /// sends a list of DriveLetter objects that are free to be used to mount a VHD
        /// (just don't mount it into Z:\)
        /// </summary>
        public List<DriveLetter> GetAvailableDriveLetters()
        {
            return this.GetAvailableDriveLetters(false);
        }

        public List<DriveLetter> GetUnreservedAvailableDriveLetters()
        {
            return this.GetAvailableDriveLetters(true);
        }

        /// <summary>
        /// Reserved letters are only left out when excludeReserved is true, so the UI can still
        /// show them.
        /// </summary>
        protected List<DriveLetter> GetAvailableDriveLetters(bool excludeReserved)
        {
            List<DriveLetter> availableDriveLetters = new List<DriveLetter>();

            string[] letters = Volume.GetFreeDriveLetters(Volume.DriveLetterTypes.DOS_DEVICE);
            foreach (string letter in letters)
            {
                // Empty entries from the volume query are skipped; only the first character of
                // each entry is used.
                if (!String.IsNullOrEmpty(letter))
                {
                    DriveLetter candidateLetter = new DriveLetter(letter[0]);
                    if (!excludeReserved || !this.reservedDriveLetters.Contains(candidateLetter))
                    {
                        availableDriveLetters.Add(candidateLetter);
                    }
                }
            }

            return availableDriveLetters;
        }

        /// <summary>
        /// This event fires when a chosen backup has multiple volumes that must be resolved.
        /// </summary>
        public event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;

        protected virtual void OnHandleMultipleVolumes(MultipleVolumesEventArgs args)
        {
            if (this.HandleMultipleVolumes != null)
            {
                this.HandleMultipleVolumes(this, args);
            }
        }

        /// <summary>
        /// this event fires if the application wants to search for backups at the specified
        /// path location. Any results should be added to a new list and added to the SearchForBackupsEventArgs instance's FoundBackups
        /// list of results.
        /// </summary>
        public event EventHandler<SearchForBackupsEventArgs> HandleSearchForBackups;

        protected virtual void OnHandleSearchForBackups(SearchForBackupsEventArgs args)
        {
            if (this.HandleSearchForBackups != null)
            {
                this.HandleSearchForBackups(this, args);

            }
        }

        /// <summary>
        /// By default loads saved settings and saves every change.
        /// </summary>
        public MountToolUIServiceUsingSystemBackupInformation()
            : this(true, true)
        {

        }

        public MountToolUIServiceUsingSystemBackupInformation(bool tryLoadExistingSettings, bool autoSaveChanges)
        {
            this.AutoSaveChanges = autoSaveChanges;

            this.mountablesService = new MountablesService();
            // Snapshot information is read before loading settings; a failure here is logged and
            // leaves vssInfo null.
            this.RefreshVSSInfo();
            if (tryLoadExistingSettings)
            {
                try
                {
                    // If loading fails, the stored settings are deleted and loaded once more so a
                    // broken settings store does not block startup; a second failure is ignored.
                    base.LoadSettings();
                }
                catch
                {
                    try
                    {
                        base.DeleteSettings();
                        base.LoadSettings();
                    }
                    catch { }
                }
            }

            // Rebuilds the lookup dictionary from whatever mounts list was loaded.
            this.Initialize(false);
        }

        public MountToolUIServiceUsingSystemBackupInformation(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }


        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            this.Initialize(true);
        }

        private void Initialize(bool deserializing)
        {
            // The settings key is always the runtime type name, so subclasses store their settings
            // separately.
            this.Key = this.GetType().Name;

            if (this.mountList == null)
            {
                this.mountList = new Dictionary<Guid, IMountableDrive>();
            }
            else
            {
                // The dictionary is always rebuilt from the persisted mounts list, so earlier
                // in-memory entries are lost.
                this.mountList.Clear();
            }

            if (this.mounts != null)
            {
                foreach (IMountableDrive driveDetails in this.mounts)
                {
                    // A duplicate task id in the persisted list would make Add throw.
                    this.mountList.Add(driveDetails.TaskId, driveDetails);
                }
            }
        }

        /// <summary>
        /// Unlike the embedded service, drives that are no longer mounted or that fail the status
        /// check are removed from the mount list.
        /// </summary>
        public void EnsureStatusReflectsReality()
        {
            bool changedData = false;
            Dictionary<Guid, IMountableDrive> realMountedDrives = new Dictionary<Guid, IMountableDrive>();
            foreach (IMountableDrive driveDetails in this.mountList.Values)
            {
                try
                {
                    driveDetails.EnsureStatusReflectsReality();
                    if (driveDetails.IsMounted)
                    {
                        realMountedDrives.Add(driveDetails.TaskId, driveDetails);
                    }
                    else
                    {
                        changedData = true;
                    }
                }
                catch (Exception ex)
                {
                    changedData = true;
                    EventLog.AlternateLog("MountToolLib", ex.ToString());
                }
            }
            if (changedData)
            {
                // The dictionary is replaced only when something dropped out, so the removed
                // drives' task ids stop counting as clients below.
                this.mountList = realMountedDrives;
            }

            List<Guid> remainingClients = new List<Guid>(this.mountList.Keys);
            // CheckClients returns false when it unmounted something, and that also counts as a
            // change to save.
            changedData |= !this.mountablesService.CheckClients(remainingClients);

            if (changedData && this.AutoSaveChanges)
            {
                this.SaveSettings();
            }
        }

        protected override void BeforeSerialization()
        {
            // The base class prepares first, then the mounts list is rebuilt from the dictionary,
            // which is the form that gets persisted.
            base.BeforeSerialization();
            this.mounts = new ArrayList();

            if (this.mountList != null)
            {
                foreach (IMountableDrive driveDetails in mountList.Values)
                {
                    this.mounts.Add(driveDetails);
                }
            }
        }

        private void RefreshVSSInfo()
        {
            try
            {
                this.vssInfo = new VSSSnapshotInformation();
            }
            catch(Exception ex)
            {
                EventLog.AlternateLog("MountToolUIServiceUsingSystemBackupInformation.RefreshVSSInfo", ex.ToString());
            }
        }

        /// <summary>
        /// Checks the local drives for VSS images or system backups.
        /// </summary>
        /// <param name="searchRemovableMedia">whether removable drives are searched too</param>
        /// <returns></returns>
        public virtual List<DriveLetter> GetLocalDrivesWithSnapshots(bool searchRemovableMedia)
        {
            this.RefreshVSSInfo();
            // Relies on vssInfo; if RefreshVSSInfo failed this call throws a
            // NullReferenceException.
            List<DriveLetter> drives = this.vssInfo.GetDevicePathsWithImages();
            if (searchRemovableMedia)
            {
                bool foundNewDrives = false;
                foreach (DriveLetter removableDrive in VHDBackupHelper.GetRemovableDrivesWithImages())
                {
                    // Removable drives already reported by the snapshot search are not added
                    // twice.
                    if (!drives.Contains(removableDrive))
                    {
                        drives.Add(removableDrive);
                        foundNewDrives = true;
                    }
                }

                if (foundNewDrives)
                {
                    // Sorted only when new drives were added, so the snapshot search order is
                    // otherwise kept.
                    drives.Sort();
                }
            }

            return drives;
        }

        public void Mount(IMountableDrive driveDetails, bool readOnly, bool allowNoPartitions)
        {
            // A task id already in the list keeps its original entry.
            if (!this.mountList.ContainsKey(driveDetails.TaskId))
            {
                this.mountList.Add(driveDetails.TaskId, driveDetails);
            }
            //this is here to handle the case where the mountlist persistence is not set elsewhere.
            if (this.AutoSaveChanges)
            {
                this.SaveSettings();
            }

            // While mounting, multiple-volume questions from the drive are passed on to this
            // service's subscribers; the handler is always detached afterwards.
            driveDetails.HandleMultipleVolumes += new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            try
            {
                driveDetails.Mount(readOnly, allowNoPartitions);
            }
            finally
            {
                driveDetails.HandleMultipleVolumes -= new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            }

            if (this.AutoSaveChanges)
            {
                this.SaveSettings();
            }


        }

        public void DataChangedAction()
        {
            if (this.AutoSaveChanges)
            {
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Unmounts the specified drive and removes it from the mount list
        /// if the unmount is successful.
        /// </summary>
        /// <param name="driveDetails"></param>
        public void Unmount(IMountableDrive driveDetails, bool force)
        {
            driveDetails.HandleMultipleVolumes += new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);

            try
            {
                // If the unmount throws, the drive stays in the mount list and nothing is saved.
                driveDetails.Unmount(force);
            }
            finally
            {
                driveDetails.HandleMultipleVolumes -= new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            }

            this.mountList.Remove(driveDetails.TaskId);
            if (this.AutoSaveChanges)
            {
                this.SaveSettings();
            }
        }

        void UIService_HandleMultipleVolumes(object sender, MultipleVolumesEventArgs args)
        {
            this.OnHandleMultipleVolumes(args);
        }

        /// <summary>
        /// Gets the available backups from the specified path.
        /// </summary>
        /// <param name="path">The path to search at.</param>
        /// <param name="types">The types.</param>
        /// <param name="numBackupsNotChecked">The number of backups that were not checked due to the request's max restore points parameter.</param>
        /// <returns></returns>
        public List<IBackupInformation> GetAvailableBackups(String path, SnapshotTypes types, out int numBackupsNotChecked, out Dictionary<IBackupLocationProperties, Exception> corruptedBackups)
        {
            // first strip off the WindowsImageBackup if it exists.
            if (path.Contains("WindowsImageBackup"))
            {
                path = path.Substring(0, path.IndexOf("WindowsImageBackup"));
            }

            SimplePathBackupInformation pathInfo = new SimplePathBackupInformation(path);
            List<IBackupInformation> allBackups = this.GetBackupInformationFromBackupLocationProperties(types, pathInfo.Backups, out numBackupsNotChecked, out corruptedBackups);
            SearchForBackupsEventArgs args = new SearchForBackupsEventArgs(path, types);
            // Subscribers add backups from other sources; these are added after the system backups
            // and are not limited by MaxRestorePoints.
            this.OnHandleSearchForBackups(args);
            allBackups.AddRange(args.FoundBackups);

            return allBackups;
        }

        /// <summary>
        /// Gets the available backups from the specified drive.
        /// </summary>
        /// <param name="drive">The drive.</param>
        /// <param name="types">The types.</param>
        /// <param name="numBackupsNotChecked">The number backups not checked due to the request's max restore points parameter.</param>
        /// <returns></returns>
        public List<IBackupInformation> GetAvailableBackups(DriveLetter drive, SnapshotTypes types, out int numBackupsNotChecked, out Dictionary<IBackupLocationProperties, Exception> corruptedBackups)
        {
            List<IBackupInformation> backupInformationList = new List<IBackupInformation>();
            // A restored instance, or one whose snapshot query failed, reads the snapshots now.
            if (this.vssInfo == null)
                this.RefreshVSSInfo();
            List<IBackupLocationProperties> backupLocationPropertiesList = this.vssInfo == null ? new List<IBackupLocationProperties>() : this.vssInfo.GetRestorePoints(drive);

            // If the drive has no shadow-copy restore points, the drive root is searched as a
            // plain path instead, which also raises the search event.
            if (backupLocationPropertiesList.Count == 0)
            {
                return this.GetAvailableBackups(drive.Path, types, out numBackupsNotChecked, out corruptedBackups);
            }
            else
            {
                backupInformationList = this.GetBackupInformationFromBackupLocationProperties(types, backupLocationPropertiesList, out numBackupsNotChecked, out corruptedBackups);
            }

            SearchForBackupsEventArgs args = new SearchForBackupsEventArgs(drive.Path, types);
            this.OnHandleSearchForBackups(args);
            backupInformationList.AddRange(args.FoundBackups);

            return backupInformationList;
        }

        /// <summary>
        /// Gets the available backups from the specified restorePoints.
        /// Because calls to read data about backups can typically be expensive, this method 
        /// reads information about each different "system image location" only once
        /// (as represented by a hostname\location pair (essentially the UUNC)).
        /// </summary>
        /// <param name="types">The types.</param>
        /// <param name="restorePoints">The restore points.</param>
        /// <param name="numBackupsNotChecked">The num backups not checked.</param>
        /// <returns></returns>
        private List<IBackupInformation> GetBackupInformationFromBackupLocationProperties(SnapshotTypes types, List<IBackupLocationProperties> restorePoints, out int numBackupsNotChecked, out Dictionary<IBackupLocationProperties, Exception> corruptedBackups)
        {
            corruptedBackups = new Dictionary<IBackupLocationProperties, Exception>();
            Dictionary<String, SystemBackupInformation> systemBackupInformations = new Dictionary<String, SystemBackupInformation>();
            List<IBackupInformation> backupInformationList = new List<IBackupInformation>();
            // Starts at the total and counts down once per restore point that was read, so
            // whatever is left after an early stop or a failure counts as not checked.
            numBackupsNotChecked = restorePoints.Count;
            if (this.MaxRestorePoints > 0)
            {
                // With a limit set, restore points are sorted with the comparer and reversed, so
                // the limit keeps the last entries in the comparer's order.
                restorePoints.Sort(new BackupLocationPropertiesComparer());
                restorePoints.Reverse();
            }
            foreach (IBackupLocationProperties properties in restorePoints)
            {
                // A NUL character separates machine and path, so the two parts cannot run together
                // into a key that matches a different pair.
                String key = String.Format("{0}\0{1}", properties.OriginatingMachine, properties.BackupPath);

                try
                {
                    SystemBackupInformation systemBackupInfo;
                    if (systemBackupInformations.ContainsKey(key))
                    {
                        systemBackupInfo = systemBackupInformations[key];
                    }
                    else
                    {
                        // Each machine and path pair is read only once; later restore points for
                        // the same location reuse this object.
                        systemBackupInfo = new SystemBackupInformation(properties);
                        systemBackupInformations.Add(key, systemBackupInfo);
                    }
                    // Counted as checked once its location information is available, even if it is
                    // filtered out below.
                    numBackupsNotChecked -= 1;

                    // The first filter uses whether the backup has a Hyper-V writer; the second
                    // uses whether it has any guests.
                    if (!MountToolUIServiceUsingSystemBackupInformation.IncludeSnapshot(types, systemBackupInfo.HasWriter(VSSWriter.HyperV)))
                    {
                        continue;
                    }
                    IBackupInformation backupInformation = systemBackupInfo.GetBackupInformation();
                    // now that we have the backup information object, check if we have the necessary components...
                    if (MountToolUIServiceUsingSystemBackupInformation.IncludeSnapshot(types, backupInformation.AvailableGuests.Length > 0))
                    {
                        backupInformationList.Add(backupInformation);
                        // Only backups that pass both filters count toward the limit.
                        if (this.MaxRestorePoints > 0 && backupInformationList.Count >= this.MaxRestorePoints)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure marks only this restore point as corrupted; the search goes on
                    // with the rest.
                    corruptedBackups.Add(properties, ex);
                }
            }

            return backupInformationList;
        }

        public static bool IncludeSnapshot(SnapshotTypes types, bool isHyperV)
        {
            // Each kind is skipped when its flag is missing, so with neither flag set nothing is
            // included.
            bool skipHyperV = (types & SnapshotTypes.HyperV) != SnapshotTypes.HyperV;
            bool skipNonHyperV = (types & SnapshotTypes.NonHyperV) != SnapshotTypes.NonHyperV;
            if (isHyperV && skipHyperV)
            {
                return false;
            }

            if (!isHyperV && skipNonHyperV)
            {
                return false;
            }

            return true;
        }

        public IMountableDrive GetMountableForSingleVHD(String vhdPath)
        {
            return GetMountableForSingleVHD(new SingleVHDBackupProperties(vhdPath));
        }

        public IMountableDrive GetMountableForSingleVHD(Guid vssSnapshotGuid, string vhdPath)
        {
            return GetMountableForSingleVHD(new SingleVHDBackupProperties(vssSnapshotGuid, vhdPath));
        }

        public static IMountableDrive GetMountableForSingleVHD(SingleVHDBackupProperties props)
        {
            DriveVolumeInfo dvi = new DriveVolumeInfo(props.VHDPath);
            Mountables.MountableDrive mountableDrive = new Mountables.MountableDrive(dvi, props);

            return mountableDrive;
        }

        #region IMountToolService Members


        public void RequestExposeMountable(ExposeMountableEventArgs args)
        {
            this.mountablesService.ExposeMountable(args);
        }

        public void RequestUnexposeMountable(UnexposeMountableEventArgs args)
        {
            this.mountablesService.UnexposeMountable(args);
        }

        #endregion

        public void LoadSettingsDirectFromFile()
        {
            base.LoadSettingsDirectFromFile();
        }

        public void SaveSettingsDirectToFile()
        {
            base.SaveSettingsDirectToFile();
        }

        #endregion Method(s)
    }
}
