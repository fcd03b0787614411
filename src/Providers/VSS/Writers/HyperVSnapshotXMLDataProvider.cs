/*
 * Loads a Hyper-V snapshot XML file and converts it into SnapshotBackupInformation.
 * LoadHyperVSnapshotXMLFile must run first, because every GetBackupInformation overload parses the
 * stored document. The overload taking BackupComponentData keeps it in a field. Later calls given
 * no guest data look up the machine's guest component there by global ID, and use it to map
 * renamed disk paths back through FixIfRenamed.
 */
using System;
using System.Xml;
using MountToolLib.Providers.VHD;
using MountToolLib.Providers.GuestSnapshot;
using WelmeVio.Traverser;

namespace MountToolLib.Providers.VSS.Writers
{
    public class HyperVSnapshotXMLDataProvider
    {
        private XmlDocument xmlData;
        /// <summary>
        /// Remains set after the BackupComponentData overload returns, so the parameterless
        /// overload also uses it on later calls.
        /// </summary>
        private BackupComponentData backupComponentData;

        public void LoadHyperVSnapshotXMLFile(string FilePath)
        {
            this.xmlData = VHDBackupHelper.GetXMLDocument(FilePath);            
        }

        public SnapshotBackupInformation GetBackupInformation()
        {
            return this.GetBackupInformation((GuestComponentData)null);
        }

        public SnapshotBackupInformation GetBackupInformation(BackupComponentData componentData)
        {
            this.backupComponentData = componentData;
            return GetBackupInformation((GuestComponentData)null);
        }

        public SnapshotBackupInformation GetBackupInformation(GuestComponentData guestComponentData)
        {
            SnapshotBackupInformation snapshotInformation = new SnapshotBackupInformation();
            var dataParser = new HyperVSnapshotXMLDataParser();
            HyperVSnapshotXMLData dataContainer = (HyperVSnapshotXMLData)dataParser.GetXMLDataFromXMLDocument(this.xmlData);

            snapshotInformation.MachineName = dataContainer.Name;
            snapshotInformation.MachineGUID = dataContainer.GlobalID;
            snapshotInformation.ParentID = dataContainer.ParentInstanceID;
            // The state change time is text holding a tick count; long.Parse throws if it is null
            // or not a whole number.
            snapshotInformation.TimeStampTicks = long.Parse(dataContainer.LastStateChangeTime);
            
            // Guest data passed in takes precedence; otherwise it is looked up by the machine
            // GUID, but only when component data was supplied earlier.
            if(guestComponentData == null && this.backupComponentData != null)
            {
                guestComponentData = this.backupComponentData.GetGuestComponentData(snapshotInformation.MachineGUID);
            }
            foreach (var info in dataContainer.Devices)
            {
                var deviceInfo = new DriveDeviceInfo(info.Guid, info.Controller, info.Drive);
                // Assume that the path is correct.
                var basePath = Path.FromString(info.PathName);
                if (guestComponentData != null)
                {
                    // But if there is a GUEST_COMPONENT then it might have been renamed so find the original.
                    basePath = guestComponentData.FixIfRenamed(basePath);
                }
                var driveInfo = new GuestSnapshotDriveInfo(basePath.LogicalPath, deviceInfo);
                snapshotInformation.Add(driveInfo);
            }
            return snapshotInformation;
        }
    }
}
