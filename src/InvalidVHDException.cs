/*
 * Defines a serializable application exception for an invalid VHD, built from a message, an
 * optional inner exception, or serialization data; the unsupported-format and dynamic-volume
 * exceptions derive from it.
 */
using System;
using System.Runtime.Serialization;

namespace MountToolLib
{

    [Serializable]
    public class InvalidVHDException : ApplicationException {
        public InvalidVHDException(string message) : base(message) { }
        public InvalidVHDException(string message, Exception inner) : base(message, inner) { }
        public InvalidVHDException(SerializationInfo information, StreamingContext context) : base(information, context) { }
    }
}
