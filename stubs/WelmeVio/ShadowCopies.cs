// Stand-in for the Volume Shadow Copy Service behind WelmeVio.VSSInterop: each folder
// snapshots/<guid>/ of the stand-in host is one shadow copy. Its snapshot.xml reads
//   <Snapshot Drive="E" Machine="PC1.example.com" Created="2024-01-01T00:00:00Z" Attributes="0"/>
// (Attributes: SnapshotLibraryAttributes). Exposing it makes its files visible at a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace WelmeVio.VSSInterop
{
    internal class HostSnapshotQuery : IVssQuery
    {
        internal static string SnapshotFolder(Guid snapshotId)
        {
            return Path.Combine(Path.Combine(HostMachine.Root, "snapshots"), snapshotId.ToString("D"));
        }

        /// <summary>Every shadow copy of the machine.</summary>
        public IEnumerable<IVssSnapshotProperties> QuerySnapshots()
        {
            List<IVssSnapshotProperties> snapshots = new List<IVssSnapshotProperties>();
            string folder = Path.Combine(HostMachine.Root, "snapshots");
            foreach (string snapshot in Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
            {
                Guid id;
                if (Guid.TryParse(Path.GetFileName(snapshot), out id) && File.Exists(Path.Combine(snapshot, "snapshot.xml")))
                {
                    snapshots.Add(GetSnapshotProperties(id));
                }
            }
            return snapshots;
        }

        /// <summary>Null for a shadow copy that does not exist.</summary>
        public IVssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            string description = Path.Combine(SnapshotFolder(snapshotId), "snapshot.xml");
            if (!File.Exists(description))
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            document.Load(description);
            XmlElement snapshot = document.DocumentElement;
            string exposedName = null;
            foreach (Exposure exposure in HostMachine.Read().Exposures)
            {
                if (exposure.Snapshot == snapshotId)
                {
                    exposedName = exposure.Folder;
                }
            }
            string attributes = snapshot.GetAttribute("Attributes");
            return new SnapshotProperties
            {
                SnapshotId = snapshotId,
                SnapshotDeviceObject = SnapshotFolder(snapshotId),
                OriginalVolumeName = HostMachine.DriveVolumeName(snapshot.GetAttribute("Drive")[0]),
                OriginatingMachine = snapshot.GetAttribute("Machine"),
                CreationTimestamp = DateTime.Parse(snapshot.GetAttribute("Created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                SnapshotAttributes = attributes.Length == 0 ? SnapshotLibraryAttributes.None : (SnapshotLibraryAttributes)int.Parse(attributes, CultureInfo.InvariantCulture),
                ExposedName = exposedName
            };
        }

        /// <summary>Makes the shadow copy's files visible at path; a shadow copy is exposed once.</summary>
        public string ExposeSnapshot(Guid snapshotId, ExposureType exposureType, string path)
        {
            IVssSnapshotProperties snapshot = GetSnapshotProperties(snapshotId);
            if (snapshot == null)
            {
                throw new SnapshotException(string.Format("Shadow copy {0} does not exist", snapshotId));
            }
            if (snapshot.ExposedName != null)
            {
                throw new SnapshotException(string.Format("Shadow copy {0} is already exposed at {1}", snapshotId, snapshot.ExposedName));
            }
            HostFiles.LinkTree(snapshot.SnapshotDeviceObject, path, "snapshot.xml");
            HostMachine.Change(state =>
            {
                state.Exposures.Add(new Exposure { Snapshot = snapshotId, Folder = path });
                return 0;
            });
            return path;
        }

        /// <summary>Takes the shadow copy's files away from the folder it was exposed at.</summary>
        public void UnexposeSnapshot(Guid snapshotId)
        {
            string folder = HostMachine.Change(state =>
            {
                Exposure exposure = state.Exposures.Find(e => e.Snapshot == snapshotId);
                if (exposure == null)
                {
                    throw new SnapshotException(string.Format("Shadow copy {0} is not exposed", snapshotId));
                }
                state.Exposures.Remove(exposure);
                return exposure.Folder;
            });
            HostFiles.Empty(folder);
        }

        public void Dispose()
        {
        }

        private class SnapshotProperties : IVssSnapshotProperties
        {
            public DateTime CreationTimestamp { get; set; }
            public string ExposedName { get; set; }
            public string OriginalVolumeName { get; set; }
            public string OriginatingMachine { get; set; }
            public SnapshotLibraryAttributes SnapshotAttributes { get; set; }
            public string SnapshotDeviceObject { get; set; }
            public Guid SnapshotId { get; set; }
        }
    }

    /// <summary>Shadow protection of volumes: no volume of this host is ever taken offline for it.</summary>
    internal class HostSnapshotMgmt : IVssSnapshotMgmt3
    {
        private static readonly Dictionary<string, VSS_PROTECTION_LEVEL> levels = new Dictionary<string, VSS_PROTECTION_LEVEL>(StringComparer.OrdinalIgnoreCase);

        public IVssVolumeProtectionInfo GetVolumeProtectLevel(string volumeName)
        {
            lock (levels)
            {
                VSS_PROTECTION_LEVEL level;
                levels.TryGetValue(volumeName, out level);
                return new ProtectionInfo { ProtectionLevel = level };
            }
        }

        public void SetVolumeProtectLevel(string volumeName, VSS_PROTECTION_LEVEL level)
        {
            lock (levels)
            {
                levels[volumeName] = level;
            }
        }

        public void Dispose()
        {
        }

        private class ProtectionInfo : IVssVolumeProtectionInfo
        {
            public VSS_PROTECTION_LEVEL ProtectionLevel { get; set; }

            /// <summary>
            /// Always false in this stub, even when a protection level has been set. Windows VSS
            /// reports the volume as offline when its shadow storage fails under the snapshot
            /// protection level.
            /// </summary>
            public bool VolumeIsOfflineForProtection
            {
                get { return false; }
            }
        }
    }
}
