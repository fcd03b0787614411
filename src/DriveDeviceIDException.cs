/*
 * Exception derived from VHDMountingException, created either from a message alone or from a
 * message together with the exception that caused it.
 */
namespace MountToolLib
{
    using System;

    [Serializable]
    public class DriveDeviceIDException : VHDMountingException
    {
        public DriveDeviceIDException(string msg) : base(msg)
        {
        }

        public DriveDeviceIDException(string msg, Exception innerException) : base(msg, innerException)
        {
        }
    }
}
