/*
 * Tests of backup discovery. Each test that touches disk writes one or more backup folders through
 * TestHost under its own new root. It then runs the shared UI service's GetAvailableBackups, or
 * the VHD component finder directly, and checks what comes back: machines, drives, guests,
 * corrupted entries and the not-checked count. Search wraps the service so most tests vary only
 * the folder and the snapshot types. No state is shared between tests beyond what TestHost keeps,
 * and a fresh root per test keeps one test's backups out of another's search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MountToolLib.Providers.VHD;
using MountToolLib.Services;
using WelmeVio.IO;
using Xunit;

namespace MountToolLib.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Uses MountToolConfiguration.UIInstance, the same service the UI works through, and hands
        /// its two out values straight back to the caller.
        /// </summary>
        private static List<IBackupInformation> Search(string folder, SnapshotTypes types, out int notChecked, out Dictionary<IBackupLocationProperties, Exception> corrupted)
        {
            return MountToolConfiguration.UIInstance.GetAvailableBackups(folder, types, out notChecked, out corrupted);
        }

        [Fact]
        public void ListsTheMachineItsDriveAndItsGuest()
        {
            string root = TestHost.NewFolder();
            Guid volume = Guid.NewGuid();
            // Makes a backup of machine PC1 with one volume image named after the volume GUID.
            string backup = TestHost.WriteBackup(root, "PC1", volume);
            // The Hyper-V writer entry adds guest VM1, whose disk VM1.vhd lies in C:\VMs\VM1, so
            // the machine should list one guest next to its drive.
            TestHost.WriteHyperVWriter(backup, "AAAAAAAA-0000-0000-0000-000000000001", "VM1", @"C:\VMs\VM1", "VM1.vhd");

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            List<IBackupInformation> backups = Search(root, SnapshotTypes.All, out notChecked, out corrupted);

            IBackupInformation machine = Assert.Single(backups);
            Assert.Equal("PC1", machine.OriginalMachineName);
            IMountableDrive drive = Assert.Single(machine.AvailableDrives);
            Assert.Equal("C: (OS)", drive.OriginalSourceString);
            // The image path is the backup folder plus "<volume guid>.vhd"; backslashes are turned
            // into '/' so the comparison holds where Path.Combine joins with '/'.
            Assert.Equal(Path.Combine(backup, volume + ".vhd"), drive.SourcePath.Replace('\\', '/'));
            IBackupInformation guest = Assert.Single(machine.AvailableGuests);
            // A guest's display name is "<guest> on <host machine>", here "VM1 on PC1".
            Assert.Equal("VM1 on PC1", guest.ToString());
            Assert.Equal("VM1.vhd", Assert.Single(guest.AvailableDrives).OriginalSourceString);
            // A well-formed backup leaves nothing in corrupted and nothing counted as not checked.
            Assert.Empty(corrupted);
            Assert.Equal(0, notChecked);
        }

        [Fact]
        public void AComponentsFileThatIsNotBackupComponentsMarksTheBackupCorrupted()
        {
            string root = TestHost.NewFolder();
            string backup = TestHost.WriteBackup(root, "PC1", Guid.NewGuid());
            // Replaces the components file with XML whose root is not the expected element; the
            // backup must drop out of the list and show up in corrupted, keyed by PC1.
            File.WriteAllText(Path.Combine(backup, "a_Components.xml"), "<Other/>");

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            List<IBackupInformation> backups = Search(root, SnapshotTypes.All, out notChecked, out corrupted);

            Assert.Empty(backups);
            Assert.Equal("PC1", Assert.Single(corrupted).Key.OriginatingMachine);
        }

        [Fact]
        public void AsrComponentsWithoutAsrSifMetadataArePassedOver()
        {
            string root = TestHost.NewFolder();
            string backup = TestHost.WriteBackup(root, "PC1", Guid.NewGuid());
            string components = Path.Combine(backup, "a_Components.xml");
            // Puts two components ahead of ASR: one with no metadata element, and one whose
            // metadata is "x" rather than ASR SIF content. Both must be passed over, leaving the
            // machine listed with only its C: drive.
            File.WriteAllText(components, File.ReadAllText(components).Replace("<COMPONENT componentName=\"ASR\"",
                "<COMPONENT componentName=\"none\"/><COMPONENT componentName=\"short\"><BACKUP_METADATA metadata=\"x\"/></COMPONENT><COMPONENT componentName=\"ASR\""));

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            IBackupInformation machine = Assert.Single(Search(root, SnapshotTypes.All, out notChecked, out corrupted));

            Assert.Equal("C: (OS)", Assert.Single(machine.AvailableDrives).OriginalSourceString);
        }

        [Fact]
        public void ComponentMetadataWithoutADriveLetterOrAsrSifIsPassedOver()
        {
            string root = TestHost.NewFolder();
            Guid reserved = Guid.NewGuid();
            string backup = TestHost.WriteBackup(root, "PC1", Guid.NewGuid());
            // Gives the extra volume a real image file, so that only its empty DosPath can keep it
            // out of the drive list.
            File.WriteAllText(Path.Combine(backup, reserved + ".vhd"), "image");
            string components = Path.Combine(backup, "a_Components.xml");
            // Adds an empty BACKUP_METADATA ahead of the real one, and a fixed volume labelled
            // Reserved with an empty DosPath, inside the escaped XML.
            File.WriteAllText(components, File.ReadAllText(components)
                .Replace("<BACKUP_METADATA", "<BACKUP_METADATA metadata=\"\"/><BACKUP_METADATA")
                .Replace("&lt;/FixedVolumes&gt;", "&lt;VolumeName VolumeGuid=&quot;\\\\?\\Volume{" + reserved + "}\\&quot; DosPath=&quot;&quot; Label=&quot;Reserved&quot;/&gt;&lt;/FixedVolumes&gt;"));

            // Calls the XML component finder directly for machine PC1, without the UI service in
            // between.
            VHDBackupInformation found = VHDBackupInformation_XMLComponent.Find("PC1", root).Single();

            Assert.Equal(new[] { "C: (OS)" }, found.Drives.Select(d => d.ToString()));
        }

        [Fact]
        public void NullRestorePointsSortAsEqualAndAnEmptyVolumeGuidTakesTheOneFoundLater()
        {
            // Two null restore points compare as equal (0) rather than throwing.
            Assert.Equal(0, new BackupLocationPropertiesComparer().Compare(null, null));

            Guid volume = Guid.NewGuid();
            DriveVolumeInfo info = new DriveVolumeInfo(new DriveLetter('C'), "OS", Guid.Empty, "a.vhd");
            // Combining a drive whose VolumeID is Guid.Empty with a second entry for the same
            // letter, label and image takes that entry's GUID.
            info.CombineInformation(new DriveVolumeInfo(new DriveLetter('C'), "OS", volume, "a.vhd"));
            Assert.Equal(volume, info.VolumeID);
        }

        [Fact]
        public void SnapshotTypesSelectHyperVHostsOrOtherMachines()
        {
            string root = TestHost.NewFolder();
            TestHost.WriteBackup(root, "PLAIN", Guid.NewGuid());
            string host = TestHost.WriteBackup(root, "HOST", Guid.NewGuid());
            // PLAIN has no Hyper-V writer entry and HOST has one for VM2. HyperV should therefore
            // pick only HOST, NonHyperV only PLAIN, and None nothing.
            TestHost.WriteHyperVWriter(host, "AAAAAAAA-0000-0000-0000-000000000002", "VM2", @"C:\VMs", "VM2.vhd");

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            Assert.Equal(new[] { "HOST" }, Search(root, SnapshotTypes.HyperV, out notChecked, out corrupted).Select(b => b.OriginalMachineName));
            Assert.Equal(new[] { "PLAIN" }, Search(root, SnapshotTypes.NonHyperV, out notChecked, out corrupted).Select(b => b.OriginalMachineName));
            Assert.Empty(Search(root, SnapshotTypes.None, out notChecked, out corrupted));
        }

        [Fact]
        public void MaxRestorePointsKeepsTheNewestAndCountsTheRestAsNotChecked()
        {
            string root = TestHost.NewFolder();
            TestHost.WriteBackup(root, "OLD", Guid.NewGuid());
            // Different creation times on the two machine folders make NEW the newer restore
            // point.
            Directory.SetCreationTime(Path.Combine(root, "WindowsImageBackup", "OLD"), new DateTime(2020, 1, 1));
            TestHost.WriteBackup(root, "NEW", Guid.NewGuid());
            Directory.SetCreationTime(Path.Combine(root, "WindowsImageBackup", "NEW"), new DateTime(2024, 1, 1));
            MountToolUIServiceUsingSystemBackupInformation service = new MountToolUIServiceUsingSystemBackupInformation(false, false);
            // A limit of one restore point per search.
            service.MaxRestorePoints = 1;

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            // The search starts inside NEW's machine folder rather than at the root; the one
            // restore point left over by the limit is reported through notChecked.
            List<IBackupInformation> backups = service.GetAvailableBackups(Path.Combine(root, "WindowsImageBackup", "NEW"), SnapshotTypes.All, out notChecked, out corrupted);

            Assert.Equal("NEW", Assert.Single(backups).OriginalMachineName);
            Assert.Equal(1, notChecked);
        }
    }
}
