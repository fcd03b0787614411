// Stand-in for the maker's WelmeVio.Traverser.Path: an immutable file system path. Components are
// joined with the Windows separator '\', which Mono reads as a separator under MONO_IOMAP=all; a
// path of this machine keeps its root '/'. Equality ignores case.
using System;
using System.Collections.Generic;

namespace WelmeVio.Traverser
{
    [Serializable]
    public class Path
    {
        private readonly string root;
        private readonly string[] components;

        private Path(string root, string[] components)
        {
            this.root = root;
            this.components = components;
        }

        public static Path FromString(string path)
        {
            path = path ?? "";
            string rest = path.Replace('/', '\\');
            string root = "";
            if (path.StartsWith("/"))
            {
                root = "/";
            }
            else if (rest.StartsWith(@"\\"))
            {
                // \\?\Volume{id}\, \\?\GLOBALROOT\Device\X\, \\.\PhysicalDrive0\ or \\server\share\
                string[] parts = rest.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                int count = parts.Length == 0 ? 0 : (parts[0] == "?" || parts[0] == ".") ? (parts.Length > 1 && parts[1].Equals("GLOBALROOT", StringComparison.OrdinalIgnoreCase) ? 4 : 2) : 2;
                count = Math.Min(count, parts.Length);
                root = @"\\" + string.Join(@"\", parts, 0, count) + @"\";
                rest = string.Join(@"\", parts, count, parts.Length - count);
            }
            else if (rest.Length >= 2 && rest[1] == ':')
            {
                root = char.ToUpperInvariant(rest[0]) + @":\";
                rest = rest.Substring(2);
            }
            List<string> components = new List<string>();
            foreach (string part in rest.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part != ".")
                {
                    components.Add(part);
                }
            }
            return new Path(root, components.ToArray());
        }

        public static Path Empty
        {
            get { return new Path("", new string[0]); }
        }

        /// <summary>A path that does not exist yet, for a temporary file or folder.</summary>
        public static Path GetRandomTempFilePath()
        {
            return FromString(System.IO.Path.Combine(HostMachine.Folder("temp"), "tmp" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp"));
        }

        public string LogicalPath
        {
            get { return root + string.Join(@"\", components); }
        }

        public string FullPath
        {
            get { return LogicalPath; }
        }

        public bool IsEmpty
        {
            get { return root.Length == 0 && components.Length == 0; }
        }

        /// <summary>Empty for a root or a single relative name.</summary>
        public Path Parent
        {
            get
            {
                if (components.Length == 0 || (components.Length == 1 && root.Length == 0))
                {
                    return Empty;
                }
                string[] parent = new string[components.Length - 1];
                Array.Copy(components, parent, parent.Length);
                return new Path(root, parent);
            }
        }

        public Component FileName
        {
            get { return new Component(components.Length == 0 ? "" : components[components.Length - 1]); }
        }

        /// <summary>The root of the volume that holds the path; on the stand-in host that is the
        /// folder standing for the volume.</summary>
        public Path VolumeRoot
        {
            get
            {
                string volumeFolder = HostMachine.VolumeFolderOf(LogicalPath);
                return volumeFolder == null ? new Path(root, new string[0]) : FromString(volumeFolder);
            }
        }

        public Path PathWithoutVolumeRoot
        {
            get
            {
                Path volumeRoot = VolumeRoot;
                return FromString(string.Join(@"\", components, volumeRoot.components.Length, components.Length - volumeRoot.components.Length));
            }
        }

        public Path Construct(Component component)
        {
            return this / component.Name;
        }

        /// <summary>This path moved from below oldParent to below newParent.</summary>
        public Path Reparent(Path oldParent, Path newParent)
        {
            if (!IsBelow(oldParent))
            {
                throw new ArgumentException(string.Format("{0} is not below {1}", LogicalPath, oldParent.LogicalPath));
            }
            Path result = newParent;
            for (int i = oldParent.components.Length; i < components.Length; i++)
            {
                result = result / components[i];
            }
            return result;
        }

        private bool IsBelow(Path parent)
        {
            if (!string.Equals(root, parent.root, StringComparison.OrdinalIgnoreCase) || parent.components.Length > components.Length)
            {
                return false;
            }
            for (int i = 0; i < parent.components.Length; i++)
            {
                if (!string.Equals(components[i], parent.components[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        public static Path operator /(Path path, Component component)
        {
            return path / component.Name;
        }

        public static Path operator /(Path path, string relative)
        {
            if (path.IsEmpty)
            {
                return FromString(relative);
            }
            return FromString(path.LogicalPath + @"\" + relative);
        }

        public static bool operator ==(Path a, Path b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Path a, Path b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            Path other = obj as Path;
            return !ReferenceEquals(other, null) && string.Equals(LogicalPath, other.LogicalPath, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return LogicalPath.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return LogicalPath;
        }

        /// <summary>One file or folder name.</summary>
        [Serializable]
        public class Component
        {
            public Component(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public static explicit operator Component(string name)
            {
                return new Component(name);
            }

            public static bool operator ==(Component a, Component b)
            {
                return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
            }

            public static bool operator !=(Component a, Component b)
            {
                return !(a == b);
            }

            public override bool Equals(object obj)
            {
                Component other = obj as Component;
                return !ReferenceEquals(other, null) && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return Name.ToUpperInvariant().GetHashCode();
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
