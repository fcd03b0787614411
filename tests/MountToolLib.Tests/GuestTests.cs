/*
 * Tests for mounting, checking and saving a Hyper-V guest's drive out of a host backup. GuestDrive
 * builds everything a test needs. It makes a host C: folder with the guest's VHD, and optionally a
 * checkpoint avhd and the configuration. It then makes a backup whose volume image copies that
 * folder, adds writer metadata naming the guest's files, and runs a HyperV search that must give
 * one host, one guest and one drive. The tests mount that drive at I: through the shared UI
 * service, read files through TestHost and unmount. Afterwards they check that I:'s folder is gone
 * and, in one test, that no image stays attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MountToolLib.Mountables;
using WelmeVio.IO;
using Xunit;
using Path = System.IO.Path;

namespace MountToolLib.Tests
{
    public class GuestTests
    {
        private const string Guest = "AAAAAAAA-0000-0000-0000-00000000000A";
        private const string Checkpoint = "BBBBBBBB-0000-0000-0000-00000000000B";
        private readonly string folder = TestHost.NewFolder();

        /// <summary>
        /// The one shared UI service that every test mounts and unmounts through.
        /// </summary>
        private static IMountToolUIService UI
        {
            get { return MountToolConfiguration.UIInstance; }
        }

        /// <summary>
        /// A host backup whose C: volume holds the guest VM1: its disk VM1.vhd and configuration,
        /// and with a checkpoint, VM1_checkpoint.avhd on top of VM1.vhd and the checkpoint's XML.
        /// Returns the guest's drive as listed. Without components, the backup's components file is
        /// unreadable and an empty image comes before the host's.
        /// </summary>
        private IMountableDrive GuestDrive(bool withCheckpoint, bool withConfiguration = true, bool withComponents = true)
        {
            string volumeC = Path.Combine(folder, "C");
            string vm = Path.Combine(volumeC, "VMs", "VM1");
            Directory.CreateDirectory(vm);
            DiskImages.Create(Path.Combine(vm, "VM1.vhd"), "GUEST", "guest.txt", "inside the guest");
            // Files are given as folder and name pairs for the writer metadata.
            List<string> files = new List<string> { @"C:\VMs\VM1", "VM1.vhd" };
            string currentDisk = @"C:\VMs\VM1\VM1.vhd";
            if (withCheckpoint)
            {
                // The checkpoint disk is a differencing child of VM1.vhd, and after.txt is written
                // only into the child; the file is therefore visible only through the whole chain.
                MountToolConfiguration.CreateVHDMountable(Guid.NewGuid()).CreateDifferencing(Path.Combine(vm, "VM1_checkpoint.avhd"), Path.Combine(vm, "VM1.vhd"));
                DiskImages.WriteFile(Path.Combine(vm, "VM1_checkpoint.avhd"), "after.txt", "written after the checkpoint");
                TestHost.WriteGuestConfiguration(Path.Combine(vm, "Snapshots", Checkpoint + ".xml"), Checkpoint, "Before", "", @"C:\VMs\VM1\VM1.vhd");
                files.AddRange(new[] { @"C:\VMs\VM1", "VM1_checkpoint.avhd", @"C:\VMs\VM1\Snapshots", Checkpoint + ".xml" });
                currentDisk = @"C:\VMs\VM1\VM1_checkpoint.avhd";
            }
            if (withConfiguration)
            {
                // The configuration names the current disk: the avhd when there is a checkpoint,
                // otherwise VM1.vhd.
                TestHost.WriteGuestConfiguration(Path.Combine(vm, Guest + ".xml"), Guest, "VM1", withCheckpoint ? Checkpoint : "", currentDisk);
                files.AddRange(new[] { @"C:\VMs\VM1", Guest + ".xml" });
            }
            Guid volume = Guid.NewGuid();
            string backup = TestHost.WriteBackup(Path.Combine(folder, "backups"), "HV1", volume);
            // The backup's volume image is filled from the C: folder tree, so the guest's VHD sits
            // inside the host image.
            DiskImages.CreateFrom(Path.Combine(backup, volume + ".vhd"), "HOST", volumeC);
            if (!withComponents)
            {
                File.WriteAllText(Path.Combine(backup, "a_Components.xml"), "not a components file");
                // With the components file unreadable, the search must still find the guest, which
                // is now on the host's second image.
                DiskImages.Create(Path.Combine(backup, Guid.Empty + ".vhd"), "DATA");
            }
            TestHost.WriteHyperVWriter(backup, Guest, "VM1", files.ToArray());

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            // Single requires exactly one host, and the next line exactly one guest with one
            // drive.
            IBackupInformation host = UI.GetAvailableBackups(Path.Combine(folder, "backups"), SnapshotTypes.HyperV, out notChecked, out corrupted).Single();
            return host.AvailableGuests.Single().AvailableDrives.Single();
        }

        [Fact]
        public void MountsAGuestsDriveFromAHostBackup()
        {
            int attached = TestHost.AttachedImages().Length;
            IMountableDrive drive = GuestDrive(false);
            drive.MountedDriveLetter = new DriveLetter('I');

            UI.Mount(drive, false, false);
            // After the instance is switched, the mount is looked up again by its task id in the
            // new instance's mount list, which must still report it as mounted.
            MountToolConfiguration.SwitchInstance(null);
            IMountableDrive again = MountToolConfiguration.Instance.CurrentMountList.Single(d => d.TaskId == drive.TaskId);

            Assert.True(again.IsMounted);
            Assert.Equal("inside the guest", TestHost.Read(again.MountedDriveLetter, "guest.txt"));
            UI.Unmount(again, false);
            // Unmounting removes the drive letter's folder and detaches every image the mount
            // attached.
            Assert.False(Directory.Exists(new DriveLetter('I').Path));
            Assert.Equal(attached, TestHost.AttachedImages().Length);
        }

        [Fact]
        public void MountsAGuestsDriveAsItsCheckpointChainLeftIt()
        {
            IMountableDrive drive = GuestDrive(true);
            drive.MountedDriveLetter = new DriveLetter('I');

            UI.Mount(drive, false, false);

            Assert.Equal("inside the guest", TestHost.Read(drive.MountedDriveLetter, "guest.txt"));
            Assert.Equal("written after the checkpoint", TestHost.Read(drive.MountedDriveLetter, "after.txt"));
            UI.Unmount(drive, false);
            Assert.False(Directory.Exists(new DriveLetter('I').Path));
        }

        [Fact]
        public void AGuestWhoseConfigurationIsNotInTheBackupIsIncomplete()
        {
            IMountableDrive drive = GuestDrive(false, false);
            drive.MountedDriveLetter = new DriveLetter('I');

            // With no guest configuration in the backup, Mount throws before I: is created.
            Assert.Throws<IncompleteBackupOfGuestException>(() => UI.Mount(drive, false, false));
            Assert.False(Directory.Exists(new DriveLetter('I').Path));

            IMountableDrive complete = GuestDrive(false);
            // A host file path that is not among the guest's backed-up files throws too;
            // ClearIsMounted then resets the drive's state.
            Assert.Throws<IncompleteBackupOfGuestException>(() => ((GuestMountableDrive)complete).GetMountedPathForHostFile(@"D:\VMs\VM1\other.vhd"));
            complete.ClearIsMounted();
        }

        [Fact]
        public void AGuestOnTheSecondImageOfAHostWithoutComponentsIsFound()
        {
            IMountableDrive drive = GuestDrive(false, withComponents: false);
            drive.MountedDriveLetter = new DriveLetter('I');

            UI.Mount(drive, false, false);

            Assert.Equal("inside the guest", TestHost.Read(drive.MountedDriveLetter, "guest.txt"));
            UI.Unmount(drive, false);
        }

        [Fact]
        public void SavesAGuestsDiskChainAsOneImage()
        {
            IGuestMountableDrive drive = (IGuestMountableDrive)GuestDrive(true);
            string destination = TestHost.NewFolder();
            // A file already at the destination makes the save raise the overwrite warning for
            // VM1.vhd.
            File.WriteAllText(Path.Combine(destination, "VM1.vhd"), "in the way");
            GuestSaveAs saveAs = new GuestSaveAs(drive, WelmeVio.Traverser.Path.FromString(destination));
            List<string> warned = new List<string>();
            saveAs.FilesToBeOverwrittenWarning += (sender, e) => warned.AddRange(e.FileList.Select(f => Path.GetFileName(f.LogicalPath.Replace('\\', '/'))));

            // With no handler setting OverWrite, the existing file is left untouched.
            saveAs.Mount(false, false);
            Assert.Equal(new[] { "VM1.vhd" }, warned);
            Assert.Equal("in the way", File.ReadAllText(Path.Combine(destination, "VM1.vhd")));

            // Both handlers now run, and this one allows the overwrite.
            saveAs.FilesToBeOverwrittenWarning += (sender, e) => e.OverWrite = true;
            saveAs.Mount(false, false);

            string image = Path.Combine(destination, "VM1.vhd");
            // The saved image holds files from both the base disk and the checkpoint, so the chain
            // was written as one image.
            Assert.Equal("written after the checkpoint", DiskImages.ReadFile(image, "after.txt"));
            Assert.Equal("inside the guest", DiskImages.ReadFile(image, "guest.txt"));
        }
    }
}
