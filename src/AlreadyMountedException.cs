/*
 * Exception that carries an IMountable in the read-only field ExistingMountable, which the
 * one-argument constructor sets; the serialization constructor leaves it null.
 */
namespace MountToolLib
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class AlreadyMountedException : ApplicationException
    {
        public readonly IMountable ExistingMountable;

        public AlreadyMountedException(IMountable existingMountable)
        {
            this.ExistingMountable = existingMountable;
        }

        public AlreadyMountedException(SerializationInfo information, StreamingContext context) : base(information, context)
        {
        }
    }
}
