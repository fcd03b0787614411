// Stand-in for the maker's WelmeVio.IO. Drive letters, volumes and disks are those of the
// stand-in host (HostMachine); files are read and written on the real file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelmeVio.IO
{
    /// <summary>A drive letter; its Path is the drive's folder in the stand-in host.</summary>
    [Serializable]
    public class DriveLetter : IComparable
    {
        private readonly char letter;

        public DriveLetter(char letter)
        {
            this.letter = char.ToUpperInvariant(letter);
        }

        /// <summary>No drive letter.</summary>
        public static DriveLetter None
        {
            get { return new DriveLetter('\0'); }
        }

        public char Letter
        {
            get { return letter; }
        }

        /// <summary>"C:", or empty for None.</summary>
        public string Drive
        {
            get { return this == None ? "" : letter + ":"; }
        }

        /// <summary>The root folder of the drive, ending in a separator.</summary>
        public string Path
        {
            get { return this == None ? null : HostMachine.DriveFolder(letter) + System.IO.Path.DirectorySeparatorChar; }
        }

        public int CompareTo(object obj)
        {
            DriveLetter other = obj as DriveLetter;
            return other == null ? 1 : letter.CompareTo(other.letter);
        }

        public static bool operator ==(DriveLetter a, DriveLetter b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(DriveLetter a, DriveLetter b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            DriveLetter other = obj as DriveLetter;
            return !ReferenceEquals(other, null) && other.letter == letter;
        }

        public override int GetHashCode()
        {
            return letter.GetHashCode();
        }

        public override string ToString()
        {
            return Drive;
        }
    }

    public static class StorageInfo
    {
        public const ulong BlockSize512 = 512;

        public static ulong RoundUpToBlockSize(ulong size, ulong blockSize)
        {
            return (size + blockSize - 1) / blockSize * blockSize;
        }
    }

    public static class FileRoutines
    {
        public static bool Exists(string path)
        {
            return File.Exists(HostMachine.Resolve(path));
        }
    }

    public static class PathHandler
    {
        /// <summary>The name with every character that Windows forbids in a file name replaced by '_'.</summary>
        public static string SanitizePath(string path)
        {
            StringBuilder result = new StringBuilder(path);
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] < 32 || "<>:\"/\\|?*".IndexOf(result[i]) >= 0)
                {
                    result[i] = '_';
                }
            }
            return result.ToString();
        }
    }

    public static class DriveDetection
    {
        /// <summary>The removable drives of the host.</summary>
        public static char[] DetectQuikStorDrives()
        {
            List<char> drives = new List<char>();
            string folder = System.IO.Path.Combine(HostMachine.Root, "drives");
            foreach (string marker in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.removable") : new string[0])
            {
                string letter = System.IO.Path.GetFileNameWithoutExtension(marker);
                if (letter.Length == 1 && Directory.Exists(HostMachine.DriveFolder(letter[0])))
                {
                    drives.Add(char.ToUpperInvariant(letter[0]));
                }
            }
            drives.Sort();
            return drives.ToArray();
        }
    }

    /// <summary>Reads the main data stream of a file, the way a backup program opens it.</summary>
    public class BackupMainDataStreamRead : FileStream
    {
        public BackupMainDataStreamRead(string path, bool write)
            : base(HostMachine.Resolve(path), FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
        {
        }
    }
}
