/*
 * Tests that run parts of the mounting engine against the host kept by TestHost. The traversers
 * attach VHDs, one of them inside a shadow copy, and must detach them and remove the folders they
 * exposed. Quick-restore points are differencing disks named from a checkpoint tree. The catalogue
 * post-processor writes each guest's disk chains, network drives come from a net use tool found on
 * PATH, and one test checks which VHD API backends get chosen. Several tests compare
 * TestHost.AttachedImages before and after to show nothing stays attached. LiveGuest builds one
 * guest on drive C: for two tests and skips the work when its folder already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MountToolLib.ClusterSharedVolume;
using MountToolLib.Providers;
using MountToolLib.Providers.GuestSnapshot;
using MountToolLib.Providers.Mountable.VHDMountable;
using MountToolLib.Providers.Mountable.VHDMountable.MSAPI;
using MountToolLib.Providers.VSS;
using MountToolLib.Traverser;
using WelmeVio.FileCatalogue;
using WelmeVio.Functional;
using WelmeVio.IO;
using WelmeVio.Replicator;
using WelmeVio.UserId;
using Xunit;
using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Tests
{
    public class EngineHostedTests
    {
        /// <summary>
        /// Fixed guest and checkpoint ids, written into both the configuration files and the writer
        /// metadata so that lookups between them match.
        /// </summary>
        private const string Guest = "CCCCCCCC-0000-0000-0000-00000000000C";
        private const string Checkpoint = "DDDDDDDD-0000-0000-0000-00000000000D";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = TestHost.NewFolder();

        private static string[] Names(IEnumerable<Path> files)
        {
            // Keeps only file names and sorts them, so the assertions do not depend on the order
            // of traversal.
            return files.Select(f => f.FileName.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void AVhdTraverserWalksTheVolumeOfAnImageOrOfAnImageInAShadowCopy()
        {
            string image = DiskImages.Create(System.IO.Path.Combine(folder, "walk.vhd"), "WALK", "a.txt", "a", "b.txt", "b");
            Guid id = Guid.NewGuid();
            // A shadow copy with this id for drive F: of PC9; the returned folder is where its
            // files are seen.
            string snapshot = TestHost.Snapshot(id, 'F', "PC9", DateTime.UtcNow);
            File.Copy(image, System.IO.Path.Combine(snapshot, "walk.vhd"));
            // Images attached before the traversers run, to compare against afterwards.
            int attached = TestHost.AttachedImages().Length;

            using (VhdTraverser plain = new VhdTraverser(Path.FromString(image), Maybe<Guid>.Nothing, true))
            {
                Assert.Equal(new[] { "a.txt", "b.txt" }, Names(plain.GetAllFiles()));
            }
            // Passing the snapshot id makes the traverser reach the image through the shadow copy
            // rather than as a plain file.
            using (VhdTraverser inShadowCopy = new VhdTraverser(Path.FromString(System.IO.Path.Combine(snapshot, "walk.vhd")), id, true))
            {
                Assert.Equal(new[] { "a.txt", "b.txt" }, Names(inShadowCopy.GetAllFiles()));
            }

            // After both traversers are disposed, the attached count is back where it was and the
            // shadow copy no longer has an exposed name.
            Assert.Equal(attached, TestHost.AttachedImages().Length);
            Assert.Null(VssFactory.CreateForQuery().GetSnapshotProperties(id).ExposedName);
        }

        [Fact]
        public void AChainsTraverserShowsEachVolumeUnderGuestDiskAndVolumeFolders()
        {
            string first = DiskImages.Create(System.IO.Path.Combine(folder, "system.vhd"), "SYSTEM", "one.txt", "1");
            // The second image has two volumes, DATA and MORE; only DATA holds two.txt, so MORE
            // should show as an empty folder.
            string second = DiskImages.Create(System.IO.Path.Combine(folder, "data_" + Guid.NewGuid() + ".vhd"), new[] { "DATA", "MORE" }, "two.txt", "2");
            int attached = TestHost.AttachedImages().Length;
            List<string> seen = new List<string>();
            string guestFolder;

            // Three chains: one image each, plus an empty chain that adds no folder to the
            // expected output.
            using (VhdChainsTraverser chains = new VhdChainsTraverser("VM2", new[] { new[] { Path.FromString(first) }, new[] { Path.FromString(second) }, new Path[0] }, true))
            {
                foreach (WelmeVio.Traverser.Traverser disk in chains)
                {
                    foreach (WelmeVio.Traverser.Traverser volume in disk)
                    {
                        seen.Add(volume.GetPath().LogicalPath.Replace('\\', '/'));
                        seen.AddRange(volume.GetAllFiles().Select(f => f.LogicalPath.Replace('\\', '/')));
                    }
                }
                // Keeps the path up to and including "/VM2" so the folder's removal can be checked
                // after disposal.
                guestFolder = seen[0].Substring(0, seen[0].IndexOf("/VM2/") + 4);
            }

            // Volumes are numbered from 1 within each disk, and each disk's folder name comes from
            // its image: "system" for system.vhd and "data" for data_<guid>.vhd.
            Assert.Equal(new[] { "/VM2/data/Volume1", "/VM2/data/Volume1/two.txt", "/VM2/data/Volume2", "/VM2/system/Volume1", "/VM2/system/Volume1/one.txt" },
                seen.Select(s => s.Substring(s.IndexOf("/VM2/"))).OrderBy(s => s).ToArray());
            Assert.Equal(attached, TestHost.AttachedImages().Length);
            // Disposal removes the guest folder and also its parent.
            Assert.False(Directory.Exists(guestFolder));
            Assert.False(Directory.Exists(System.IO.Path.GetDirectoryName(guestFolder)));
        }

        /// <summary>
        /// On the stand-in host's drive C:, guest VM3 with VM3.vhd and checkpoint "Before" on top
        /// of it (VM3_ck.avhd), and the Hyper-V writer's metadata naming them; returns the folder.
        /// </summary>
        private string LiveGuest()
        {
            // Builds the guest under the folder that TestHost keeps for drive C:.
            string vm = System.IO.Path.Combine(TestHost.Drive('C'), "VMs", "VM3");
            // The guest and its writer metadata persist on the host, so an existing folder is
            // returned as it is.
            if (Directory.Exists(vm))
            {
                return vm;
            }
            Directory.CreateDirectory(vm);
            DiskImages.Create(System.IO.Path.Combine(vm, "VM3.vhd"), "GUEST");
            // VM3_ck.avhd is a differencing child of VM3.vhd, the disk the checkpoint left
            // current.
            MountToolConfiguration.CreateVHDMountable(Guid.NewGuid()).CreateDifferencing(System.IO.Path.Combine(vm, "VM3_ck.avhd"), System.IO.Path.Combine(vm, "VM3.vhd"));
            TestHost.WriteGuestConfiguration(System.IO.Path.Combine(vm, Guest + ".xml"), Guest, "VM3", Checkpoint, @"C:\VMs\VM3\VM3_ck.avhd");
            // Checkpoint "Before" has no parent checkpoint, and its disk is the base VM3.vhd.
            TestHost.WriteGuestConfiguration(System.IO.Path.Combine(vm, "Snapshots", Checkpoint + ".xml"), Checkpoint, "Before", "", @"C:\VMs\VM3\VM3.vhd");
            string writers = System.IO.Path.Combine(TestHost.HostFolder, "writers");
            Directory.CreateDirectory(writers);
            // The writer metadata lists folder and file name pairs: both disks, the guest
            // configuration and the checkpoint configuration.
            TestHost.WriteHyperVWriter(writers, Guest, "VM3", @"C:\VMs\VM3\", "VM3.vhd", @"C:\VMs\VM3\", "VM3_ck.avhd", @"C:\VMs\VM3\", Guest + ".xml", @"C:\VMs\VM3\Snapshots\", Checkpoint + ".xml");
            return vm;
        }

        [Fact]
        public void QuickRestorePointsAreDifferencingDisksNamedAfterTheCheckpointTree()
        {
            string vm = LiveGuest();
            string backup = System.IO.Path.Combine(folder, "backup", "VM3");
            Directory.CreateDirectory(backup);
            File.Copy(System.IO.Path.Combine(vm, "VM3.vhd"), System.IO.Path.Combine(backup, "VM3.vhd"));
            File.Copy(System.IO.Path.Combine(vm, "VM3_ck.avhd"), System.IO.Path.Combine(backup, "VM3_ck.avhd"));
            // Maps an original path to the file of the same name in the backup folder.
            Func<Path, Path> inBackup = p => Path.FromString(backup) / p.FileName;
            QuickRestorePoints points = new QuickRestorePoints(Path.FromString(backup), inBackup);

            // One entry, key Online\VM3, listing both of the guest's original disk paths.
            bool done = points.CreateRestorePoints(new[] { new KeyValuePair<string, IEnumerable<Path>>(@"Online\VM3", new[] { Path.FromString(@"C:\VMs\VM3\VM3.vhd"), Path.FromString(@"C:\VMs\VM3\VM3_ck.avhd") }) });

            Assert.True(done, string.Join(" ", points.Errors.Values));
            string restore = System.IO.Path.Combine(folder, "backup", "QuickRestore", "VM3");
            // Names follow "Restore -<depth letters>- <checkpoint> - <base disk>": one "a" for the
            // root checkpoint Before, and "aa" for the current state one level below it.
            Assert.Equal(new[] { "Restore -a- Before - VM3.vhd", "Restore -aa- Current - VM3.vhd" }, Directory.GetFiles(restore).Select(System.IO.Path.GetFileName).OrderBy(n => n));
            IVHDMountableCreator disks = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
            // Each restore disk's parent is the backed-up disk for that point in the tree.
            Assert.Equal(System.IO.Path.Combine(backup, "VM3.vhd"), disks.GetParent(System.IO.Path.Combine(restore, "Restore -a- Before - VM3.vhd")).Replace('\\', '/'));
            Assert.Equal(System.IO.Path.Combine(backup, "VM3_ck.avhd"), disks.GetParent(System.IO.Path.Combine(restore, "Restore -aa- Current - VM3.vhd")).Replace('\\', '/'));
            string damaged = System.IO.Path.Combine(folder, "damaged", "VM3");
            Directory.CreateDirectory(damaged);
            File.WriteAllText(System.IO.Path.Combine(damaged, "VM3_ck.avhd"), "not a disk");
            // An avhd that is not a disk makes CreateRestorePoints return false.
            Assert.False(new QuickRestorePoints(Path.FromString(damaged), p => Path.FromString(damaged) / p.FileName).CreateRestorePoints(new[] { new KeyValuePair<string, IEnumerable<Path>>(@"Online\VM3", new[] { Path.FromString(@"C:\VMs\VM3\VM3_ck.avhd") }) }));
            // The failure adds nothing to the guest's backup folder.
            Assert.Equal(new[] { "VM3_ck.avhd" }, Directory.GetFiles(damaged).Select(System.IO.Path.GetFileName));
        }

        private static SnapshotBackupInformation Snapshot(string name, string parent, string disk)
        {
            // MachineGUID equals the name, so ParentID can refer to a parent by its name.
            SnapshotBackupInformation snapshot = new SnapshotBackupInformation { MachineName = name, MachineGUID = name, ParentID = parent };
            snapshot.Add(new GuestSnapshotDriveInfo(disk, null));
            return snapshot;
        }

        [Fact]
        public void ACheckpointAddedAfterALookupKeepsTheNamesOfTheOthers()
        {
            GuestSnapshotInformation tree = new GuestSnapshotInformation();
            tree.AddSnapshot(Snapshot("First", null, "a.vhd"));
            tree.SetCurrentSnapshot(Snapshot("Now", "First", "b.avhd"));
            // Looks a name up before another checkpoint is added, so the test can check later that
            // it stays the same.
            Assert.Equal("Restore -aa- Current - b.avhd", tree.GetSnapshotSpecifiedVhdName("b.avhd"));

            tree.AddSnapshot(Snapshot("Later", "Now", "c.avhd"));

            Assert.Equal("Restore -aa- Current - b.avhd", tree.GetSnapshotSpecifiedVhdName("b.avhd"));
            // The new checkpoint sits one level below Now and gets "aaa".
            Assert.Equal("Restore -aaa- Later - c.avhd", tree.GetSnapshotSpecifiedVhdName("c.avhd"));
        }

        [Fact]
        public void TheCataloguePostProcessorWritesEachGuestsDiskChains()
        {
            LiveGuest();
            string catalogue = System.IO.Path.Combine(folder, "catalogue");
            FileCatalogueBuilder.Instructions instructions = new FileCatalogueBuilder.Instructions
            {
                CataloguePath = catalogue,
                HasHyperVVss = true,
                HyperVExchangeGuestLogon = new[] { new LogonUPD { Username = "backup", Password = "secret", Domain = "CORP" } },
                HyperVExchangeDirectoryServers = new string[0]
            };

            // Runs over the VSS metadata collection with an identity path mapping.
            new FileCataloguePostProcessor(instructions).Process(VssFactory.VssApplicationSupport.MetadataCollection, null, p => p);

            XElement guest = XElement.Load(System.IO.Path.Combine(catalogue, "VssSummary.xml")).Elements("Guest").Single(g => (string)g.Attribute("id") == Guest);
            // The chain is listed from the current avhd down to its base vhd.
            Assert.Equal(new[] { @"C:\VMs\VM3\VM3_ck.avhd", @"C:\VMs\VM3\VM3.vhd" }, guest.Element("Chain").Elements("Disk").Select(d => (string)d.Attribute("path")));
            // Empty inputs give no disks.
            Assert.Empty(GuestInfoCollectorFactory.NewGuestInfoCollector().DetectVirtualDisksWhichAreUsed("", "<x/>"));
        }

        [Fact]
        public void NetworkDrivesAreTheDrivesThatNetUseLists()
        {
            // The tool lives in stubs/bin, five levels above the test base directory; it is put
            // first on PATH so it is found before any other.
            string bin = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "bin"));
            Environment.SetEnvironmentVariable("PATH", bin + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string network = System.IO.Path.Combine(TestHost.HostFolder, "network");
            Directory.CreateDirectory(network);
            // Each file is named by a drive letter and holds that drive's share path; the result
            // comes back as Y then Z.
            File.WriteAllText(System.IO.Path.Combine(network, "Z"), @"\\server\share");
            File.WriteAllText(System.IO.Path.Combine(network, "Y"), @"\\nas\backups");

            Assert.Equal(new[] { new DriveLetter('Y'), new DriveLetter('Z') }, DiskIO.GetNetworkDrives());
        }

        /// <summary>
        /// Exposes the APIs list that MSAPIMountable fills, so the test can see which backends it
        /// picked.
        /// </summary>
        private class ApiChoice : MSAPIMountable
        {
            public List<IVHDAPI> Chosen
            {
                get { return APIs; }
            }
        }

        [Fact]
        public void OnThisWindowsVersionTheDriverAndWmiBackendsAreLeftOut()
        {
            // Exactly one backend is chosen, and it must be VirtualDiskAPIwithDiskPart.
            IVHDAPI chosen = Assert.Single(new ApiChoice().Chosen);

            Assert.IsType<VirtualDiskAPIwithDiskPart>(chosen);
            Assert.False(new RealSCSIAPI().IsVhdApiAvailable);
        }
    }
}
