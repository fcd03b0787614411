// Stand-in for the maker's WelmeVio.VSSInterop (Volume Shadow Copy Service): the shadow copies
// are the stand-in host's snapshots/<guid>/ folders.
using System;
using System.Collections.Generic;

namespace WelmeVio.VSSInterop
{
    public enum ExposureType
    {
        Local
    }

    [Flags]
    public enum SnapshotLibraryAttributes
    {
        None = 0,
        ClientAccessible = 0x4
    }

    public enum VSS_PROTECTION_LEVEL
    {
        VSS_PROTECTION_LEVEL_ORIGINAL_VOLUME = 0,
        VSS_PROTECTION_LEVEL_SNAPSHOT = 1
    }

    public interface IVssSnapshotProperties
    {
        DateTime CreationTimestamp { get; }
        string ExposedName { get; }
        string OriginalVolumeName { get; }
        string OriginatingMachine { get; }
        SnapshotLibraryAttributes SnapshotAttributes { get; }
        string SnapshotDeviceObject { get; }
        Guid SnapshotId { get; }
    }

    public interface IVssQuery : IDisposable
    {
        IEnumerable<IVssSnapshotProperties> QuerySnapshots();
        IVssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        string ExposeSnapshot(Guid snapshotId, ExposureType exposureType, string path);
        void UnexposeSnapshot(Guid snapshotId);
    }

    [Serializable]
    public class SnapshotException : Exception
    {
        public SnapshotException(string message) : base(message) { }
    }

    public interface IVssSnapshotMgmt : IDisposable
    {
    }

    public interface IVssSnapshotMgmt3 : IVssSnapshotMgmt
    {
        IVssVolumeProtectionInfo GetVolumeProtectLevel(string volumeName);
        void SetVolumeProtectLevel(string volumeName, VSS_PROTECTION_LEVEL level);
    }

    public interface IVssVolumeProtectionInfo
    {
        VSS_PROTECTION_LEVEL ProtectionLevel { get; }
        bool VolumeIsOfflineForProtection { get; }
    }
}

namespace WelmeVio.VSSInterop.WriterMetadata
{
    using System.IO;
    using System.Xml;

    /// <summary>The metadata that the VSS writers of the machine report.</summary>
    public class WriterMetadataCollection
    {
        private readonly List<WriterComponentMetadata> components = new List<WriterComponentMetadata>();
        private readonly Dictionary<Guid, string> documents = new Dictionary<Guid, string>();

        public IEnumerable<WriterComponentMetadata> Components
        {
            get { return components; }
        }

        /// <summary>The writer's metadata document, or null.</summary>
        internal string Document(Guid writerId)
        {
            string document;
            return documents.TryGetValue(writerId, out document) ? document : null;
        }

        /// <summary>Reads every writer's WRITER_METADATA document in folder; a drive path
        /// "X:\..." in it is read as the path in drive X:'s folder of the stand-in host.</summary>
        internal static WriterMetadataCollection Load(string folder)
        {
            WriterMetadataCollection collection = new WriterMetadataCollection();
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml") : new string[0])
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                Guid writerId = new Guid(((XmlElement)document.GetElementsByTagName("IDENTIFICATION")[0]).GetAttribute("writerId"));
                collection.documents[writerId] = document.OuterXml;
                foreach (XmlElement group in document.GetElementsByTagName("FILE_GROUP"))
                {
                    WriterComponentMetadata component = new WriterComponentMetadata(writerId, group.GetAttribute("componentName"), group.GetAttribute("caption"));
                    foreach (XmlNode list in group.ChildNodes)
                    {
                        XmlElement element = list as XmlElement;
                        if (element != null)
                        {
                            component.Add(new WriterFileMetadata(HostMachine.ToHostPath(element.GetAttribute("path")), element.GetAttribute("filespec")));
                        }
                    }
                    collection.components.Add(component);
                }
            }
            return collection;
        }
    }

    public class WriterComponentMetadata
    {
        private readonly List<WriterFileMetadata> files = new List<WriterFileMetadata>();

        internal WriterComponentMetadata(Guid writerId, string componentName, string caption)
        {
            WriterId = writerId;
            ComponentName = componentName;
            Caption = caption;
        }

        public Guid WriterId { get; private set; }
        public string ComponentName { get; private set; }
        internal string Caption { get; private set; }

        public IEnumerable<WriterFileMetadata> Files
        {
            get { return files; }
        }

        internal void Add(WriterFileMetadata file)
        {
            files.Add(file);
        }
    }

    public class WriterFileMetadata
    {
        internal WriterFileMetadata(string path, string fileSpec)
        {
            Path = path;
            FileSpec = fileSpec;
        }

        public string FileSpec { get; private set; }
        public string Path { get; private set; }
    }
}
