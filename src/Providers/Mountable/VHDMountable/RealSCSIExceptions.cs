/*
 * Defines the exception types raised around VHD handling. RealSCSIException and MSAPIException
 * format a numeric error code into their message, and SANPolicyOfflineException fixes that code to
 * the offline-policy value. The InvalidVHDException subclasses describe images that cannot be
 * used. Every type except NonNTFSVHDException and MSAPIException has a serialization constructor
 * that passes info and context to its base.
 */
using System;
using System.Runtime.Serialization;

using RealimgTiny;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
    [Serializable]
    public class RealSCSIGetMountedDiskInfoException : Exception
    {
        public RealSCSIGetMountedDiskInfoException() { }

        public RealSCSIGetMountedDiskInfoException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class SparseFileSystemException : InvalidVHDException
    {
        private string sparsePath;
        private string tipPath;

        public override string Message
        {
            get
            {
                // When the tip and sparse paths are equal, only one is printed; otherwise the
                // message reads e.g. "Sparse file system when accessing C:\tip.vhd ->
                // C:\base.vhd".
                if (tipPath == sparsePath) return String.Format("Sparse file system when accessing {0}", sparsePath);
                else return String.Format("Sparse file system when accessing {0} -> {1}", tipPath, sparsePath);
            }
        }

        public SparseFileSystemException(string tipPath, string sparsePath, Exception inner) :
            base("Sparse file system", inner)
        {
            this.sparsePath = sparsePath;
            this.tipPath = tipPath;
        }

        public SparseFileSystemException(SerializationInfo information, StreamingContext context) : base(information, context) { }
    }

    [Serializable]
    public class SANPolicyOfflineException : RealSCSIException
    {
        /// <summary>
        /// Carries a fixed message with ERROR_RI_OFFLINE_POLICY as its code; RealSCSIAPI.MountVHD
        /// catches this type to retry the mount with a different third argument.
        /// </summary>
        public SANPolicyOfflineException() :
            base("SAN Policy is OFFLINE", (uint)RealimgTinyErrors.ERROR_RI_OFFLINE_POLICY) { }
        public SANPolicyOfflineException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class NonNTFSVHDException : InvalidVHDException
    {
        public NonNTFSVHDException(string message) : base(message){ }
        public NonNTFSVHDException(string message, Exception inner) : base(message, inner) { }
    }

    [Serializable]
    public class MSAPIException : ApplicationException
    {
        public readonly uint ErrorCode;
        public readonly string ErrorDescription;

        /// <summary>
        /// For ("Attach failed", 5, "Access denied") the message becomes "Attach failed. Error#5 -
        /// Access denied".
        /// </summary>
        public MSAPIException(string message, uint errorCode, string errorDescription) :
            base(String.Format("{0}. Error#{1} - {2}", message, errorCode, errorDescription))
        {
            this.ErrorCode = errorCode;
            this.ErrorDescription = errorDescription;
        }

        public MSAPIException(string message, Exception innerException) :
            base(message, innerException)
        {
            // Without a native code, the error is recorded as ReturnCode.Unknown with an empty
            // description.
            this.ErrorCode = (uint)ReturnCode.Unknown;
            this.ErrorDescription = "";
        }
    }

    [Serializable]
    public class RealSCSIException : ApplicationException
    {
        public readonly uint ErrorCode;

        /// <summary>
        /// The message appends the code and the text that RealimgTinyErrors.GetErrorString returns
        /// for it after casting the code to int; e.g. ("Mount", 3) gives "Mount. Error#3 ("
        /// followed by that text and ")".
        /// </summary>
        public RealSCSIException(string message, uint errorCode) :
            base(
                String.Format(
                    "{0}. Error#{1} ({2})", message, errorCode, RealimgTinyErrors.GetErrorString((int) errorCode)))
        {
            this.ErrorCode = errorCode;
        }
        public RealSCSIException(string message, Exception innerException) :
            base(message, innerException)
        {
            // Wrapped failures always carry ERROR_RI_UNSUCCESSFUL.
            this.ErrorCode = (uint)RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL;
        }

        public RealSCSIException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
