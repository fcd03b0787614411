/*
 * Signals that a VHD holds dynamic volumes, as an InvalidVHDException with a fixed message. The
 * message is a static field marked as a localized setting; the static constructor calls
 * LocalizedSettings.Load for this type, and the runtime runs it before any constructor reads that
 * field.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.Globalization;

namespace MountToolLib
{

    [Serializable]
    public class UnsupportedDynamicVolumeInVhdException : InvalidVHDException
    {
        [LocalizedSetting]
        private static string lsUnsupportedDynamicVolumeInVHD = "The selected vhd contains dynamic volumes which are not supported";

        public UnsupportedDynamicVolumeInVhdException() : base(lsUnsupportedDynamicVolumeInVHD) { }
        public UnsupportedDynamicVolumeInVhdException(Exception innerException) : base(lsUnsupportedDynamicVolumeInVHD, innerException) { }
        public UnsupportedDynamicVolumeInVhdException( SerializationInfo info, StreamingContext context ) : base(info, context) { }
        
        static UnsupportedDynamicVolumeInVhdException()
        {
            LocalizedSettings.Load(typeof(UnsupportedDynamicVolumeInVhdException));
        }
    }
}
