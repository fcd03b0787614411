// The virtual disk files of the stand-in host (what Windows' virtdisk.dll does to them): .vhd
// images are created, opened with their parents and merged through DiscUtils; differencing
// images and their parent links are written here, in the VHD format (footer, dynamic header
// naming the parent, empty block table, parent locators). No .vhdx reader is at hand, so a
// .vhdx image is refused.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using DiscUtils.Streams;
using DiscUtils.Vhd;

namespace WelmeVio
{
    internal static class HostVhd
    {
        internal const int ErrorFileNotFound = 2;
        internal const int ErrorNotSupported = 50;
        internal const int ErrorInvalidParameter = 87;
        /// <summary>What opening a differencing image reports when its parent is missing.</summary>
        internal static readonly int ErrorParentMissing = unchecked((int)0xC03A0019);

        private const int BlockSize = 0x200000;
        private const int LocatorSpace = 4096;
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        static HostVhd()
        {
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(Disk).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.Fat.FatFileSystem).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.Ntfs.NtfsFileSystem).Assembly);
        }

        internal static string FullPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        /// <summary>
        /// Only a size and a choice of fixed or dynamic are taken; Windows' CreateVirtualDisk can
        /// also be given a block size, a sector size, a parent and a source disk to copy from.
        /// </summary>
        internal static void Create(string path, long size, bool fixedSize)
        {
            RefuseVhdx(path);
            using (FileStream stream = new FileStream(FullPath(path), FileMode.CreateNew, FileAccess.ReadWrite))
            using (fixedSize ? Disk.InitializeFixed(stream, Ownership.None, size) : Disk.InitializeDynamic(stream, Ownership.None, size))
            {
            }
        }

        /// <summary>Throws as opening the image would: missing, not a .vhd, or a parent missing.</summary>
        internal static void CheckOpen(string path)
        {
            Chain(path, FileAccess.Read).ForEach(layer => layer.Dispose());
        }

        /// <summary>The image with its parents, child first.</summary>
        internal static Disk OpenChain(string path, FileAccess access)
        {
            List<DiskImageFile> layers = Chain(path, access);
            return new Disk(layers, Ownership.Dispose);
        }

        private static List<DiskImageFile> Chain(string path, FileAccess access)
        {
            List<DiskImageFile> layers = new List<DiskImageFile>();
            try
            {
                string current = path;
                while (true)
                {
                    DiskImageFile layer = Open(current, layers.Count == 0 ? access : FileAccess.Read);
                    layers.Add(layer);
                    if (!layer.NeedsParent)
                    {
                        return layers;
                    }
                    bool exists;
                    current = ParentOf(current, out exists);
                    if (!exists)
                    {
                        throw new Win32Exception(ErrorParentMissing, "The parent of " + path + " is missing: " + current);
                    }
                }
            }
            catch
            {
                layers.ForEach(l => l.Dispose());
                throw;
            }
        }

        private static DiskImageFile Open(string path, FileAccess access)
        {
            RefuseVhdx(path);
            if (!File.Exists(FullPath(path)))
            {
                throw new Win32Exception(ErrorFileNotFound, "The system cannot find the file specified: " + path);
            }
            FileStream stream = new FileStream(FullPath(path), FileMode.Open, access, FileShare.ReadWrite);
            try
            {
                return new DiskImageFile(stream, Ownership.Dispose);
            }
            catch (Exception e)
            {
                stream.Dispose();
                throw new Win32Exception(ErrorInvalidParameter, path + " is not a virtual hard disk: " + e.Message);
            }
        }

        private static void RefuseVhdx(string path)
        {
            // Any path ending in x is refused with error 50, so a .vhdx image fails here even
            // though Windows' virtual disk API creates, opens and attaches .vhdx images as well as
            // .vhd ones.
            if (path.EndsWith("x", StringComparison.OrdinalIgnoreCase))
            {
                throw new Win32Exception(ErrorNotSupported, "The .vhdx format is not supported on this host: " + path);
            }
        }

        internal static ulong GetSize(string path)
        {
            using (DiskImageFile image = Open(path, FileAccess.Read))
            {
                return (ulong)image.Capacity;
            }
        }

        /// <summary>A new image at child whose reads fall through to parent.</summary>
        internal static void CreateDifferencing(string child, string parent)
        {
            RefuseVhdx(child);
            long capacity;
            Guid parentId;
            using (DiskImageFile parentImage = Open(parent, FileAccess.Read))
            {
                capacity = parentImage.Capacity;
                parentId = parentImage.UniqueId;
            }
            int entries = (int)((capacity + BlockSize - 1) / BlockSize);
            int batSize = Align(entries * 4);
            long locators = 1536 + batSize;
            byte[] footer = Footer(capacity, locators + 2 * LocatorSpace);
            using (FileStream stream = new FileStream(FullPath(child), FileMode.CreateNew, FileAccess.ReadWrite))
            {
                stream.Write(footer, 0, 512);
                stream.Write(new byte[1024], 0, 1024);
                byte[] bat = new byte[batSize];
                for (int i = 0; i < bat.Length; i++)
                {
                    bat[i] = 0xFF;
                }
                stream.Write(bat, 0, bat.Length);
                stream.Write(new byte[2 * LocatorSpace], 0, 2 * LocatorSpace);
                stream.Write(footer, 0, 512);
                WriteHeader(stream, entries, child, parent, parentId);
            }
        }

        /// <summary>Points the differencing image child at a new parent.</summary>
        internal static void SetParent(string child, string parent)
        {
            int entries;
            using (DiskImageFile image = Open(child, FileAccess.Read))
            {
                if (!image.NeedsParent)
                {
                    throw new Win32Exception(ErrorInvalidParameter, child + " is not a differencing disk");
                }
                entries = (int)((image.Capacity + BlockSize - 1) / BlockSize);
            }
            Guid parentId;
            using (DiskImageFile parentImage = Open(parent, FileAccess.Read))
            {
                parentId = parentImage.UniqueId;
            }
            using (FileStream stream = new FileStream(FullPath(child), FileMode.Open, FileAccess.ReadWrite))
            {
                WriteHeader(stream, entries, child, parent, parentId);
            }
        }

        /// <summary>The parent that the differencing image child names, and whether it exists.</summary>
        internal static string ParentOf(string child, out bool exists)
        {
            using (FileStream stream = new FileStream(FullPath(child), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] header = new byte[1024];
                stream.Position = 512;
                ReadFully(stream, header);
                if (Encoding.ASCII.GetString(header, 0, 8) != "cxsparse" || Encoding.BigEndianUnicode.GetString(header, 64, 512).TrimEnd('\0').Length == 0)
                {
                    throw new Win32Exception(ErrorInvalidParameter, child + " is not a differencing disk");
                }
                string absolute = null, relative = null;
                for (int i = 0; i < 8; i++)
                {
                    int entry = 576 + 24 * i;
                    string code = Encoding.ASCII.GetString(header, entry, 4);
                    int length = (int)BigEndian(header, entry + 8, 4);
                    long offset = BigEndian(header, entry + 16, 8);
                    if (code == "W2ku" || code == "W2ru")
                    {
                        byte[] data = new byte[length];
                        stream.Position = offset;
                        ReadFully(stream, data);
                        if (code == "W2ku") absolute = Encoding.Unicode.GetString(data);
                        else relative = Encoding.Unicode.GetString(data);
                    }
                }
                string fromRelative = relative == null ? null : FullPath(Path.Combine(Path.GetDirectoryName(FullPath(child)), relative.Replace('\\', '/')));
                string parent = absolute != null && (File.Exists(FullPath(absolute)) || fromRelative == null || !File.Exists(fromRelative)) ? absolute : fromRelative;
                exists = File.Exists(FullPath(parent));
                return parent;
            }
        }

        /// <summary>Writes every block that source holds (and the images between it and
        /// destination hold) into destination, one of its ancestors.</summary>
        internal static void Merge(string source, string destination)
        {
            List<string> chain = new List<string> { source };
            for (string current = source; !SamePath(current, destination); )
            {
                bool exists;
                current = ParentOf(current, out exists);
                if (!exists)
                {
                    throw new Win32Exception(ErrorParentMissing, destination + " is not reached from " + source);
                }
                chain.Add(current);
            }
            using (Disk merged = OpenChain(source, FileAccess.Read))
            using (Disk target = OpenChain(destination, FileAccess.ReadWrite))
            {
                byte[] buffer = new byte[BlockSize];
                for (int i = 0; i < chain.Count - 1; i++)
                {
                    using (DiskImageFile layer = Open(chain[i], FileAccess.Read))
                    using (SparseStream stored = layer.OpenContent(null, Ownership.None))
                    {
                        foreach (StreamExtent extent in stored.Extents)
                        {
                            for (long done = 0; done < extent.Length; )
                            {
                                int count = (int)Math.Min(buffer.Length, extent.Length - done);
                                merged.Content.Position = extent.Start + done;
                                ReadFully(merged.Content, buffer, count);
                                target.Content.Position = extent.Start + done;
                                target.Content.Write(buffer, 0, count);
                                done += count;
                            }
                        }
                    }
                }
            }
        }

        private static bool SamePath(string a, string b)
        {
            return FullPath(a) == FullPath(b);
        }

        private static void WriteHeader(FileStream stream, int entries, string child, string parent, Guid parentId)
        {
            byte[] header = new byte[1024];
            Encoding.ASCII.GetBytes("cxsparse").CopyTo(header, 0);
            PutBigEndian(header, 8, 8, -1);
            PutBigEndian(header, 16, 8, 1536);
            PutBigEndian(header, 24, 4, 0x00010000);
            PutBigEndian(header, 28, 4, entries);
            PutBigEndian(header, 32, 4, BlockSize);
            byte[] id = parentId.ToByteArray();
            Array.Reverse(id, 0, 4);
            Array.Reverse(id, 4, 2);
            Array.Reverse(id, 6, 2);
            id.CopyTo(header, 40);
            PutBigEndian(header, 56, 4, (long)(File.GetLastWriteTimeUtc(FullPath(parent)) - Epoch).TotalSeconds);
            byte[] name = Encoding.BigEndianUnicode.GetBytes(Path.GetFileName(parent.Replace('\\', '/')));
            Array.Copy(name, 0, header, 64, Math.Min(name.Length, 512));
            long locators = 1536 + Align(entries * 4);
            string relative = Relative(Path.GetDirectoryName(FullPath(child)), FullPath(parent));
            WriteLocator(stream, header, 0, "W2ku", parent, locators);
            WriteLocator(stream, header, 1, "W2ru", relative, locators + LocatorSpace);
            PutBigEndian(header, 36, 4, Checksum(header, 36));
            stream.Position = 512;
            stream.Write(header, 0, header.Length);
        }

        private static void WriteLocator(FileStream stream, byte[] header, int index, string code, string path, long offset)
        {
            byte[] data = Encoding.Unicode.GetBytes(path);
            if (data.Length > LocatorSpace)
            {
                throw new Win32Exception(ErrorInvalidParameter, "The parent path is too long: " + path);
            }
            int entry = 576 + 24 * index;
            Encoding.ASCII.GetBytes(code).CopyTo(header, entry);
            PutBigEndian(header, entry + 4, 4, LocatorSpace);
            PutBigEndian(header, entry + 8, 4, data.Length);
            PutBigEndian(header, entry + 16, 8, offset);
            stream.Position = offset;
            stream.Write(new byte[LocatorSpace], 0, LocatorSpace);
            stream.Position = offset;
            stream.Write(data, 0, data.Length);
        }

        private static byte[] Footer(long capacity, long end)
        {
            byte[] footer = new byte[512];
            Encoding.ASCII.GetBytes("conectix").CopyTo(footer, 0);
            PutBigEndian(footer, 8, 4, 2);
            PutBigEndian(footer, 12, 4, 0x00010000);
            PutBigEndian(footer, 16, 8, 512);
            PutBigEndian(footer, 24, 4, (long)(DateTime.UtcNow - Epoch).TotalSeconds);
            Encoding.ASCII.GetBytes("mtlb").CopyTo(footer, 28);
            PutBigEndian(footer, 32, 4, 0x00010000);
            Encoding.ASCII.GetBytes("Wi2k").CopyTo(footer, 36);
            PutBigEndian(footer, 40, 8, capacity);
            PutBigEndian(footer, 48, 8, capacity);
            PutBigEndian(footer, 56, 4, Geometry(capacity));
            PutBigEndian(footer, 60, 4, 4);
            Guid.NewGuid().ToByteArray().CopyTo(footer, 68);
            PutBigEndian(footer, 64, 4, Checksum(footer, 64));
            return footer;
        }

        /// <summary>Cylinders, heads and sectors per track, as the VHD format computes them.</summary>
        private static long Geometry(long capacity)
        {
            long sectors = Math.Min(capacity / 512, 65535L * 16 * 255);
            long perTrack, heads, cylinderTimesHeads;
            if (sectors >= 65535L * 16 * 63)
            {
                perTrack = 255;
                heads = 16;
                cylinderTimesHeads = sectors / perTrack;
            }
            else
            {
                perTrack = 17;
                cylinderTimesHeads = sectors / perTrack;
                heads = Math.Max((cylinderTimesHeads + 1023) / 1024, 4);
                if (cylinderTimesHeads >= heads * 1024 || heads > 16)
                {
                    perTrack = 31;
                    heads = 16;
                    cylinderTimesHeads = sectors / perTrack;
                }
                if (cylinderTimesHeads >= heads * 1024)
                {
                    perTrack = 63;
                    heads = 16;
                    cylinderTimesHeads = sectors / perTrack;
                }
            }
            return ((cylinderTimesHeads / heads) << 16) | (heads << 8) | perTrack;
        }

        private static string Relative(string fromFolder, string to)
        {
            Uri from = new Uri(fromFolder.TrimEnd('/') + "/");
            return ".\\" + Uri.UnescapeDataString(from.MakeRelativeUri(new Uri(to)).ToString()).Replace('/', '\\');
        }

        private static int Align(int size)
        {
            return (size + 511) / 512 * 512;
        }

        private static uint Checksum(byte[] data, int checksumOffset)
        {
            uint sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (i < checksumOffset || i >= checksumOffset + 4)
                {
                    sum += data[i];
                }
            }
            return ~sum;
        }

        private static void PutBigEndian(byte[] data, int offset, int length, long value)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                data[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        private static long BigEndian(byte[] data, int offset, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        private static void ReadFully(Stream stream, byte[] buffer, int count = -1)
        {
            count = count < 0 ? buffer.Length : count;
            for (int done = 0; done < count; )
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                done += read;
            }
        }
    }
}
