/*
 * Exercises the VHD creator from MountToolConfiguration against real image files in a fresh test
 * folder: creating fixed, dynamic and differencing images, reading and changing a child's parent,
 * merging, attaching and detaching, and failing with MSAPIException. DiskImages builds images that
 * hold a labelled volume and files, and reads files back, so the tests can check contents and not
 * only sizes.
 */
using System;
using System.IO;
using System.Linq;
using MountToolLib.Providers.Mountable.VHDMountable;
using WelmeVio.IO;
using Xunit;

namespace MountToolLib.Tests
{
    public class VirtualDiskTests
    {
        /// <summary>
        /// 16 × 1024 × 1024 = 16,777,216 bytes of virtual disk size.
        /// </summary>
        private const ulong Size = 16UL * 1024 * 1024;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and its own
        /// creator.
        /// </summary>
        private readonly string folder = TestHost.NewFolder();
        private readonly IVHDMountableCreator disks = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());

        [Fact]
        public void CreatesFixedAndDynamicImagesOfTheGivenSize()
        {
            string fixedImage = Path.Combine(folder, "fixed.vhd"), dynamicImage = Path.Combine(folder, "dynamic.vhd");

            disks.CreateFixedVHD(fixedImage, Size);
            disks.CreateDynamicVHD(dynamicImage, Size);

            Assert.Equal(Size, disks.GetVHDSize(fixedImage));
            Assert.Equal(Size, disks.GetVHDSize(dynamicImage));
            // A fixed image stores every virtual byte plus a footer, so the file is longer than
            // its virtual size; a dynamic image of an empty disk stays smaller.
            Assert.True(new FileInfo(fixedImage).Length > (long)Size);
            Assert.True(new FileInfo(dynamicImage).Length < (long)Size);
        }

        [Fact]
        public void ADifferencingChildNamesItsParentAndCanBeReconnected()
        {
            string parent = DiskImages.Create(Path.Combine(folder, "parent.vhd"), "DATA");
            string child = Path.Combine(folder, "child.vhd");
            string copy = Path.Combine(folder, "copy.vhd");

            disks.CreateDifferencing(child, parent);
            Assert.Equal(parent, disks.GetParent(child));
            // A differencing child reports the same virtual size as its parent.
            Assert.Equal(disks.GetVHDSize(parent), disks.GetVHDSize(child));

            // The child still names the original parent until Reconnect points it at the copy.
            File.Copy(parent, copy);
            disks.Reconnect(child, copy);
            Assert.Equal(copy, disks.GetParent(child));
        }

        [Fact]
        public void MergeWritesTheChildsDataIntoItsParent()
        {
            string parent = DiskImages.Create(Path.Combine(folder, "base.vhd"), "DATA", "old.txt", "old");
            string child = Path.Combine(folder, "newer.vhd");
            disks.CreateDifferencing(child, parent);
            DiskImages.WriteFile(child, "new.txt", "written to the child");
            // Before the merge, the file written through the child must not be visible in the
            // parent.
            Assert.Null(DiskImages.ReadFile(parent, "new.txt"));

            disks.Merge(child, parent);

            Assert.Equal("written to the child", DiskImages.ReadFile(parent, "new.txt"));
            // Merging adds the child's data without losing what the parent held before.
            Assert.Equal("old", DiskImages.ReadFile(parent, "old.txt"));
        }

        [Fact]
        public void AttachesAndDetachesASpecificImage()
        {
            string image = DiskImages.Create(Path.Combine(folder, "attach.vhd"), "ATTACHED");

            uint number = disks.MountSpecificVHD(image, false);
            DiskVolume volume = Assert.Single(DiskVolume.DiskVolumes(number));
            Assert.Equal("ATTACHED", volume.VolumeName);

            disks.UnmountSpecificVHD(image, false);
            // ToList forces the enumeration, so the IOException for the detached disk number
            // surfaces inside the lambda.
            Assert.ThrowsAny<IOException>(() => DiskVolume.DiskVolumes(number).ToList());
        }

        [Fact]
        public void AMissingImageOrAMissingParentEndInTheProjectsException()
        {
            string baseImage = DiskImages.Create(Path.Combine(folder, "plain.vhd"), "DATA");

            Assert.Throws<MSAPIException>(() => disks.GetVHDSize(Path.Combine(folder, "missing.vhd")));
            // A plain image made by DiskImages.Create has no parent, so asking for one throws.
            Assert.Throws<MSAPIException>(() => disks.GetParent(baseImage));
            Assert.Throws<MSAPIException>(() => disks.CreateDifferencing(Path.Combine(folder, "orphan.vhd"), Path.Combine(folder, "missing.vhd")));
        }
    }
}
