// Stand-in for the maker's WelmeVio.Replicator (file replication and the VSS entry points) and
// WelmeVio.RefCountManager, acting on the stand-in host.
using System;
using System.IO;
using Mono.Unix;
using WelmeVio.VSSInterop;
using WelmeVio.VSSInterop.WriterMetadata;
using Path = WelmeVio.Traverser.Path;

namespace WelmeVio.Replicator
{
    public static class DirectoryRemover
    {
        /// <summary>Removes the folder and everything in it.</summary>
        public static void RemoveDirectory(Path path)
        {
            string real = HostMachine.Resolve(path.LogicalPath);
            if (Directory.Exists(real))
            {
                Directory.Delete(real, true);
            }
        }
    }

    public class Options
    {
    }

    public delegate void CreateHardLinkErrorHandler(Path existing, Path link, int errorCode);

    public class LocalFileReplicator
    {
        public LocalFileReplicator(Options options)
        {
        }

        /// <summary>Raised with the system error code when a link cannot be made.</summary>
        public event CreateHardLinkErrorHandler CreateHardLinkError;

        public void CreateHardLink(Path existing, Path link)
        {
            try
            {
                new UnixFileInfo(HostMachine.Resolve(existing.LogicalPath)).CreateLink(HostMachine.Resolve(link.LogicalPath));
            }
            catch (UnixIOException e)
            {
                if (CreateHardLinkError != null)
                {
                    CreateHardLinkError(existing, link, (int)e.ErrorCode);
                }
            }
        }
    }

    public static class VssFactory
    {
        public static IVssQuery CreateForQuery()
        {
            return new HostSnapshotQuery();
        }

        public static class SnapshotMgmt
        {
            public static IVssSnapshotMgmt Create()
            {
                return new HostSnapshotMgmt();
            }
        }

        public static class VssApplicationSupport
        {
            /// <summary>What the writers report now: writers/*.xml in the stand-in host.</summary>
            public static WriterMetadataCollection MetadataCollection
            {
                get { return WriterMetadataCollection.Load(System.IO.Path.Combine(HostMachine.Root, "writers")); }
            }

            public static class WriterGuids
            {
                public static Guid HyperV
                {
                    get { return new Guid("66841cd4-6ded-4f4b-8f17-fd23f8ddc3de"); }
                }
            }
        }
    }
}

namespace WelmeVio.RefCountManager
{
    using System.Collections.Generic;

    /// <summary>Reference counts per Guid, one set per T, kept in the stand-in host.</summary>
    public class GuidRefCountManager<T>
    {
        private static readonly GuidRefCountManager<T> instance = new GuidRefCountManager<T>();

        public static GuidRefCountManager<T> Instance
        {
            get { return instance; }
        }

        public int IncrementRefCount(Guid key)
        {
            return Add(key, 1);
        }

        /// <summary>Never goes below 0; at 0 the key is dropped.</summary>
        public int DecrementRefCount(Guid key)
        {
            return Add(key, -1);
        }

        /// <summary>The keys that hold a count.</summary>
        public IEnumerable<Guid> GetKeys()
        {
            List<Guid> keys = new List<Guid>();
            foreach (string name in HostMachine.Read().RefCounts.Keys)
            {
                if (name.StartsWith(Prefix))
                {
                    keys.Add(new Guid(name.Substring(Prefix.Length)));
                }
            }
            return keys;
        }

        public void Reset(Guid key)
        {
            HostMachine.Change(state => state.RefCounts.Remove(Prefix + key));
        }

        private static string Prefix
        {
            get { return typeof(T).Name + ":"; }
        }

        private static int Add(Guid key, int change)
        {
            return HostMachine.Change(state =>
            {
                int count;
                state.RefCounts.TryGetValue(Prefix + key, out count);
                count = Math.Max(0, count + change);
                if (count == 0)
                {
                    state.RefCounts.Remove(Prefix + key);
                }
                else
                {
                    state.RefCounts[Prefix + key] = count;
                }
                return count;
            });
        }
    }
}
