/*
 * Stands in for a host volume whose details are not known yet and carries only the host VHD paths
 * to try. Reading the drive, logical path, volume id or name throws until the loaded flag is true.
 * ToString returns a fixed literal instead of throwing, so the placeholder can still be displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeVio.IO;
using WelmeVio.Settings;
using WelmeVio.Globalization;
using System.Runtime.Serialization;

namespace MountToolLib.Providers.VHD
{
    [Serializable]
    [ClassSetting(ClassSectionType.All)]
    public class DelayedHostDriveVolumeInfo:DriveVolumeInfo
    {
        [LocalizedSetting]
        private static string lsExObjectNotLoaded = "DelayedHostDriveVolumeInfo not loaded";
        [LocalizedSetting]
        private static string lsToStringLiteral = "<Hyper-V Host>";

        [Setting]
        private string[] hostVhds = null;
        [Setting]
        private bool loaded = false;

        static DelayedHostDriveVolumeInfo()
        {
            LocalizedSettings.Load(typeof(DelayedHostDriveVolumeInfo));
        }

        public override DriveLetter Drive
        {
            get
            {
                EnsureLoaded();

                return base.Drive;
            }
        }

        public override string LogicalPath
        {
            get
            {
                EnsureLoaded();

                return base.LogicalPath;
            }
        }

        public override Guid VolumeID
        {
            get
            {
                EnsureLoaded();

                return base.VolumeID;
            }
        }

        public override string VolumeName
        {
            get
            {
                EnsureLoaded();

                return base.VolumeName;
            }
        }

        /// <summary>
        /// Returns the stored array itself, so callers see and can change the same instance.
        /// </summary>
        public string[] VhdsToTry
        {
            get
            {
                return hostVhds;
            }
        }


        /// <summary>
        /// Copies the list into an array. The base fields stay at their defaults, so the volume id
        /// is Guid.Empty and DataIsComplete reports false for this object.
        /// </summary>
        public DelayedHostDriveVolumeInfo(List<string> hostVhds):base()
        {
            this.hostVhds = hostVhds.ToArray();
        }

        public DelayedHostDriveVolumeInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Accepts any drive list, so a drive-letter filter never excludes this placeholder.
        /// </summary>
        public override bool Matches(List<DriveLetter> driveList)
        {
            return true;
        }

        /// <summary>
        /// Guards every overridden property getter with the localized not-loaded message.
        /// </summary>
        private void EnsureLoaded()
        {
            if (!loaded)
            {
                throw new ApplicationException(lsExObjectNotLoaded);
            }
        }

        public override string ToString()
        {
            if (!loaded)
            {
                return lsToStringLiteral;
            }

            return base.ToString();
        }
    }
}
