/*
 * Identifies a disk by device id, controller number and drive number, with value equality over all
 * three.
 */
using System;

namespace MountToolLib.Providers.VHD
{
    [Serializable]
    public class DriveDeviceInfo
    {
        private string deviceID;
        private int controllerNumber;
        private int driveNumber;

        /// <summary>
        /// Controller and drive ids are expected as text such as "controller0" and "drive1", which
        /// give 0 and 1. Any other leftover text makes int.Parse throw.
        /// </summary>
        public DriveDeviceInfo(string DeviceID, string ControllerID, string DriveID)
        {
            deviceID = DeviceID;
            controllerNumber = int.Parse(ControllerID.Replace("controller", ""));
            driveNumber = int.Parse(DriveID.Replace("drive", ""));
        }

        public string DeviceID { get { return deviceID; } set { deviceID = value; } }
        public int ControllerNumber { get { return controllerNumber; } set { controllerNumber = value; } }
        public int DriveNumber { get { return driveNumber; } set { driveNumber = value; } }

        public override bool Equals(object obj)
        {
            if (!(obj is DriveDeviceInfo))
            {
                return false;
            }

            DriveDeviceInfo other = obj as DriveDeviceInfo;

            return (other.ControllerNumber == ControllerNumber
                && other.DeviceID == DeviceID
                && other.DriveNumber == DriveNumber);
        }

        /// <summary>
        /// Hashes the same three fields that Equals compares, by way of ToString, so equal objects
        /// get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2}", DeviceID, ControllerNumber, DriveNumber);
        }

        /// <summary>
        /// Object.Equals treats two nulls as equal and one null as unequal before it calls Equals.
        /// </summary>
        public static bool operator ==(DriveDeviceInfo info1, DriveDeviceInfo info2)
        {
            return Object.Equals(info1, info2);
        }

        public static bool operator !=(DriveDeviceInfo info1, DriveDeviceInfo info2)
        {
            return !Object.Equals(info1, info2);
        }
    }
}
