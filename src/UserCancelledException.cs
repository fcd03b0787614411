/*
 * Serializable application exception with no message of its own, built without arguments or from
 * serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace MountToolLib
{

    [Serializable]
    public class UserCancelledException : ApplicationException {
        public UserCancelledException() { }
        public UserCancelledException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
