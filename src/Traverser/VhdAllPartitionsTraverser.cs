/*
 * Exposes every volume of one VHD as child traversers beneath a single directory node.
 * Construction only stores arguments; the first enumeration evaluates the Lazy, whose
 * GetTraversers iterator mounts the VHD through a differencing disk, creates
 * mountRootPath/<name>/VolumeN folders, mounts each volume into one and yields a filesystem
 * traverser for each volume that mounted. The Lazy caches the iterator, not its results, so each
 * later enumeration reruns it and skips the mounting already done. Dispose undoes the work
 * according to the vhdMounted and partitionsMounted flags that the iterator set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeVio.Functional;
using WelmeVio.Replicator;
using WelmeVio.Traverser;
using WelmeVio.Logging;

namespace MountToolLib.Traverser
{
    public class VhdAllPartitionsTraverser : WelmeVio.Traverser.Traverser, IDisposable
    {
        private readonly Path vhdPath;
        private readonly Lazy<IEnumerable<WelmeVio.Traverser.Traverser>> traversers;
        private IVHDMountable vhdMountable;
        private IMountablePartition[] volumes;
        private bool vhdMounted= false;
        private bool partitionsMounted = false;
        private readonly Path mountRootPath;
        private Maybe<Path> vhdMountRootPath;

        public VhdAllPartitionsTraverser(Path vhdPath, bool readOnly, Path mountRootPath, bool skipReparsePoints)
        {
            this.vhdPath = vhdPath;
            this.mountRootPath = mountRootPath;
            this.traversers = new Lazy<IEnumerable<WelmeVio.Traverser.Traverser>>(() => GetTraversers(vhdPath, readOnly, skipReparsePoints));
        }

        public override Path GetPath()
        {
            // vhdMountRootPath gets a value only once volumes start being mounted; before that the
            // node reports the VHD file path.
            foreach (var p in vhdMountRootPath)
                return p;
            return vhdPath;
        }

        public override Path.Component GetName()
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(vhdPath.FileName.Name);

            // Strip GUID from .vhd file name
            int guidPos = name.LastIndexOf('_') + 1;
            // With no underscore, LastIndexOf gives -1, guidPos is 0 and the name is kept. For
            // "Server_" followed by a valid GUID the suffix parses and the result is "Server"; for
            // "a_b" the suffix fails to parse and the name is unchanged.
            Guid guid = Guid.Empty;
            if (guidPos > 0 && Guid.TryParse(name.Substring(guidPos), out guid))
                name = name.Substring(0, guidPos - 1);

            return new Path.Component(name);
        }

        /// <summary>
        /// The node acts as a directory whose only content is the per-volume child traversers; it
        /// has no files of its own.
        /// </summary>
        public override bool DirectoryExists()
        {
            return true;
        }

        public override bool FileExists()
        {
            return false;
        }

        public override FileInfo GetFileInfo()
        {
            return FileInfo.Empty;
        }

        public override IFileDictionary GetFiles()
        {
            return new FileDictionary();
        }

        /// <summary>
        /// Evaluating the Lazy here means the first enumeration does the mounting.
        /// </summary>
        public override IEnumerator<WelmeVio.Traverser.Traverser> GetEnumerator()
        {
            return traversers.Value.GetEnumerator();
        }

        public override WelmeVio.Traverser.Traverser BaseTraverser { get { return this; } }

        public void Dispose()
        {
            // partitionsMounted is set only after a volume mounts successfully. Child traversers
            // are disposed before their volumes are unmounted, and the folder is removed last,
            // with removal errors ignored.
            if (partitionsMounted)
            {
                traversers.Value.SafeCast<IDisposable>().DisposeAll();
                if (volumes != null)
                    volumes.ForAll(v => v.Unmount(true));
                foreach (var rootPath in vhdMountRootPath)
                {
                    try
                    {
                        DirectoryRemover.RemoveDirectory(rootPath);
                    }
                    catch
                    {
                    }
                }
            }

            if (vhdMounted && vhdMountable != null)
                vhdMountable.Unmount(true);
        }

        private IEnumerable<WelmeVio.Traverser.Traverser> GetTraversers(Path vhdPath, bool readOnly, bool skipReparsePoints)
        {
            // Make sure VHD is mounted
            if (!vhdMounted)
            {
                try
                {
                    vhdMountable = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
                    vhdMountable.SourcePath = vhdPath.LogicalPath;
                    vhdMountable.MountViaDifferencingVhd = true;
                    // Mount runs before vhdMounted is set, so a failed mount leaves the flag false
                    // and Dispose does not try to unmount.
                    vhdMountable.Mount(readOnly, true);
                    vhdMounted = true;
                    volumes = vhdMountable.GetMountableVolumes();
                }
                catch (Exception ex)
                {
                    EventLog.LogError(this, ErrorLevel.Error, "", "GetTraversers", ex, string.Format("Could not get mountable volumes. VHD path: {0}", vhdPath));
                    // The failure is logged and the sequence ends with no children.
                    yield break;
                }
            }

            if (!partitionsMounted)
            {
                // Dividing paths yields a Maybe; when it holds no value the loop body never runs
                // and nothing is yielded.
                vhdMountRootPath = mountRootPath / GetName();
                foreach (var rootPath in vhdMountRootPath)
                {
                    System.IO.Directory.CreateDirectory(rootPath.LogicalPath);
                    var volNum = 1;
                    // If GetMountableVolumes returned null, one empty traverser is yielded instead
                    // of per-volume children.
                    if (volumes == null)
                        yield return new EmptyTraverser();
                    else
                        foreach (var volume in volumes)
                        {
                            try
                            {
                                // volNum advances before the mount attempt, so a failed volume
                                // still uses its number: if Volume1 fails, the next volume is
                                // exposed at Volume2.
                                var volumeExposedPath = rootPath / (Path.Component)string.Format("Volume{0}", volNum++);
                                System.IO.Directory.CreateDirectory(volumeExposedPath.LogicalPath);
                                volume.ExposedPath = volumeExposedPath.LogicalPath;
                                volume.Mount(readOnly, true);
                                partitionsMounted = true;
                            }
                            catch (Exception ex)
                            {
                                EventLog.LogError(this, ErrorLevel.Error, "", "GetTraversers", ex, string.Format("Could not mount volume. VHD path: {0}, volume name: {1}", vhdPath, volume.VolumeName));
                                continue;
                            }

                            yield return GetTraverser(Path.FromString(volume.ExposedPath), skipReparsePoints);
                        }
                }
            }
            else
                foreach (var volume in volumes.Where(v => v.IsMounted))
                {
                    yield return GetTraverser(Path.FromString(volume.ExposedPath), skipReparsePoints);
                }
        }

        private WelmeVio.Traverser.Traverser GetTraverser(Path volumeExposedPath, bool skipReparsePoints)
        {
            WelmeVio.Traverser.Traverser t = new FilesystemTraverser(volumeExposedPath);

            if (!skipReparsePoints)
                return t;

            return new FilterTraverser(new IgnoreReparsePointsFilter(), t);
        }
    }
}
