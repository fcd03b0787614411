// The stand-in host of STANDINS.md: the machine's drives, disks, volumes and shadow copies, kept
// in the folder named by MOUNTTOOL_HOST so that every process sees what the last one left.
//   drives/<X>/          drive X: (a file drives/<X>.removable marks it removable)
//   snapshots/<guid>/    one shadow copy: its files and snapshot.xml
//   writers/*.xml        the metadata each VSS writer reports (WRITER_METADATA, as a backup keeps it)
//   network/<X>          drive X: mapped to the network share the file names
//   state.xml            attached disks, their volumes, mount points, automount, exposures, counts
//   settings/ temp/ logs/
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WelmeVio
{
    internal static class HostMachine
    {
        private static readonly object stateLock = new object();

        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("MOUNTTOOL_HOST");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "mounttool-host") : Path.GetFullPath(root);
            }
        }

        /// <summary>A folder of the host, created when missing.</summary>
        internal static string Folder(string name)
        {
            string folder = Path.Combine(Root, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string DriveFolder(char letter)
        {
            return Path.Combine(Path.Combine(Root, "drives"), char.ToUpperInvariant(letter).ToString());
        }

        /// <summary>"X:\rest" as the path of drive X:'s folder; other paths as they are.</summary>
        internal static string ToHostPath(string path)
        {
            if (path != null && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                return DriveFolder(path[0]) + "/" + path.Substring(2).TrimStart('\\', '/');
            }
            return path;
        }

        /// <summary>A path in a drive's folder as "X:\rest", the form Windows gives it; other
        /// paths as they are.</summary>
        internal static string ToDrivePath(string path)
        {
            string drives = Canonical(Path.Combine(Root, "drives"));
            string canonical = Canonical(path);
            if (canonical != null && canonical.StartsWith(drives + "/") && canonical.Length > drives.Length + 1)
            {
                string rest = canonical.Substring(drives.Length + 1);
                return char.ToUpperInvariant(rest[0]) + @":\" + (rest.Length > 2 ? rest.Substring(2).Replace('/', '\\') : "");
            }
            return path;
        }

        /// <summary>The stable volume name of drive X:.</summary>
        internal static string DriveVolumeName(char letter)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Root + "|" + char.ToUpperInvariant(letter)));
                return @"\\?\Volume{" + new Guid(hash) + @"}\";
            }
        }

        /// <summary>Absolute form of a path of this machine, without a trailing separator, for
        /// comparing folders; null for a path that is not one of this machine.</summary>
        internal static string Canonical(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/"))
            {
                return null;
            }
            return Path.GetFullPath(path.Replace('\\', '/')).TrimEnd('/');
        }

        internal static bool SameFolder(string a, string b)
        {
            string ca = Canonical(a);
            return ca != null && ca == Canonical(b);
        }

        private static bool IsBelow(string path, string folder)
        {
            string p = Canonical(path), f = Canonical(folder);
            return p != null && f != null && (p == f || p.StartsWith(f + "/"));
        }

        /// <summary>Where a path is on this machine: a volume name leads to the folder where the
        /// volume is seen; every other path is returned as it is.</summary>
        internal static string Resolve(string path)
        {
            if (path != null && path.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
            {
                int end = path.IndexOf('}');
                string name = path.Substring(0, end + 1) + @"\";
                string rest = path.Substring(end + 1).TrimStart('\\', '/');
                string folder = VolumeFolder(name);
                if (folder != null)
                {
                    return rest.Length == 0 ? folder : Path.Combine(folder, rest.Replace('\\', '/'));
                }
            }
            return path;
        }

        /// <summary>The folder standing for a volume: a drive's folder, else its first mount point.</summary>
        private static string VolumeFolder(string volumeName)
        {
            foreach (string drive in Directory.Exists(Path.Combine(Root, "drives")) ? Directory.GetDirectories(Path.Combine(Root, "drives")) : new string[0])
            {
                string letter = Path.GetFileName(drive);
                if (letter.Length == 1 && string.Equals(DriveVolumeName(letter[0]), volumeName, StringComparison.OrdinalIgnoreCase))
                {
                    return drive;
                }
            }
            foreach (MountPoint mount in Read().MountPoints)
            {
                if (string.Equals(mount.Volume, volumeName, StringComparison.OrdinalIgnoreCase))
                {
                    return mount.Folder;
                }
            }
            return null;
        }

        /// <summary>The folder of the volume that holds a path (a drive, a shadow copy, an exposed
        /// shadow copy or a mounted volume), or null when no such volume holds it.</summary>
        internal static string VolumeFolderOf(string path)
        {
            if (Canonical(path) == null)
            {
                return null;
            }
            List<string> roots = new List<string>();
            foreach (string parent in new[] { "drives", "snapshots" })
            {
                string folder = Path.Combine(Root, parent);
                if (Directory.Exists(folder))
                {
                    roots.AddRange(Directory.GetDirectories(folder));
                }
            }
            HostState state = Read();
            foreach (MountPoint mount in state.MountPoints)
            {
                roots.Add(mount.Folder);
            }
            foreach (Exposure exposure in state.Exposures)
            {
                roots.Add(exposure.Folder);
            }
            string best = null;
            foreach (string root in roots)
            {
                if (IsBelow(path, root) && (best == null || Canonical(root).Length > Canonical(best).Length))
                {
                    best = root;
                }
            }
            return best == null ? null : Canonical(best);
        }

        /// <summary>The host's state as it is now.</summary>
        internal static HostState Read()
        {
            lock (stateLock)
            {
                return Load();
            }
        }

        /// <summary>Reads the state, lets change alter it and writes it back, as one step.</summary>
        internal static T Change<T>(Func<HostState, T> change)
        {
            lock (stateLock)
            {
                HostState state = Load();
                T result = change(state);
                string file = Path.Combine(Folder(""), "state.xml");
                string temp = file + "." + Guid.NewGuid().ToString("N");
                using (FileStream stream = File.Create(temp))
                {
                    new DataContractSerializer(typeof(HostState)).WriteObject(stream, state);
                }
                File.Copy(temp, file, true);
                File.Delete(temp);
                return result;
            }
        }

        private static HostState Load()
        {
            string file = Path.Combine(Root, "state.xml");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(file))
                    {
                        return new HostState();
                    }
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        return ((HostState)new DataContractSerializer(typeof(HostState)).ReadObject(stream));
                    }
                }
                catch (IOException)
                {
                    // another process is replacing the file
                    if (attempt == 10)
                    {
                        throw;
                    }
                    Thread.Sleep(50);
                }
            }
        }
    }

    [DataContract]
    internal class HostState
    {
        [DataMember] internal List<HostDisk> Disks = new List<HostDisk>();
        [DataMember] internal bool AutoMount;
        [DataMember] internal List<MountPoint> MountPoints = new List<MountPoint>();
        [DataMember] internal List<Exposure> Exposures = new List<Exposure>();
        [DataMember] internal Dictionary<string, int> RefCounts = new Dictionary<string, int>();
    }

    /// <summary>An attached virtual disk.</summary>
    [DataContract]
    internal class HostDisk
    {
        [DataMember] internal int Number;
        [DataMember] internal string Image;
        [DataMember] internal bool Online;
        /// <summary>One entry per partition, dynamic ones included.</summary>
        [DataMember] internal List<HostVolume> Partitions;
    }

    /// <summary>A partition of an attached disk and the volume on it.</summary>
    [DataContract]
    internal class HostVolume
    {
        [DataMember] internal string Name;
        [DataMember] internal uint PartitionIndex;
        [DataMember] internal ulong Size;
        [DataMember] internal string Label;
        [DataMember] internal bool Dynamic;
    }

    /// <summary>A volume seen at a folder.</summary>
    [DataContract]
    internal class MountPoint
    {
        [DataMember] internal string Volume;
        [DataMember] internal string Folder;
    }

    /// <summary>A shadow copy exposed at a folder.</summary>
    [DataContract]
    internal class Exposure
    {
        [DataMember] internal Guid Snapshot;
        [DataMember] internal string Folder;
    }
}
