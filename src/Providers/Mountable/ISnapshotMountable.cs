using System;
using System.Linq;
using WelmeVio.IO;

namespace MountToolLib.Providers.Mountable
{
    /// <summary>
    /// These are increasing stages of a mount, from nothing to fully mounted.
    /// </summary>
    public enum MountStatusIs
    {
        NotMounted,
        Started,
        PathExists,
        PathHasContents,
        Mounted
    };

    /// <summary>
    /// Represents a copy on write mountable that, if unmounted with commit changes = false, will not actually commit changes to the mountable source media.
    /// </summary>
    public interface ISnapshotMountable : IMountable
    {
        /// <summary>
        /// Provides a unique identifier for this snapshot, if it has one.  Otherwise returns Guid.Empty.
        /// </summary>
        Guid SnapshotGuid { get; }

        /// <summary>
        /// Returns the root path of the snapshot - in some cases the exposed path, in some cases the path that the mountable sits on
        /// </summary>
        string SnapshotRoot { get; }

        /// <summary>
        /// Returns the path that the client is able to access.  Usually the same as GetSnapshotRoot(), but may not be the same for some variants.
        /// </summary>
        /// <returns></returns>
        string GetClientAccessiblePath();

        /// <summary>
        /// Returns true if the client will be able to access the snapshot without requiring MountTool to do anything for it.
        /// </summary>
        bool IsClientAccessible { get; }

        /// <summary>
        /// Gets the engine to take care of the snapshot.
        /// </summary>
        void MountSnapshot();

        /// <summary>
        /// Given a path from the snapshot media (as it was found in the snapshot question), convert it to a path that can be used by 
        /// the client.  For snapshot providers that can't handle snapshots, simply return the value passed.
        /// </summary>
        /// <param name="fromPath"></param>
        string TranslatePath(string fromPath);

        /// <summary>
        /// Given an actual path in the snapshot clone, strips off all but the relative path to the root of the snapshot.
        /// </summary>
        /// <param name="snapshotPath"></param>
        string GetRelativePathFromSnapshotRoot(string snapshotPath);

        /// <summary>
        /// Returns true if the passed path is located in the media that was snapshotted (as opposed to a child or related media that is not protected by the snapshot).
        /// </summary>
        /// <param name="path"></param>
        bool IsSnapshotPath(string path);

        
        string GetSnapshotRoot(string path);
    }
}
