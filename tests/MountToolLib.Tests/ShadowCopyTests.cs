/*
 * Covers how the service finds backups inside shadow copies. Each test writes snapshot folders
 * with a snapshot.xml and backup trees through TestHost, then queries the shared service. The
 * checks cover listing backups and drives, falling back to a drive's own folder, restore-point
 * times for single images, and pruning stale shadow-copy counts. Times are written in UTC and
 * compared in local time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MountToolLib.Providers.Mountable;
using MountToolLib.Services;
using WelmeVio;
using WelmeVio.IO;
using WelmeVio.RefCountManager;
using WelmeVio.Replicator;
using WelmeVio.VSSInterop;
using Xunit;

namespace MountToolLib.Tests
{
    public class ShadowCopyTests
    {
        /// <summary>
        /// The time written into each snapshot.xml here; results are compared with
        /// Taken.ToLocalTime().
        /// </summary>
        private static readonly DateTime Taken = new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        [Fact]
        public void ListsTheBackupsHeldInAShadowCopyOfTheDrive()
        {
            // The snapshot names the machine "PC1.example.com", the backup folder uses "PC1", and
            // the reported name must be "PC1".
            string snapshot = TestHost.Snapshot(Guid.NewGuid(), 'E', "PC1.example.com", Taken);
            Guid volume = Guid.NewGuid();
            TestHost.WriteBackup(snapshot, "PC1", volume);
            IMountToolUIService ui = MountToolConfiguration.UIInstance;
            ui.GetLocalDrivesWithSnapshots(false);

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            IBackupInformation machine = Assert.Single(ui.GetAvailableBackups(new DriveLetter('E'), SnapshotTypes.All, out notChecked, out corrupted));

            Assert.Equal("PC1", machine.OriginalMachineName);
            Assert.Equal(Taken.ToLocalTime(), machine.DateTime);
            IMountableDrive drive = Assert.Single(machine.AvailableDrives);
            // SourcePath is compared with forward slashes: the drive's image must lie inside the
            // shadow-copy folder and be named after the volume.
            Assert.StartsWith(snapshot, drive.SourcePath.Replace('\\', '/'));
            Assert.EndsWith(volume + ".vhd", drive.SourcePath);
        }

        [Fact]
        public void WithoutAShadowCopyHoldingABackupTheDrivesOwnFolderIsSearched()
        {
            // The backup sits in G:'s own folder, while G:'s shadow copy holds none, so the drive
            // itself is searched and the search event fires exactly once.
            TestHost.WriteBackup(TestHost.Drive('G'), "PC2", Guid.NewGuid());
            TestHost.Snapshot(Guid.NewGuid(), 'G', "HV9", Taken);
            IMountToolUIService ui = MountToolConfiguration.UIInstance;
            ui.GetLocalDrivesWithSnapshots(false);
            int searches = 0;
            EventHandler<SearchForBackupsEventArgs> search = (sender, e) => searches++;
            ui.HandleSearchForBackups += search;

            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            IBackupInformation machine = Assert.Single(ui.GetAvailableBackups(new DriveLetter('G'), SnapshotTypes.All, out notChecked, out corrupted));
            ui.HandleSearchForBackups -= search;

            Assert.Equal("PC2", machine.OriginalMachineName);
            Assert.Equal(1, searches);

            // A snapshot with an unreadable snapshot.xml must not stop a service built with
            // (false, false) from finding PC2. It is deleted in finally so later tests do not see
            // it.
            string unreadable = TestHost.Snapshot(Guid.NewGuid(), 'G', "HV9", Taken);
            File.WriteAllText(Path.Combine(unreadable, "snapshot.xml"), "not a shadow copy");
            try
            {
                IMountToolUIService withoutShadowCopies = new MountToolUIServiceUsingSystemBackupInformation(false, false);
                Assert.Equal("PC2", Assert.Single(withoutShadowCopies.GetAvailableBackups(new DriveLetter('G'), SnapshotTypes.All, out notChecked, out corrupted)).OriginalMachineName);
            }
            finally
            {
                Directory.Delete(unreadable, true);
            }
        }

        [Fact]
        public void ListsDrivesWithShadowCopiesAndRemovableDrivesHoldingBackups()
        {
            // H: has a shadow copy but no backup and is left out, while T:'s shadow copy holds one
            // and is listed. Removable R: with a WindowsImageBackup folder is listed only when
            // removables are asked for, empty removable S: never is, and the list is sorted by
            // letter.
            TestHost.Snapshot(Guid.NewGuid(), 'H', "PC3", Taken);
            TestHost.WriteBackup(TestHost.Snapshot(Guid.NewGuid(), 'T', "PC3", Taken), "PC3", Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(TestHost.Drive('R', true), "WindowsImageBackup"));
            TestHost.Drive('S', true);
            IMountToolUIService ui = MountToolConfiguration.UIInstance;

            List<DriveLetter> fixedOnly = ui.GetLocalDrivesWithSnapshots(false);
            List<DriveLetter> withRemovable = ui.GetLocalDrivesWithSnapshots(true);

            Assert.DoesNotContain(new DriveLetter('H'), fixedOnly);
            Assert.Contains(new DriveLetter('T'), fixedOnly);
            Assert.DoesNotContain(new DriveLetter('R'), fixedOnly);
            Assert.Contains(new DriveLetter('R'), withRemovable);
            Assert.DoesNotContain(new DriveLetter('S'), withRemovable);
            Assert.Equal(withRemovable.OrderBy(d => d.Letter), withRemovable);
        }

        [Fact]
        public void ASingleVhdGetsItsFileOrShadowCopyTimeAsRestorePoint()
        {
            string vhd = Path.Combine(TestHost.NewFolder(), "disk.vhd");
            // Plain text is enough here, because only dates and paths are checked and nothing is
            // mounted.
            File.WriteAllText(vhd, "image");
            Guid id = Guid.NewGuid();
            string snapshot = TestHost.Snapshot(id, 'J', "PC4", Taken);
            File.WriteAllText(Path.Combine(snapshot, "disk.vhd"), "image");
            IMountToolService service = MountToolConfiguration.Instance;

            // A plain file dates from its creation time and a file in a known shadow copy from the
            // snapshot time. A missing file gets default(DateTime), and an unknown snapshot id
            // still keeps the given path.
            IMountableDrive plain = service.GetMountableForSingleVHD(vhd);
            IMountableDrive inShadowCopy = service.GetMountableForSingleVHD(id, Path.Combine(snapshot, "disk.vhd"));
            IMountableDrive missing = service.GetMountableForSingleVHD(vhd + ".missing");
            IMountableDrive goneShadowCopy = service.GetMountableForSingleVHD(Guid.NewGuid(), vhd);

            Assert.Equal(File.GetCreationTime(vhd), plain.OriginalDateTime);
            Assert.Equal(vhd, plain.SourcePath);
            Assert.Equal(Taken.ToLocalTime(), inShadowCopy.OriginalDateTime);
            Assert.Equal(default(DateTime), missing.OriginalDateTime);
            Assert.Equal(vhd, goneShadowCopy.SourcePath);
        }

        [Fact]
        public void StaleShadowCopyCountsAreResetOnce()
        {
            // Each id gets one count. Initialize keeps the count only for the snapshot that is
            // exposed and drops the unexposed and unknown ones.
            Guid exposed = Guid.NewGuid(), notExposed = Guid.NewGuid(), unknown = Guid.NewGuid();
            TestHost.Snapshot(exposed, 'K', "PC5", Taken);
            TestHost.Snapshot(notExposed, 'K', "PC5", Taken);
            VssFactory.CreateForQuery().ExposeSnapshot(exposed, ExposureType.Local, TestHost.NewFolder());
            GuidRefCountManager<SnapshotsRefCountManager> counts = GuidRefCountManager<SnapshotsRefCountManager>.Instance;
            foreach (Guid id in new[] { exposed, notExposed, unknown })
            {
                counts.IncrementRefCount(id);
            }

            SnapshotRefCountManagerInitializer.Initialize();

            Assert.Contains(exposed, counts.GetKeys());
            Assert.DoesNotContain(notExposed, counts.GetKeys());
            Assert.DoesNotContain(unknown, counts.GetKeys());
        }
    }
}
