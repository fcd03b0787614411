/*
 * Exception derived from VHDMountingException, so handlers for that base type also receive it. It
 * offers constructors for a message, a message with an inner exception, and serialization.
 */
namespace MountToolLib
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class DriveNotCurrentlyInGuestException : VHDMountingException
    {
        public DriveNotCurrentlyInGuestException(string message) : base(message)
        {
        }

        public DriveNotCurrentlyInGuestException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Runs during deserialization and passes the stored state straight to the base class.
        /// </summary>
        public DriveNotCurrentlyInGuestException(SerializationInfo information, StreamingContext context) : base(information, context)
        {
        }
    }
}
