namespace MountToolLib.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using WelmeVio.Collections;
    using WelmeVio.Logging;
    using WelmeVio.Settings;
    using WelmeVio.Text;

    /// <summary>
    /// Mounts (and unmounts) VHDs. Keeps track of all mounted images.
    /// </summary>
    [ClassSetting(ClassSectionType.Persistent)]
    [Serializable]
    public class EmbeddedMountToolService : SettingsBase, IMountToolService, IDataChangedActor
    {
        #region Members

        /// <summary>
        /// Not marked as a setting, so this flag is not persisted with the mount list and returns
        /// to false after deserialization.
        /// </summary>
        private bool keepDifferencing;

        [Setting]
        private SerializableDictionary<Guid, IMountableDrive> mountList;
        [Setting]
        private MountablesService mountablesService;
        #endregion Members

        #region Properties

        public bool KeepDifferencing
        {
            get
            {
                return this.keepDifferencing;
            }
            set
            {
                this.keepDifferencing = value;
            }
        }

        #endregion Properties

        #region CTORs

        /// <summary>
        /// Default Constructor - Setup the mountlist.
        /// </summary>
        public EmbeddedMountToolService()
        {
            // A fresh instance always gets a new mountables service and an empty mount list.
            this.Initialize(false);
        }

        /// <summary>
        /// Serialization constructor; fields are left as loaded, and missing ones are filled in by
        /// OnDeserialization.
        /// </summary>
        public EmbeddedMountToolService(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Runs after the base class has restored the settings, so only fields that came back
            // null are replaced and the loaded mounts are kept.
            this.Initialize(true);
        }

        #endregion CTORs

        /// <summary>
        /// With deserializing false both fields are always replaced; with true only null fields are
        /// created.
        /// </summary>
        private void Initialize(bool deserializing)
        {
            if (!deserializing || this.mountablesService == null)
            {
                this.mountablesService = new MountablesService();
            }
            if (!deserializing || this.mountList == null)
            {
                this.mountList = new SerializableDictionary<Guid, IMountableDrive>();
            }
        }
        /// <summary>
        /// iterates through the mounts list and figures out which VHDs are differencing
        /// for when we need to re-link them.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<String> GetDifferencingDisks()
        {
            // Walks the exposed mountables rather than this mount list, so it only reports disks
            // the mountables service currently exposes.
            foreach (ExposedMountable em in this.mountablesService.ExposedMountables.Values)
            {
                IVHDMountableInfo d = em.Mountable as IVHDMountableInfo;
                // A differencing path is yielded only if the mountable is a VHD mountable set to
                // mount via a differencing disk and that file still exists on disk.
                if (d != null && d.MountViaDifferencingVhd && !StringHelper.IsNullOrWhiteSpace(d.MountedVhd) && File.Exists(d.MountedVhd))
                {
                    yield return d.MountedVhd;
                }
            }
        }

        /// <summary>
        /// Refreshes each drive's status and then lets the mountables service unmount exposed
        /// images whose clients are no longer in this mount list.
        /// </summary>
        public void EnsureStatusReflectsReality()
        {
            foreach (IMountableDrive driveDetails in this.mountList.Values)
            {
                try
                {
                    // A failure on one drive is logged and skipped so the remaining drives are
                    // still checked.
                    driveDetails.EnsureStatusReflectsReality();
                }
                catch (Exception ex)
                {
                    EventLog.AlternateLog("MountToolLib", ex.ToString());
                }
            }

            // Every task id in the mount list counts as a live client, whether or not its drive is
            // still mounted, because entries are never removed here.
            List<Guid> remainingClients = new List<Guid>(this.mountList.Keys);
            // The return value is ignored because this service has no autosave step to trigger.
            this.mountablesService.CheckClients(remainingClients);
        }

        #region Properties

        public List<IMountableDrive> CurrentMountList
        {
            // Returns a copy, so callers can change the list without altering the mount list.
            get { return new List<IMountableDrive>(this.mountList.Values); }
        }

        #endregion Properties

        #region Methods

        public void RequestExposeMountable(ExposeMountableEventArgs args)
        {
            // The differencing setting is pushed onto the mountable before the service sees it, so
            // a new mount uses the current value.
            if (args.Mountable is IVHDMountable)
            {
                ((IVHDMountable)(args.Mountable)).KeepDifferencing = this.KeepDifferencing;
            }
            this.mountablesService.ExposeMountable(args);
        }

        public void RequestUnexposeMountable(UnexposeMountableEventArgs args)
        {
            if (args.Mountable is IVHDMountable)
            {
                ((IVHDMountable)args.Mountable).KeepDifferencing = this.KeepDifferencing;
            }
            this.mountablesService.UnexposeMountable(args);
        }

        /// <summary>
        /// Adds driveDetails to the currently mounted drives (mountList) and
        /// mounts it.
        /// </summary>
        /// <param name="driveDetails"></param>
        public void Mount(IMountableDrive driveDetails, bool readOnly, bool allowNoPartitions)
        {
            // A task id that is already present keeps its original drive entry; the new object is
            // mounted but not stored.
            if (!this.mountList.ContainsKey(driveDetails.TaskId))
            {
                this.mountList.Add(driveDetails.TaskId, driveDetails);
            }

            driveDetails.Mount(readOnly, allowNoPartitions);
        }

        /// <summary>
        /// Unmounts the parameter file, but doesn't remove it from the mount
        /// list.
        /// </summary>
        /// <param name="driveDetails"></param>
        public void Unmount(IMountableDrive driveDetails, bool force)
        {
            // The entry stays in the mount list, so its task id still counts as a client in
            // EnsureStatusReflectsReality.
            driveDetails.Unmount(force);
        }

        /// <summary>
        /// Gets the mountable drive for a single vhd.
        /// </summary>
        /// <param name="vssSnapshotGuid">The VSS snapshot GUID.</param>
        /// <param name="vhdPath">The VSS snapshot device + VHD path e.g. \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\X.vhd.</param>
        public IMountableDrive GetMountableForSingleVHD(Guid vssSnapshotGuid, string vhdPath)
        {
            // Delegates to the static builder in the UI service, so both services create
            // single-VHD mountables the same way.
            return MountToolUIServiceUsingSystemBackupInformation.GetMountableForSingleVHD(new Providers.Network.SingleVHDBackupProperties(vssSnapshotGuid, vhdPath));
        }

        /// <summary>
        /// Gets the mountable drive for a single vhd.
        /// </summary>
        /// <param name="vhdPath">The VSS snapshot device + VHD path e.g. \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\X.vhd.</param>
        /// <returns></returns>
        public IMountableDrive GetMountableForSingleVHD(string vhdPath)
        {
            return MountToolUIServiceUsingSystemBackupInformation.GetMountableForSingleVHD(new Providers.Network.SingleVHDBackupProperties(vhdPath));
        }

        #endregion Methods

        #region IDataChangedActor Members

        /// <summary>
        /// Intentionally empty: this service does not save anything when data changes.
        /// </summary>
        public void DataChangedAction()
        {
        }

        #endregion
    }
}
