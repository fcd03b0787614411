/*
 * Exception derived from VHDMountingException with constructors for a message, a message with an
 * inner exception, and serialization, so it can be caught through that base type.
 */
namespace MountToolLib
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class IncompleteBackupOfGuestException : VHDMountingException
    {
        public IncompleteBackupOfGuestException(string message) : base(message)
        {
        }

        public IncompleteBackupOfGuestException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Invoked when the exception is deserialized; it hands the stored state to the base class
        /// unchanged.
        /// </summary>
        public IncompleteBackupOfGuestException(SerializationInfo information, StreamingContext context) : base(information, context)
        {
        }
    }
}
