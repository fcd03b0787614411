using WelmeVio.Traverser;

namespace MountToolLib.Mountables
{
    /// <summary>
    /// Specifies that we should do something for a GuestMountable that we don't know about
    /// </summary>
    public interface IGetMountedPathForHostFile
    {
        /// <summary>
        /// Maps a host file path to its path inside the mounted guest.
        /// </summary>
        string GetMountedPathForHostFile(string hostFilePath);
    }

    public interface IGuestMountableDrive : IMountableDrive
    {
        Path[] VirtualDisks { get; }
    }

    /*
     * Some MountableVMs only have paths to the (read-only) vhds themselves.  We want to expose an interface
     * to temporarily access contents of these VHDs; for example, for ToolSnap's scripting.
     */
    public interface IGuestMountableDriveInBackup : IGuestMountableDrive
    {
        /// <summary>
        /// Tells the guest mountable to expose any files it needs while in the backup media.
        /// </summary>
        Path[] BeginAccessInBackup(bool extractAllVirtualDisks, Path pathExtractTo, bool keepExtractedFiles);

        /// <summary>
        /// Tells the guest mountable to stop exposing files.
        /// </summary>
        void EndAccessInBackup();
    }
}
