/*
 * Holds a drive's device ID and device number, set once in the constructor and exposed read-only
 * through IDriveSpecifier.
 */
namespace MountToolLib.Providers.Mountable.VHDMountable
{
    public class DriveSpecifier : IDriveSpecifier
    {
        #region IDriveSpecifier Members

        private string deviceID;
        private uint deviceNumber;
        public string DriveDeviceID
        {
            get { return deviceID; }
        }

        public uint DeviceNumber
        {
            get { return deviceNumber; }
        }

        #endregion

        /// <summary>
        /// Stores both values as given, without checking them.
        /// </summary>
        public DriveSpecifier(string deviceID, uint deviceNumber)
        {
            this.deviceID = deviceID;
            this.deviceNumber = deviceNumber;
        }
    }
}
