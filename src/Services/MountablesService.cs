namespace MountToolLib.Services
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using WelmeVio.Functional;
    using WelmeVio.Logging;
    using WelmeVio.Settings;

    /// <summary>
    /// this class determines if there is a convenient mount to help this drive that was
    /// requested to be exposed. If so, for now, they overlap.
    /// </summary>
    [ClassSetting(ClassSectionType.Persistent)]
    [Serializable]
    public class MountablesService : SettingsBase
    {
        /// <summary>
        /// Persisted form of the exposed mountables; it is rebuilt from the dictionary in
        /// BeforeSerialization and read back in Init.
        /// </summary>
        [Setting]
        private ArrayList exposedMountables;

        /// <summary>
        /// Lookup keyed by the lower-cased source path, so paths that differ only in case share one
        /// exposed mountable.
        /// </summary>
        private Dictionary<String, ExposedMountable> exposedMountableDict;

        public IDictionary<String, ExposedMountable> ExposedMountables
        {
            get { return this.exposedMountableDict; }
        }

        public MountablesService()
            : base()
        {
            this.exposedMountables = new ArrayList();
            this.Init();
        }

        public MountablesService(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            this.Init();
        }

        /// <summary>
        /// Rebuilds the dictionary when it is missing or its count differs from the persisted list;
        /// equal counts leave it as it is.
        /// </summary>
        private void Init()
        {
            if (this.exposedMountableDict == null
                || (this.exposedMountables != null
                && this.exposedMountables.Count != this.exposedMountableDict.Count))
            {
                this.exposedMountableDict = new Dictionary<string, ExposedMountable>();
                if (this.exposedMountables != null && this.exposedMountables.Count > 0)
                {
                    foreach (ExposedMountable currentExposedMountable in this.exposedMountables)
                    {
                        // Two persisted entries whose paths differ only in case would make Add
                        // throw here.
                        this.exposedMountableDict.Add(currentExposedMountable.Mountable.SourcePath.ToLower(), currentExposedMountable);
                    }
                }
            }
        }

        /// <summary>
        /// Checks exposed mountables against the list of client IDs that were handed
        /// in. any exposed mountable that no longer has clients must be unmounted.
        /// </summary>
        /// <param name="remainingClients"></param>
        /// <returns>true if no more changes to be saved</returns>
        public bool CheckClients(List<Guid> remainingClients)
        {
            List<ExposedMountable> mountablesToUnmount = new List<ExposedMountable>();
            //remove any clients from the exposedmountable list.
            foreach (ExposedMountable exposed in this.exposedMountableDict.Values)
            {
                // Drops client ids that are not in remainingClients; an empty list clears every
                // client.
                exposed.CheckClients(remainingClients);
                //if this exposedmountable has no more clients, or is no longer
                //mounted, put it on the unmount list
                if (exposed.ClientCount <= 0 || !exposed.Mountable.IsMounted)
                {
                    mountablesToUnmount.Add(exposed);
                }
            }

            // Returns true when nothing changed, so callers have nothing to save.
            if (mountablesToUnmount.Count == 0)
            {
                return true;
            }

            //remove those exposedmountables from the list
            mountablesToUnmount.ForEach(delegate(ExposedMountable exposed)
            {
                this.exposedMountableDict.Remove(exposed.Mountable.SourcePath.ToLower());
            });

            //unmount them
            UnmountList(mountablesToUnmount.ConvertAll<IMountable>(delegate(ExposedMountable exposed)
            {
                return exposed.Mountable;
            }
            ), true);

            // Returns false to tell the caller the state changed and should be saved.
            return false;
        }

        /// <summary>
        /// Unmounts the mountables specified; 'intelligently' executes the unmount calls in
        /// serial based on dependencies. Stops when there are no more of the specified
        /// mountables to unmount, and logs the failure when it can't finish.
        /// </summary>
        /// <param name="mountablesToUnmount"></param>
        /// <param name="force"></param>
        public static void UnmountList(List<IMountable> mountablesToUnmount, bool force)
        {
            // Holds the last exception of the current pass; it is only logged when a whole pass
            // makes no progress.
            Exception e = null;
            // Each pass unmounts only the mountables that have nothing from the list mounted on
            // top of them, so nested mounts come off from the top down.
            while (mountablesToUnmount.Count > 0)
            {
                // The count before the pass is kept so a pass that unmounts nothing can be
                // detected.
                int count = mountablesToUnmount.Count;
                e = null;

                foreach (IMountable mountableToUnmount in mountablesToUnmount)
                {
                    // unmount it if it doesn't have anything mounted on top of it.
                    if (String.IsNullOrEmpty(mountableToUnmount.ExposedPath)
                        || !mountablesToUnmount.Exists(delegate(IMountable mountable)
                            {
                                return mountable.SourcePath.StartsWith(
                                    mountableToUnmount.ExposedPath.TrimEnd(new char[] { '\\' }) + "\\");
                            }))
                    {
                        try
                        {
                            mountableToUnmount.Unmount(force);
                        }
                        catch (Exception ex)
                        {
                            // Failures are collected instead of rethrown so the other mountables
                            // in the pass still get a chance.
                            e = ex;
                        }
                    }
                }

                // Only mountables that are still mounted go on to the next pass.
                mountablesToUnmount = mountablesToUnmount.FindAll(delegate(IMountable mountable)
                {
                    return mountable.IsMounted;
                });

                // If no mountable went away, the next pass would do the same, so the loop logs the
                // last error and stops to avoid running forever.
                if (count == mountablesToUnmount.Count)
                {
                    EventLog.AlternateLog("Service Cleanup", String.Format("Couldn't cleanup unneeded exposed mounts: {0}", e));
                    return;
                }
            }
        }

        /// <summary>
        /// Copies the dictionary into the persisted list, because only that field is a setting.
        /// </summary>
        protected override void BeforeSerialization()
        {
            this.exposedMountables = new ArrayList();

            if (this.exposedMountableDict != null)
            {
                EnumerableEx.ForAll(exposedMountableDict.Values, delegate(ExposedMountable exposed)
                {
                    exposedMountables.Add(exposed);
                });
            }
        }

        public void ExposeMountable(ExposeMountableEventArgs args)
        {
            // Requests with no mountable or no source path are silently ignored.
            if (args.Mountable == null || args.Mountable.SourcePath == null)
            {
                return;
            }

            String key = args.Mountable.SourcePath.ToLower();

            // For a new path the image is mounted first and recorded only after that succeeds, so
            // a failed mount leaves no entry.
            if (!this.exposedMountableDict.ContainsKey(key))
            {
                args.Mountable.Mount(args.ReadOnly, args.AllowNoPartitions);
                this.exposedMountableDict.Add(key, new ExposedMountable(args.Mountable, args.TaskId));
            }
            else
            {
                ExposedMountable exposedMountable = this.exposedMountableDict[key];
                // For a known path the existing entry handles the request and may replace
                // args.Mountable with the mounted instance.
                exposedMountable.RequestExposeMountable(args);
            }
        }

        public void UnexposeMountable(UnexposeMountableEventArgs args)
        {
            if (args.Mountable == null || args.Mountable.SourcePath == null)
            {
                return;
            }

            String key = args.Mountable.SourcePath.ToLower();

            // Paths that were never exposed here are ignored and IsHandled stays unset.
            if (!this.exposedMountableDict.ContainsKey(key))
            {
                return;
            }

            ExposedMountable exposedMountable = this.exposedMountableDict[key];
            exposedMountable.RequestUnexposeMountable(args);

            // The image is unmounted only when its last client has left.
            if (exposedMountable.ClientCount == 0)
            {
                try
                {
                    try
                    {
                        // Unmount errors are swallowed so the entry is still removed from the
                        // dictionary.
                        args.Mountable.Unmount(args.Force);
                    }
                    catch { }
                    this.exposedMountableDict.Remove(key);
                }
                catch { }
            }

            // Set even when other clients remain and the image stays mounted.
            args.IsHandled = true;
        }
    }
}
