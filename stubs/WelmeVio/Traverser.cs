// Stand-in for the maker's WelmeVio.Traverser: walks the real file system. A traverser is one
// node (a folder or a file); enumerating it gives the nodes below it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace WelmeVio.Traverser
{
    public abstract class Traverser : IEnumerable<Traverser>
    {
        public abstract Traverser BaseTraverser { get; }
        public abstract bool DirectoryExists();
        public abstract bool FileExists();
        public abstract IEnumerator<Traverser> GetEnumerator();
        public abstract FileInfo GetFileInfo();
        public abstract IFileDictionary GetFiles();
        public abstract Path.Component GetName();
        public abstract Path GetPath();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Every file below this node, at any depth.</summary>
        public IEnumerable<Path> GetAllFiles()
        {
            foreach (Traverser child in this)
            {
                if (child.FileExists())
                {
                    yield return child.GetPath();
                }
                else if (child.DirectoryExists())
                {
                    foreach (Path file in child.GetAllFiles())
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>Every folder and file below this node, each folder before its contents.</summary>
        public IEnumerable<Walker.WalkResult> Walk()
        {
            foreach (Traverser child in this)
            {
                yield return new Walker.WalkResult(child.GetPath());
                if (child.DirectoryExists())
                {
                    foreach (Walker.WalkResult below in child.Walk())
                    {
                        yield return below;
                    }
                }
            }
        }
    }

    public static class Walker
    {
        public sealed class WalkResult
        {
            internal WalkResult(Path path)
            {
                Path = path;
            }

            public Path Path { get; private set; }
        }
    }

    public class FileInfo
    {
        public static readonly FileInfo Empty = new FileInfo();

        internal FileInfo()
        {
        }
    }

    public interface IFileDictionary
    {
    }

    public class FileDictionary : Dictionary<Path.Component, FileInfo>, IFileDictionary
    {
    }

    public class FilesystemTraverser : Traverser
    {
        private readonly Path path;

        public FilesystemTraverser(Path path)
        {
            this.path = path;
        }

        /// <summary>Where the path is on this machine (volume names lead to their folder).</summary>
        private string Real
        {
            get { return HostMachine.Resolve(path.LogicalPath); }
        }

        public static bool FileExists(Path path)
        {
            return new FilesystemTraverser(path).FileExists();
        }

        public override Traverser BaseTraverser
        {
            get { return this; }
        }

        public override bool DirectoryExists()
        {
            return Directory.Exists(Real);
        }

        public override bool FileExists()
        {
            return File.Exists(Real);
        }

        public override IEnumerator<Traverser> GetEnumerator()
        {
            if (!DirectoryExists())
            {
                yield break;
            }
            List<string> names = new List<string>();
            foreach (string entry in Directory.GetFileSystemEntries(Real))
            {
                names.Add(System.IO.Path.GetFileName(entry));
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                yield return new FilesystemTraverser(path / name);
            }
        }

        public override FileInfo GetFileInfo()
        {
            return FileExists() ? new FileInfo() : FileInfo.Empty;
        }

        public override IFileDictionary GetFiles()
        {
            FileDictionary files = new FileDictionary();
            foreach (Traverser child in this)
            {
                if (child.FileExists())
                {
                    files[child.GetName()] = child.GetFileInfo();
                }
            }
            return files;
        }

        public override Path.Component GetName()
        {
            return path.FileName;
        }

        public override Path GetPath()
        {
            return path;
        }
    }

    /// <summary>Passes on only the nodes below inner that the filter accepts.</summary>
    public class FilterTraverser : Traverser
    {
        private readonly Filter filter;
        private readonly Traverser inner;
        private readonly int depth;

        public FilterTraverser(Filter filter, Traverser inner)
            : this(filter, inner, 0)
        {
        }

        private FilterTraverser(Filter filter, Traverser inner, int depth)
        {
            this.filter = filter;
            this.inner = inner;
            this.depth = depth;
        }

        public override Traverser BaseTraverser
        {
            get { return inner.BaseTraverser; }
        }

        public override bool DirectoryExists()
        {
            return inner.DirectoryExists();
        }

        public override bool FileExists()
        {
            return inner.FileExists();
        }

        public override IEnumerator<Traverser> GetEnumerator()
        {
            foreach (Traverser child in inner)
            {
                if (filter.Accepts(child, depth + 1))
                {
                    yield return new FilterTraverser(filter, child, depth + 1);
                }
            }
        }

        public override FileInfo GetFileInfo()
        {
            return inner.GetFileInfo();
        }

        public override IFileDictionary GetFiles()
        {
            return inner.GetFiles();
        }

        public override Path.Component GetName()
        {
            return inner.GetName();
        }

        public override Path GetPath()
        {
            return inner.GetPath();
        }
    }

    /// <summary>A folder with nothing in it.</summary>
    public class EmptyTraverser : Traverser
    {
        public override Traverser BaseTraverser
        {
            get { return this; }
        }

        public override bool DirectoryExists()
        {
            return true;
        }

        public override bool FileExists()
        {
            return false;
        }

        public override IEnumerator<Traverser> GetEnumerator()
        {
            yield break;
        }

        public override FileInfo GetFileInfo()
        {
            return FileInfo.Empty;
        }

        public override IFileDictionary GetFiles()
        {
            return new FileDictionary();
        }

        public override Path.Component GetName()
        {
            return new Path.Component("");
        }

        public override Path GetPath()
        {
            return Path.Empty;
        }
    }

    /// <summary>Creates its traverser on first use and then hands every call to it.</summary>
    public abstract class NestedTraverser : Traverser, IDisposable
    {
        protected Traverser traverser;

        protected abstract void CreateTraverser();

        private Traverser Inner
        {
            get
            {
                if (traverser == null)
                {
                    CreateTraverser();
                }
                return traverser;
            }
        }

        public virtual void Dispose()
        {
            IDisposable disposable = traverser as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            traverser = null;
        }

        public override Traverser BaseTraverser
        {
            get { return Inner.BaseTraverser; }
        }

        public override bool DirectoryExists()
        {
            return Inner.DirectoryExists();
        }

        public override bool FileExists()
        {
            return Inner.FileExists();
        }

        public override IEnumerator<Traverser> GetEnumerator()
        {
            return Inner.GetEnumerator();
        }

        public override FileInfo GetFileInfo()
        {
            return Inner.GetFileInfo();
        }

        public override IFileDictionary GetFiles()
        {
            return Inner.GetFiles();
        }

        public override Path.Component GetName()
        {
            return Inner.GetName();
        }

        public override Path GetPath()
        {
            return Inner.GetPath();
        }
    }

    public abstract class Filter
    {
        /// <summary>depth is 1 for the nodes right below the traverser that was filtered.</summary>
        public abstract bool Accepts(Traverser node, int depth);
    }

    public class DepthBoundedFilter : Filter
    {
        private readonly int maxDepth;

        public DepthBoundedFilter(int depth)
        {
            maxDepth = depth;
        }

        public override bool Accepts(Traverser node, int depth)
        {
            return depth <= maxDepth;
        }
    }

    /// <summary>Files (or, by applicability, folders) must match the wildcard by name; the
    /// others are passed, so the search goes on below folders.</summary>
    public class FilePathFilterWildcard : Filter
    {
        private readonly Regex pattern;
        private readonly Applicability applicability;

        public FilePathFilterWildcard(string wildcard)
            : this(wildcard, true, Applicability.Files)
        {
        }

        internal FilePathFilterWildcard(string wildcard, bool ignoreCase, Applicability applicability)
        {
            pattern = new Regex("^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            this.applicability = applicability;
        }

        public override bool Accepts(Traverser node, int depth)
        {
            return node.FileExists() != (applicability == Applicability.Files) || pattern.IsMatch(node.GetName().Name);
        }
    }

    public class IgnoreReparsePointsFilter : Filter
    {
        public override bool Accepts(Traverser node, int depth)
        {
            string real = HostMachine.Resolve(node.GetPath().LogicalPath);
            return !(File.Exists(real) || Directory.Exists(real)) || (File.GetAttributes(real) & FileAttributes.ReparsePoint) == 0;
        }
    }

    public enum Applicability
    {
        Files
    }

    /// <summary>Selects by name the files or folders that the applicability names; a name is
    /// one path component, so the separator never occurs in it.</summary>
    public class WildcardSelection
    {
        private readonly string wildcard;
        private readonly bool ignoreCase;
        private readonly Applicability applicability;

        public WildcardSelection(string wildcard, string separator, bool ignoreCase, Applicability applicability)
        {
            this.wildcard = wildcard;
            this.ignoreCase = ignoreCase;
            this.applicability = applicability;
        }

        public Filter Filter
        {
            get { return new FilePathFilterWildcard(wildcard, ignoreCase, applicability); }
        }
    }

    /// <summary>Whether a path lies on the maker's sparse storage, which no volume of this host is.</summary>
    public class SparseFilesystem
    {
        private static readonly SparseFilesystem instance = new SparseFilesystem();

        public static SparseFilesystem Instance
        {
            get { return instance; }
        }

        public bool IsSparseFilesystem(string path)
        {
            return false;
        }
    }
}
