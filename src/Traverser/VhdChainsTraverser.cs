/*
 * Groups the VHD chains of one guest under a node named after the guest. The constructor creates a
 * guest folder under the temporary mount path and builds one VhdAllPartitionsTraverser for each
 * non-empty chain, using only the first path of the chain and always skipping reparse points;
 * empty chains are dropped. The children use the guest folder as their mount root and mount lazily
 * when enumerated. ToArray builds the children once, so every enumeration and Dispose see the same
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeVio.Functional;
using WelmeVio.Preferences;
using WelmeVio.Replicator;
using WelmeVio.Traverser;
using MountToolLib.Providers.Mountable;

namespace MountToolLib.Traverser
{
    public class VhdChainsTraverser : WelmeVio.Traverser.Traverser, IDisposable
    {
        private readonly string name;
        private IEnumerable<VhdAllPartitionsTraverser> traversers;
        private readonly Path guestMountPath;

        public VhdChainsTraverser(string guestName, Path[][] vhdChains, bool readOnly)
        {
            name = guestName;

            var tempMountPath = BaseMountable.GetTempMountPath(BasicPreferences.GetInstance().TempPath, "");
            guestMountPath = Path.FromString(tempMountPath) / (Path.Component)name;
            // The guest folder is created in the constructor, before any child mounts; Dispose
            // later removes its parent folder.
            System.IO.Directory.CreateDirectory(guestMountPath.LogicalPath);
            
            traversers =
                (from vdc in vhdChains where vdc.Length > 0 select new VhdAllPartitionsTraverser(vdc[0], readOnly, guestMountPath, true)).ToArray();
        }

        public override Path GetPath()
        {
            // The node has no location of its own, so it reports an empty path.
            return Path.Empty;
        }

        public override Path.Component GetName()
        {
            return (Path.Component)name;
        }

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

        public override IEnumerator<WelmeVio.Traverser.Traverser> GetEnumerator()
        {
            return traversers.GetEnumerator();
        }

        public override WelmeVio.Traverser.Traverser BaseTraverser { get { return this; } }

        /// <summary>
        /// Disposes the children first, which unmounts their volumes, and only then removes the
        /// temporary folder that holds the guest folder. Folder removal errors are ignored.
        /// </summary>
        public void Dispose()
        {
            traversers.DisposeAll();
            try
            {
                DirectoryRemover.RemoveDirectory(guestMountPath.Parent);
            }
            catch
            {
            }
        }
    }
}
