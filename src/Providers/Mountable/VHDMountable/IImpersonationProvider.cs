/*
 * Declares the contract a virtual-disk backend fulfils, keyed by image file paths. A mount returns
 * an IDriveSpecifier describing the attached device. The other members create fixed, dynamic or
 * differencing images, read and merge parent chains, query size and mount state, and detach
 * images.
 */
namespace MountToolLib.Providers.Mountable.VHDMountable
{
    public interface IDriveSpecifier
    {
        string DriveDeviceID { get; }

        uint DeviceNumber { get; }
    }

    public interface IVHDAPI
    {
        bool IsVhdApiAvailable
        {
            get;
        }

        void APIUnmountVHD(string vhdToUnmount, bool force);

        /// <summary>
        /// The returned specifier carries both the device ID string and the numeric device number,
        /// so the caller gets both from one object after attaching.
        /// </summary>
        IDriveSpecifier APIMountVHD(string vhdToMount, bool readOnly);

        bool APIValidateVHD(string vhdToMount);

        void APIReconnectVHD(string childPath, string parentPath, bool force);

        void APIMergeVHD(string sourcePath, string destinationPath);

        string APIGetParentVHD(string childPath);

        void APICreateDifferencingVHD(string childVhd, string parentVhd);

        void APICreateFixedVHD(string filePath, ulong maxInternalSize);

        void APICreateDynamicVHD(string filePath, ulong maxInternalSize);

        bool APIIsMounted(string mountedVHD, bool disableLogging);

        ulong APIGetVHDSize(string vhdPath);

        bool SupportsVHD(string vhdPath);

        bool SupportsDifferencingToAVHD
        {
            get;
        }
    }

    /// <summary>
    /// A mountable virtual hard disk that can also create and attach disk images.
    /// </summary>
    public interface IVHDMountableCreator : IVHDMountableInfo, IVHDCreator
    {
    }
}
