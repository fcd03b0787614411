/*
 * Signals that a VHD has no formatted volumes, as an InvalidVHDException with a fixed message
 * taken from a static localized-setting field. The static constructor calls LocalizedSettings.Load
 * for this type, and the runtime runs it before any constructor reads that field.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.Globalization;

namespace MountToolLib
{

    [Serializable]
    public class UnsupportedFormatException : InvalidVHDException
    {
        [LocalizedSetting]
        private static string lsTheSelectedVhdDoesntContainAnyFormattedVolumes = "The selected vhd doesn't contain any formatted volumes";

        public UnsupportedFormatException() : base(lsTheSelectedVhdDoesntContainAnyFormattedVolumes) { }
        public UnsupportedFormatException(Exception innerException) : base(lsTheSelectedVhdDoesntContainAnyFormattedVolumes, innerException) { }
        public UnsupportedFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        
        static UnsupportedFormatException()
        {
            LocalizedSettings.Load(typeof(UnsupportedFormatException));
        }
    }
}
