namespace MountToolLib.Services
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using WelmeVio.Logging;
    using WelmeVio.Settings;

    /// <summary>
    /// contains a list of client IDs that need this exposed mount, and
    /// knows what mount it is exposing (not that it needs to do so much, yet...)
    /// </summary>
    [ClassSetting(ClassSectionType.Persistent)]
    [Serializable]
    public class ExposedMountable : SettingsBase
    {
        /// <summary>
        /// Persisted; the client id list below is rebuilt from the persisted clients list.
        /// </summary>
        [Setting]
        private IMountable mountable;
        [Setting]
        private ArrayList clients;

        /// <summary>
        /// Working list of task ids that use this mount; it may hold the same id more than once.
        /// </summary>
        private List<Guid> clientIdList;

        public IMountable Mountable
        {
            get { return this.mountable; }
        }

        public int ClientCount
        {
            get { return this.clientIdList.Count; }
        }

        public ExposedMountable(IMountable mountable, Guid clientId)
        {
            this.mountable = mountable;
            this.clients = new ArrayList();
            // Starts with the requesting task as its only client.
            clients.Add(clientId);
            this.Init();
        }

        public ExposedMountable(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            this.Init();
        }

        /// <summary>
        /// Builds the id list from the persisted clients list when it is missing; a list that
        /// exists is the current one.
        /// </summary>
        private void Init()
        {
            if (this.clientIdList == null)
            {
                this.clientIdList = new List<Guid>();
                if (this.clients != null && this.clients.Count > 0)
                {
                    // The cast assumes every persisted client is a Guid.
                    this.clientIdList.AddRange((Guid[])this.clients.ToArray(typeof(Guid)));
                }
            }
        }

        /// <summary>
        /// Checks the clients in realClients against the clientidlist. Anything in clientIDList
        /// that is not in realclients gets removed
        /// </summary>
        /// <param name="realClients"></param>
        public void CheckClients(List<Guid> realClients)
        {
            // Called first so the id list exists even if deserialization did not set it up.
            this.Init();

            //if realClients is empty, delete ourselves.
            if (realClients.Count == 0)
            {
                // An empty client list means no task needs this mount, so every client is dropped
                // and the caller will unmount it.
                this.clientIdList.Clear();
                return;
            }

            // Ids are collected first and removed afterwards, because removing from the list while
            // enumerating it would throw.
            List<Guid> clientsToRemove = new List<Guid>();
            //iterate through internal list of clients;
            //if not found in realclients, remove.
            foreach (Guid clientId in this.clientIdList)
            {
                if (!realClients.Contains(clientId))
                {
                    clientsToRemove.Add(clientId);
                }
            }

            clientsToRemove.ForEach(delegate(Guid clientToRemove)
            {
                this.clientIdList.Remove(clientToRemove);
            });
        }

        public void RequestExposeMountable(ExposeMountableEventArgs args)
        {
            // Requests for a different source path, compared without case, are ignored.
            if (String.Compare(this.Mountable.SourcePath, args.Mountable.SourcePath, true) != 0)
            {
                return;
            }

            // When neither side can compare parameters they count as the same.
            bool hasSameParams = true;
            if (this.Mountable is IMountableCompareParameters)
            {
                hasSameParams = ((IMountableCompareParameters)this.Mountable).IsSameMountableParameters(args.Mountable);
            }
            else if (args.Mountable is IMountableCompareParameters)
            {
                hasSameParams = ((IMountableCompareParameters)args.Mountable).IsSameMountableParameters(this.Mountable);
            }
            // A mismatch is only logged; the request still goes on below.
            if (!hasSameParams)
            {
                if (this.Mountable.IsMounted)
                {
                    EventLog.AlternateLog("ExposedMountable.RequestExposeMountable", "detected difference in differencing disk and mounted, throwing alreadymountedexception");
                }
                else
                {
                    EventLog.AlternateLog("ExposedMountable.RequestExposeMountable", "detected difference in differencing disk and not mounted, returning to manually mount (?)");
                }
            }

            // if it's already mounted at a different path, don't ask for a new mount; just call
            // it a day and throw an exception; the overseeing entity should know what to do
            // (can't ignore because then they'd not know about the real path, plus need
            // to explicitly attempt to mount it and get at least that behaviour).
            if (this.Mountable.IsMounted
                && !String.IsNullOrEmpty(args.Mountable.ExposedPath)
                && args.Mountable.ExposedPath.ToLower() != this.mountable.ExposedPath.ToLower())
            {
                // Mounted at a different exposed path: the caller gets an exception instead of a
                // second mount.
                throw new AlreadyMountedException(Mountable);
            }
            else if (!this.Mountable.IsMounted)
            {
                // Mounts the image again if it was unmounted since it was first exposed.
                this.Mountable.Mount(args.ReadOnly, args.AllowNoPartitions);
            }

            // we've wrung out what we can; the argument shouldn't contain anything we
            // can't deal with. pass it along for passage into the tight part of the wad
            // (read: tools).
            args.Mountable = this.Mountable;
            // Ids are not checked for duplicates, so a task that asks twice has to unexpose twice.
            clientIdList.Add(args.TaskId);
        }

        public void RequestUnexposeMountable(UnexposeMountableEventArgs args)
        {
            //if it isn't mounted any more, remove all ties to those who requested it.
            if (!Mountable.IsMounted)
            {
                // With the image already gone, all clients are dropped so the owning service will
                // remove this entry.
                this.clientIdList.Clear();
                return;
            }

            // Only a registered client asking for the same source path, compared without case, is
            // removed.
            if (!this.clientIdList.Contains(args.TaskId)
                || args.Mountable.SourcePath.ToLower() != this.mountable.SourcePath.ToLower())
            {
                return;
            }

            //Don't unmount, because we can't know if anyone is using it.
            clientIdList.Remove(args.TaskId);
            args.IsHandled = true;
        }

        /// <summary>
        /// Copies the id list into the persisted clients list, because only that field is a
        /// setting.
        /// </summary>
        protected override void BeforeSerialization()
        {
            this.clients = new ArrayList();
            if (this.clientIdList != null)
            {
                this.clientIdList.ForEach(delegate(Guid id)
                {
                    this.clients.Add(id);
                });
            }
        }
    }
}
