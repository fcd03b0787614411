/*
 * Holds what is read from a Hyper-V snapshot XML. The machine's global ID, name, logical ID,
 * parent instance ID and last state change time are kept as raw strings. The parser adds one
 * DeviceGuid for each VHD-typed drive with a pathname that it finds in the configuration.
 */
using System;
using System.Collections.Generic;

namespace MountToolLib.Providers.VSS.Writers
{
    public class HyperVSnapshotXMLData
    {
        private string globalID;
        private string name;
        private string logicalID;
        private string parentInstanceID;
        private string lastStateChangeTime;

        public List<DeviceGuid> Devices
        {
            get { return this.devices; }
            set { this.devices = value; }
        }
        private List<DeviceGuid> devices = new List<DeviceGuid>();

        public string GlobalID
        {
            get { return globalID; }
            set { globalID = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string LogicalID
        {
            get { return logicalID; }
            set { logicalID = value; }
        }

        public string ParentInstanceID
        {
            get { return parentInstanceID; }
            set { parentInstanceID = value; }
        }

        /// <summary>
        /// Kept as text here; HyperVSnapshotXMLDataProvider turns it into ticks with long.Parse.
        /// </summary>
        public string LastStateChangeTime
        {
            get { return lastStateChangeTime; }
            set { lastStateChangeTime = value; }
        }
    }

    public class DeviceGuid
    {
        public string Guid;
        public string Controller;
        public string Drive;
        public string PathName;
        public string Type;

        /// <summary>
        /// Type is always "VHD", since that is the only drive type the parser keeps.
        /// </summary>
        public DeviceGuid(string Guid, string Controller, string Drive, string PathName)
        {
            this.Guid       = Guid;
            this.Controller = Controller;
            this.Drive      = Drive;
            this.PathName   = PathName;
            this.Type = "VHD";
        }
    }
}
