/*
 * Serializable application exception for VHD mounting failures, built from a message, an optional
 * inner exception, or serialization data.
 */
using System;
using System.Runtime.Serialization;


namespace MountToolLib
{

    [Serializable]
    public class VHDMountingException : ApplicationException
    {
        public VHDMountingException( string message ) : base(message) { }
        public VHDMountingException( string message, Exception inner ) : base( message, inner ) { }
        public VHDMountingException( SerializationInfo information, StreamingContext context ) : base( information, context ) { }
    }
}
