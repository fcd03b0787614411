/*
 * Tests the mount service end to end. Each test builds a disk image or backup in a fresh folder,
 * mounts it at a drive letter through the current UI service and checks what the letter shows and
 * which images the host has attached. It then unmounts and checks that the letter, the attached
 * images and the differencing files are back as before. Most tests share the service returned by
 * MountToolConfiguration.UIInstance, so a mount left behind or an instance switch carries into
 * later tests. Shadow-copy users are counted in the process-wide GuidRefCountManager instance,
 * which tests read and change directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MountToolLib.Providers.Mountable.VHDMountable;
using MountToolLib.Services;
using WelmeVio;
using WelmeVio.IO;
using WelmeVio.RefCountManager;
using WelmeVio.Replicator;
using Xunit;

namespace MountToolLib.Tests
{
    public class MountTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder and
        /// image names such as "single" + letter cannot clash between tests.
        /// </summary>
        private readonly string folder = TestHost.NewFolder();

        /// <summary>
        /// Read again on every access, so calls made after SwitchInstance or ResetInstance reach
        /// whatever UIInstance then returns.
        /// </summary>
        private static IMountToolUIService UI
        {
            get { return MountToolConfiguration.UIInstance; }
        }

        /// <summary>
        /// Expects exactly one machine backup under backupRoot with exactly one drive; Single
        /// throws otherwise and fails the test. The out values for unchecked and corrupted
        /// locations are ignored.
        /// </summary>
        private static IMountableDrive FirstDrive(string backupRoot)
        {
            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            return UI.GetAvailableBackups(backupRoot, SnapshotTypes.All, out notChecked, out corrupted).Single().AvailableDrives.Single();
        }

        /// <summary>
        /// Builds a one-volume image labelled "DATA" holding one text file, assigns the letter
        /// before Mount and returns the mounted drive, which the caller must unmount. The letter is
        /// part of the image name, so two mounts in one test use separate files.
        /// </summary>
        private IMountableDrive MountSingle(char letter, string file = "hello.txt", string text = "hello")
        {
            string image = DiskImages.Create(Path.Combine(folder, "single" + letter + ".vhd"), "DATA", file, text);
            IMountableDrive drive = UI.GetMountableForSingleVHD(image);
            drive.MountedDriveLetter = new DriveLetter(letter);
            UI.Mount(drive, false, false);
            return drive;
        }

        [Fact]
        public void MountsASingleVhdToADriveLetterAndUnmountsItAgain()
        {
            // The attached list is taken before mounting so the image added by the mount can be
            // isolated by set difference and the full list compared after unmount.
            string[] attachedBefore = TestHost.AttachedImages();
            IMountableDrive drive = MountSingle('M');

            Assert.Equal("hello", TestHost.Read(drive.MountedDriveLetter, "hello.txt"));
            Assert.True(drive.IsMounted);
            Assert.Contains(drive, UI.CurrentMountList);
            // Exactly one new image is attached, and its path contains "_difference", so a
            // differencing disk is attached rather than the source image.
            string differencing = TestHost.AttachedImages().Except(attachedBefore).Single();
            Assert.Contains("_difference", differencing);

            UI.Unmount(drive, false);

            Assert.False(drive.IsMounted);
            Assert.DoesNotContain(drive, UI.CurrentMountList);
            // After unmount the letter's path is gone and the letter is offered as free again.
            Assert.False(Directory.Exists(new DriveLetter('M').Path));
            Assert.Contains(new DriveLetter('M'), UI.GetAvailableDriveLetters());
            Assert.Equal(attachedBefore, TestHost.AttachedImages());
            // Here the differencing file is deleted on unmount; the embedded-service test below
            // keeps it by setting KeepDifferencing.
            Assert.False(File.Exists(differencing));
        }

        [Fact]
        public void MountsADriveOfAFolderBackupWithoutWritingToTheBackup()
        {
            Guid volume = Guid.NewGuid();
            string backup = TestHost.WriteBackup(folder, "PC1", volume);
            // Guid's default string form is the "D" format that WriteBackup uses, so this is the
            // same file name, and DiskImages.Create replaces the text placeholder with a mountable
            // image.
            string image = Path.Combine(backup, volume + ".vhd");
            DiskImages.Create(image, "OS", "boot.ini", "backed up");
            // The bytes are kept to show that mounting and reading leave the backup image
            // unchanged.
            byte[] original = File.ReadAllBytes(image);
            IMountableDrive drive = FirstDrive(folder);
            drive.MountedDriveLetter = new DriveLetter('N');

            UI.Mount(drive, false, false);

            Assert.Equal("backed up", TestHost.Read(drive.MountedDriveLetter, "boot.ini"));
            UI.Unmount(drive, false);
            Assert.Equal(original, File.ReadAllBytes(image));
        }

        [Fact]
        public void MountsADriveOfAShadowCopyBackupAndTheLastUserUnexposesIt()
        {
            Guid id = Guid.NewGuid(), volume = Guid.NewGuid();
            string snapshot = TestHost.Snapshot(id, 'O', "PC1", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            string backup = TestHost.WriteBackup(snapshot, "PC1", volume);
            DiskImages.Create(Path.Combine(backup, volume + ".vhd"), "OS", "snap.txt", "from the shadow copy");
            // Drives with shadow copies are queried before listing backups on letter O, as the
            // shadow-copy tests also do.
            UI.GetLocalDrivesWithSnapshots(false);
            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            IMountableDrive drive = UI.GetAvailableBackups(new DriveLetter('O'), SnapshotTypes.All, out notChecked, out corrupted).Single().AvailableDrives.Single();
            drive.MountedDriveLetter = new DriveLetter('P');
            // Counts users per shadow-copy id. Mounting from the snapshot must add exactly one key
            // for id, and unmounting must remove it.
            GuidRefCountManager<SnapshotsRefCountManager> counts = GuidRefCountManager<SnapshotsRefCountManager>.Instance;

            UI.Mount(drive, false, false);

            Assert.Equal("from the shadow copy", TestHost.Read(drive.MountedDriveLetter, "snap.txt"));
            // While mounted, the snapshot is exposed at a folder that holds the backup tree
            // written above; WriteBackup always names the backup folder "Backup 2024-01-01
            // 000000".
            string exposedAt = VssFactory.CreateForQuery().GetSnapshotProperties(id).ExposedName;
            Assert.True(File.Exists(Path.Combine(exposedAt, "WindowsImageBackup", "PC1", "Backup 2024-01-01 000000", volume + ".vhd")));
            Assert.Equal(new[] { id }, counts.GetKeys().Where(k => k == id));
            UI.Unmount(drive, false);
            // The mount was the only user, so unmounting unexposes the snapshot, drops its count
            // and removes the exposed folder.
            Assert.Null(VssFactory.CreateForQuery().GetSnapshotProperties(id).ExposedName);
            Assert.DoesNotContain(id, counts.GetKeys());
            Assert.False(Directory.Exists(exposedAt));

            // The letter is assigned again before the same drive object is mounted a second time.
            drive.MountedDriveLetter = new DriveLetter('P');
            UI.Mount(drive, false, false);
            // An extra reference taken outside the service means the mount is no longer the last
            // user, so this unmount must leave the snapshot exposed.
            counts.IncrementRefCount(id);
            UI.Unmount(drive, false);
            Assert.NotNull(VssFactory.CreateForQuery().GetSnapshotProperties(id).ExposedName);
            // Releasing that extra reference brings the count to 0. Nothing else unexposes the
            // snapshot now, so the test does it itself.
            Assert.Equal(0, counts.DecrementRefCount(id));
            VssFactory.CreateForQuery().UnexposeSnapshot(id);
        }

        [Fact]
        public void WithSeveralVolumesTheEventChoosesWhichOneIsMounted()
        {
            // One image with two volumes, labelled FIRST and SECOND in that order.
            string image = DiskImages.Create(Path.Combine(folder, "two.vhd"), new[] { "FIRST", "SECOND" });
            IMountableDrive drive = UI.GetMountableForSingleVHD(image);
            drive.MountedDriveLetter = new DriveLetter('Q');
            List<string> offered = new List<string>();
            IMountablePartition[] volumes = null;
            // Records the names offered and picks SECOND; the offered volumes are kept for the
            // status check below.
            EventHandler<MultipleVolumesEventArgs> choose = (sender, e) =>
            {
                volumes = e.IVHDMountable.GetMountableVolumes();
                offered.AddRange(volumes.Select(v => v.VolumeName));
                e.SelectedPartition = volumes.Single(v => v.VolumeName == "SECOND");
            };
            // Subscribed on the shared service and removed in finally, so a failing Mount cannot
            // leave the handler attached for later tests.
            UI.HandleMultipleVolumes += choose;
            try
            {
                UI.Mount(drive, false, false);
            }
            finally
            {
                UI.HandleMultipleVolumes -= choose;
            }

            Assert.Equal(new[] { "FIRST", "SECOND" }, offered);
            Assert.Equal("SECOND", Volume.GetVolumeLabel(drive.MountedDriveLetter.Path));
            // FIRST was not chosen, and its reported status still matches the host.
            Assert.True(volumes[0].DoesStatusReflectReality());
            UI.Unmount(drive, false);
        }

        [Fact]
        public void ALetterChangeWhileMountedAnEmptyImageOrAMissingImageAreRefused()
        {
            IMountableDrive drive = MountSingle('T');
            // Changing the letter of a mounted drive throws ApplicationException.
            Assert.Throws<ApplicationException>(() => drive.MountedDriveLetter = new DriveLetter('U'));
            UI.Unmount(drive, false);

            string empty = Path.Combine(folder, "empty.vhd");
            // An 8 MiB dynamic image with no partition; mounting it must throw
            // InvalidVHDException, as must a path with no file.
            MountToolConfiguration.CreateVHDMountable(Guid.NewGuid()).CreateDynamicVHD(empty, 8UL * 1024 * 1024);
            IMountableDrive noPartition = UI.GetMountableForSingleVHD(empty);
            noPartition.MountedDriveLetter = new DriveLetter('U');
            Assert.Throws<InvalidVHDException>(() => UI.Mount(noPartition, false, false));

            IMountableDrive missing = UI.GetMountableForSingleVHD(Path.Combine(folder, "missing.vhd"));
            missing.MountedDriveLetter = new DriveLetter('U');
            Assert.Throws<InvalidVHDException>(() => UI.Mount(missing, false, false));
            // Neither failed mount leaves the letter behind.
            Assert.False(Directory.Exists(new DriveLetter('U').Path));
        }

        [Fact]
        public void FreeLettersLeaveOutLettersInUseAndReservedOnesOnlyWhenAsked()
        {
            // C: exists on the host, so it is in use and never offered.
            TestHost.Drive('C');
            // A reserved letter is still listed by GetAvailableDriveLetters and is left out only
            // by the unreserved list until the reservation is cleared.
            UI.SetReservedDriveLetters(new DriveLetter('V'));

            Assert.DoesNotContain(new DriveLetter('C'), UI.GetAvailableDriveLetters());
            Assert.Contains(new DriveLetter('V'), UI.GetAvailableDriveLetters());
            Assert.DoesNotContain(new DriveLetter('V'), UI.GetUnreservedAvailableDriveLetters());

            UI.ClearReservedDriveLetters();
            Assert.Contains(new DriveLetter('V'), UI.GetUnreservedAvailableDriveLetters());
        }

        [Fact]
        public void ANewServiceReloadsTheMountsAndDropsOnesDetachedBehindItsBack()
        {
            IMountableDrive kept = MountSingle('W', "kept.txt", "kept");
            IMountableDrive lost = MountSingle('X', "lost.txt", "lost");
            // The test takes the last attached image as the one behind X: and detaches it
            // directly, without going through the service.
            string lostImage = TestHost.AttachedImages().Last();
            MountToolConfiguration.CreateVHDMountable(Guid.NewGuid()).UnmountSpecificVHD(lostImage, true);

            // After SwitchInstance(null), Instance yields a service with a reloaded mount list. W:
            // comes back as a new, still mounted object, while the detached X: is dropped and its
            // letter removed.
            MountToolConfiguration.SwitchInstance(null);
            List<IMountableDrive> reloaded = MountToolConfiguration.Instance.CurrentMountList;

            IMountableDrive again = reloaded.Single(d => d.TaskId == kept.TaskId);
            Assert.NotSame(kept, again);
            Assert.True(again.IsMounted);
            Assert.DoesNotContain(reloaded, d => d.TaskId == lost.TaskId);
            Assert.False(Directory.Exists(new DriveLetter('X').Path));

            // A service built directly with (false, false) starts with an empty list and gets the
            // saved mounts only from LoadSettingsDirectFromFile.
            MountToolUIServiceUsingSystemBackupInformation raw = new MountToolUIServiceUsingSystemBackupInformation(false, false);
            Assert.Empty(raw.CurrentMountList);
            raw.LoadSettingsDirectFromFile();
            Assert.Contains(raw.CurrentMountList, d => d.TaskId == kept.TaskId);

            MountToolConfiguration.Instance.Unmount(again, false);
            Assert.False(Directory.Exists(new DriveLetter('W').Path));

            // After ResetInstance, neither the new instance nor a default-built service lists this
            // mount, so it is unmounted through the drive object itself.
            IMountableDrive forgotten = MountSingle('W');
            MountToolConfiguration.ResetInstance();
            Assert.Empty(MountToolConfiguration.Instance.CurrentMountList);
            Assert.Empty(new MountToolUIServiceUsingSystemBackupInformation().CurrentMountList);
            MountToolConfiguration.SwitchInstance(null);
            forgotten.Unmount(true);
        }

        [Fact]
        public void TheStatusMismatchPolicyDecidesWhatAMountThatLostItsLetterBecomes()
        {
            // Removes the letter assignment behind the drive's back and returns true when the
            // drive then reports a mismatch.
            Func<IMountableDrive, bool> lose = d =>
            {
                Volume.Unassign(Volume.GetVolumeName(d.MountedDriveLetter.Path), d.MountedDriveLetter.Path);
                return !d.DoesStatusReflectReality();
            };
            IMountableDrive drive = MountSingle('Y');

            Assert.True(lose(drive));
            // With None, enforcing leaves the drive marked mounted while the file can no longer be
            // read at its letter.
            drive.ActionOnMountStatusMismatch = ActionOnMountStatusMismatch.None;
            drive.EnsureStatusReflectsReality();
            Assert.True(drive.IsMounted);
            Assert.Null(TestHost.Read(drive.MountedDriveLetter, "hello.txt"));

            // With Mount, enforcing assigns the letter again and the file reads back.
            drive.ActionOnMountStatusMismatch = ActionOnMountStatusMismatch.Mount;
            drive.EnsureStatusReflectsReality();
            Assert.True(drive.IsMounted);
            Assert.Equal("hello", TestHost.Read(drive.MountedDriveLetter, "hello.txt"));
            UI.Unmount(drive, true);
            UI.EnsureStatusReflectsReality();
            Assert.False(Directory.Exists(new DriveLetter('Y').Path));

            drive = MountSingle('L');
            string[] attached = TestHost.AttachedImages();
            Assert.True(lose(drive));
            // A fresh mount's policy is Unmount. Enforcing it detaches one image, and the
            // service-wide check then drops the drive from the list.
            Assert.Equal(ActionOnMountStatusMismatch.Unmount, drive.ActionOnMountStatusMismatch);
            drive.EnsureStatusReflectsReality();
            Assert.False(drive.IsMounted);
            Assert.Equal(attached.Length - 1, TestHost.AttachedImages().Length);
            UI.EnsureStatusReflectsReality();
            Assert.DoesNotContain(drive, UI.CurrentMountList);
        }

        [Fact]
        public void TwoClientsShareOneMountOfAnImageUntilTheLastLetsGo()
        {
            string image = DiskImages.Create(Path.Combine(folder, "shared.vhd"), "SHARED");
            // Two creators with separate ids mount the same source through differencing disks, yet
            // only one image is attached and both report the same device ID. The image stays
            // attached until the second client unmounts.
            IVHDMountableCreator first = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
            IVHDMountableCreator second = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
            int attached = TestHost.AttachedImages().Length;
            foreach (IVHDMountableCreator client in new[] { first, second })
            {
                client.SourcePath = image;
                client.MountViaDifferencingVhd = true;
                client.Mount(false, false);
            }

            Assert.Equal(attached + 1, TestHost.AttachedImages().Length);
            Assert.Equal(first.DriveDeviceID, second.DriveDeviceID);
            first.Unmount(false);
            Assert.True(second.IsMounted);
            Assert.Equal(attached + 1, TestHost.AttachedImages().Length);
            second.Unmount(false);
            Assert.Equal(attached, TestHost.AttachedImages().Length);
        }

        [Fact]
        public void MountingTheSameVolumeAtASecondLetterIsRefusedInTheNextRunToo()
        {
            IMountableDrive drive = MountSingle('Z');
            // The new instance still detects the volume mounted at Z: in the previous run. It
            // refuses B:, reports Z:'s path as the existing mountable's ExposedPath and leaves the
            // first mount readable.
            MountToolConfiguration.SwitchInstance(null);
            IMountableDrive other = UI.GetMountableForSingleVHD(drive.SourcePath);
            other.MountedDriveLetter = new DriveLetter('B');

            AlreadyMountedException refused = Assert.Throws<AlreadyMountedException>(() => UI.Mount(other, false, false));

            Assert.Equal(drive.MountedDriveLetter.Path, refused.ExistingMountable.ExposedPath);
            Assert.Equal("hello", TestHost.Read(drive.MountedDriveLetter, "hello.txt"));
            UI.Unmount(drive, false);
        }

        [Fact]
        public void TwoDrivesOfOneImageKeepItAttachedUntilTheLastIsUnmounted()
        {
            string image = DiskImages.Create(Path.Combine(folder, "both.vhd"), new[] { "FIRST", "SECOND" });
            // The embedded service is installed as the current instance, and the previous one is
            // restored in finally.
            EmbeddedMountToolService embedded = new EmbeddedMountToolService();
            IMountToolService previous = MountToolConfiguration.SwitchInstance(embedded);
            try
            {
                // Each drive gets its own handler choosing its label, and its letter comes from
                // its index, A: then B:.
                IMountableDrive[] drives = new[] { "FIRST", "SECOND" }.Select((label, i) =>
                {
                    IMountableDrive drive = embedded.GetMountableForSingleVHD(image);
                    drive.HandleMultipleVolumes += (sender, e) => e.SelectedPartition = e.IVHDMountable.GetMountableVolumes().Single(v => v.VolumeName == label);
                    drive.MountedDriveLetter = new DriveLetter((char)('A' + i));
                    embedded.Mount(drive, false, false);
                    return drive;
                }).ToArray();
                // Both drives are now mounted. Unmounting the first must keep the image attached
                // for SECOND, and only the second unmount detaches it.
                int attached = TestHost.AttachedImages().Length;

                embedded.EnsureStatusReflectsReality();
                embedded.Unmount(drives[0], false);

                Assert.Equal(attached, TestHost.AttachedImages().Length);
                Assert.Equal("SECOND", Volume.GetVolumeLabel(drives[1].MountedDriveLetter.Path));
                embedded.Unmount(drives[1], false);
                Assert.Equal(attached - 1, TestHost.AttachedImages().Length);
            }
            finally
            {
                MountToolConfiguration.SwitchInstance(previous);
            }
        }

        [Fact]
        public void TheEmbeddedServiceMountsAndCanKeepItsDifferencingDisks()
        {
            string image = DiskImages.Create(Path.Combine(folder, "embedded.vhd"), "EMBEDDED", "e.txt", "embedded");
            EmbeddedMountToolService embedded = new EmbeddedMountToolService();
            IMountToolService previous = MountToolConfiguration.SwitchInstance(embedded);
            try
            {
                IMountableDrive drive = embedded.GetMountableForSingleVHD(image);
                drive.MountedDriveLetter = new DriveLetter('A');
                embedded.Mount(drive, false, false);
                // The embedded service tracks exactly one differencing disk for this mount.
                string differencing = embedded.GetDifferencingDisks().Single();
                Assert.Equal("embedded", TestHost.Read(drive.MountedDriveLetter, "e.txt"));

                // With KeepDifferencing, the file survives unmount and the service stops listing
                // it. The drive stays in CurrentMountList while its letter is removed.
                embedded.KeepDifferencing = true;
                embedded.Unmount(drive, false);

                Assert.True(File.Exists(differencing));
                Assert.Empty(embedded.GetDifferencingDisks());
                Assert.Contains(drive, embedded.CurrentMountList);
                Assert.False(Directory.Exists(new DriveLetter('A').Path));
            }
            finally
            {
                MountToolConfiguration.SwitchInstance(previous);
            }
        }
    }
}
