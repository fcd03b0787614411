/*
 * Builds and reads small dynamic VHD images for tests with DiscUtils. Create lays out an MBR with
 * one FAT16 primary partition per label and formats each one. CreateFrom copies a host folder tree
 * into a new single-volume image. WriteFile and ReadFile open the first partition of an existing
 * image to put or get one UTF-8 text file. Every method opens the image by path and disposes the
 * disk and file system before returning, so callers handle only paths.
 */
using System.IO;
using System.Text;
using DiscUtils.Fat;
using DiscUtils.Partitions;
using DiscUtils.Streams;

namespace MountToolLib.Tests
{
    /// <summary>Small .vhd images with an MBR and FAT volumes, built and read with DiscUtils.</summary>
    public static class DiskImages
    {
        /// <summary>A dynamic image with one FAT volume per label, each holding the files given
        /// as name/text pairs (the first volume only).</summary>
        public static string Create(string path, string[] labels, params string[] files)
        {
            // File.Create replaces any file already at path. Ownership.None leaves the stream to
            // its own using block. Capacity is 24 MiB per label, so two labels give a 48 MiB
            // image.
            using (FileStream stream = File.Create(path))
            using (DiscUtils.Vhd.Disk disk = DiscUtils.Vhd.Disk.InitializeDynamic(stream, Ownership.None, 24L * 1024 * 1024 * labels.Length))
            {
                BiosPartitionTable table = BiosPartitionTable.Initialize(disk);
                // Each volume gets an equal share of the image's 512-byte sectors; with one label
                // that is 24 MiB / 512 = 49152 sectors.
                long sectors = disk.Capacity / 512 / labels.Length;
                for (int i = 0; i < labels.Length; i++)
                {
                    // Partition i runs from i*sectors to (i+1)*sectors-1. The first starts at
                    // sector 63 instead of 0, so it stays clear of the partition table in sector
                    // 0.
                    table.CreatePrimaryBySector(i * sectors + (i == 0 ? 63 : 0), (i + 1) * sectors - 1, BiosPartitionTypes.Fat16, false);
                }
                for (int i = 0; i < labels.Length; i++)
                {
                    // The using disposes each formatted file system before the next partition is
                    // formatted.
                    using (FatFileSystem fat = FatFileSystem.FormatPartition(disk, i, labels[i]))
                    {
                        // The i == 0 test puts the files only on the first volume; files is read
                        // in pairs, name then text.
                        for (int f = 0; i == 0 && f < files.Length; f += 2)
                        {
                            Write(fat, files[f], files[f + 1]);
                        }
                    }
                }
            }
            return path;
        }

        public static string Create(string path, string label, params string[] files)
        {
            return Create(path, new[] { label }, files);
        }

        /// <summary>A dynamic image with one FAT volume holding a copy of a folder's tree.</summary>
        public static string CreateFrom(string path, string label, string folder)
        {
            // Makes an empty single-volume image first, then reopens it read-write to fill it.
            Create(path, label);
            using (DiscUtils.Vhd.Disk disk = new DiscUtils.Vhd.Disk(path, FileAccess.ReadWrite))
            using (FatFileSystem fat = new FatFileSystem(disk.Partitions[0].Open()))
            {
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // Cuts off the folder and its separator and turns '/' into '\' for FAT; folder
                    // "/t/C" with file "/t/C/VMs/VM1/VM1.vhd" gives "VMs\VM1\VM1.vhd".
                    string name = file.Substring(folder.Length + 1).Replace('/', '\\');
                    if (name.Contains("\\"))
                    {
                        // Creates the file's parent path, e.g. "VMs\VM1", before the file is
                        // opened in it.
                        fat.CreateDirectory(name.Substring(0, name.LastIndexOf('\\')));
                    }
                    using (Stream target = fat.OpenFile(name, FileMode.Create, FileAccess.ReadWrite))
                    using (FileStream source = File.OpenRead(file))
                    {
                        source.CopyTo(target);
                    }
                }
            }
            return path;
        }

        /// <summary>Writes a file into the first volume of an image (through its parents).</summary>
        public static void WriteFile(string image, string name, string text)
        {
            // Opening a differencing image read-write sends the write into its own layer, while
            // its parents are still read through.
            using (DiscUtils.Vhd.Disk disk = new DiscUtils.Vhd.Disk(image, FileAccess.ReadWrite))
            using (FatFileSystem fat = new FatFileSystem(disk.Partitions[0].Open()))
            {
                Write(fat, name, text);
            }
        }

        /// <summary>The text of a file on the first volume of an image, or null.</summary>
        public static string ReadFile(string image, string name)
        {
            using (DiscUtils.Vhd.Disk disk = new DiscUtils.Vhd.Disk(image, FileAccess.Read))
            using (FatFileSystem fat = new FatFileSystem(disk.Partitions[0].Open()))
            {
                // A missing file gives null rather than an exception.
                if (!fat.FileExists(name))
                {
                    return null;
                }
                using (Stream file = fat.OpenFile(name, FileMode.Open, FileAccess.Read))
                {
                    // StreamReader's default UTF-8 decoding matches the encoding Write uses.
                    return new StreamReader(file).ReadToEnd();
                }
            }
        }

        private static void Write(FatFileSystem fat, string name, string text)
        {
            // FileMode.Create truncates a file that already exists, so the new text replaces the
            // old.
            using (Stream file = fat.OpenFile(name, FileMode.Create, FileAccess.ReadWrite))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                file.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
