/*
 * Pairs a drive's logical path and device info with the snapshot node it belongs to, and derives
 * parent and child drives by walking that node's tree and asking each neighbouring node for its
 * drive on the same device. The node is set separately through SetSnapshotNode, which must happen
 * before SnapshotChildren or SnapshotParent is read.
 */
using System;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.Collections.Generic;

using WelmeVio.IO;

using MountToolLib.Providers.VSS;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.GuestSnapshot
{
    [Serializable]
    public class GuestSnapshotDriveInfo
    {
        private string logicalPath;
        private DriveDeviceInfo deviceInfo;
        private GuestSnapshotNode snapshotNode;

        public string LogicalPath
        {
            get { return logicalPath; }
        }

        public DriveDeviceInfo DeviceInfo
        {
            get { return deviceInfo; }
        }

        public GuestSnapshotNode SnapshotNode
        {
            get { return snapshotNode; }
        }

        /// <summary>
        /// Child nodes with no drive for this device are skipped, so the array can be shorter than
        /// ChildNodes or empty.
        /// </summary>
        public GuestSnapshotDriveInfo[] SnapshotChildren
        {
            get
            {
                List<GuestSnapshotDriveInfo> results = new List<GuestSnapshotDriveInfo>();
                foreach (GuestSnapshotNode child in this.SnapshotNode.ChildNodes)
                {
                    GuestSnapshotDriveInfo childDrive = child.GetDriveVolumeInformationForDevice(this.DeviceInfo);
                    if (childDrive != null)
                    {
                        results.Add(childDrive);
                    }
                }
                return results.ToArray();
            }
        }


        public GuestSnapshotDriveInfo SnapshotParent
        {
            get
            {
                GuestSnapshotNode parentNode = SnapshotNode.ParentNode;
                // A root node yields null; so does a parent that has no drive for this device.
                return parentNode == null ? null : parentNode.GetDriveVolumeInformationForDevice(DeviceInfo);
            }
        }

        public GuestSnapshotDriveInfo(string logicalPath, DriveDeviceInfo deviceInfo)
        {
            this.logicalPath = logicalPath;
            this.deviceInfo = deviceInfo;
        }

        public void SetSnapshotNode(GuestSnapshotNode snapshotNode)
        {
            this.snapshotNode = snapshotNode;
        }
    }
}
