// File operations of the stand-in host: showing a tree of files at another folder (hard links,
// as a mounted volume shows the same data) and taking it away again.
using System;
using System.IO;
using Mono.Unix;

namespace WelmeVio
{
    internal static class HostFiles
    {
        /// <summary>Makes every file below source appear at the same place below target.</summary>
        internal static void LinkTree(string source, string target, string skip)
        {
            Directory.CreateDirectory(target);
            foreach (string folder in Directory.GetDirectories(source))
            {
                LinkTree(folder, Path.Combine(target, Path.GetFileName(folder)), null);
            }
            foreach (string file in Directory.GetFiles(source))
            {
                if (!string.Equals(Path.GetFileName(file), skip, StringComparison.OrdinalIgnoreCase))
                {
                    Link(file, Path.Combine(target, Path.GetFileName(file)));
                }
            }
        }

        /// <summary>A hard link, or a copy where the file system takes no link.</summary>
        internal static void Link(string existing, string link)
        {
            try
            {
                new UnixFileInfo(existing).CreateLink(link);
            }
            catch (Exception)
            {
                File.Copy(existing, link);
            }
        }

        /// <summary>Removes everything in the folder, keeping the folder itself.</summary>
        internal static void Empty(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
            foreach (string sub in Directory.GetDirectories(folder))
            {
                Directory.Delete(sub, true);
            }
        }
    }
}
