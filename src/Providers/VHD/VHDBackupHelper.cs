/*
 * Static helpers for the imaging-backup layout, in which a WindowsImageBackup folder holds one
 * folder per computer. They find such folders, build a computer's backup directory, classify
 * virtual disk files by extension, and map volume GUIDs to backed-up VHD files or to local fixed
 * drive letters. GetXMLDocument reads a file's bytes through a backup-privileged stream with
 * retries when the path contains '?', and through a shared FileStream otherwise. It then tries
 * UTF-16, then UTF-8 without the declaration, then a raw stream. The path-string helpers do not
 * touch the disk.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using WelmeVio.Diagnostics;
using WelmeVio.IO;
using WelmeVio.Logging;
using WelmeVio.Traverser;
using WelmeVio.Replicator;
using WelmeVio.Replicator.Privileges;

using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Providers.VHD
{
	static public class VHDBackupHelper
	{
		/// <summary>
		/// Name of the top-level folder of an imaging backup; paths are searched for and built
		/// around it.
		/// </summary>
		public const String IMAGING_BACKUP_DIR = "WindowsImageBackup";

		static public String TrimWindowsImageBackupFolderFromPath(String pathToTrim)
		{
			// The match is ordinal and case-sensitive, and everything from the first occurrence on
			// is dropped: "E:\WindowsImageBackup\PC1" gives "E:\".
			if (pathToTrim.Contains(IMAGING_BACKUP_DIR))
			{
				return pathToTrim.Substring(0, pathToTrim.IndexOf(IMAGING_BACKUP_DIR));
			}
			else
			{
				return pathToTrim;
			}
		}

        /// <summary>
        /// Each extension test is an ordinal, case-insensitive suffix check, and the four suffixes
        /// don't overlap: a name ending ".avhd" or ".vhdx" does not end in ".vhd".
        /// </summary>
        static public bool IsVhd(String path)
        {
            return path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase);
        }

        static public bool IsVhdx(String path)
        {
            return path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase);
        }

        static public bool IsAvhd(String path)
        {
            return path.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase);
        }

        static public bool IsAvhdx(String path)
        {
            return path.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase);
        }

        static public bool IsVhdOrAvhd(String path)
        {
            return IsVhd(path) || IsAvhd(path);
        }

        static public bool IsVhdxOrAvhdx(String path)
        {
            return IsVhdx(path) || IsAvhdx(path);
        }

        static public bool IsVhdOrVhdx(String path)
        {
            return IsVhd(path) || IsVhdx(path);
        }

        static public bool IsAvhdOrAvhdx(String path)
        {
            return IsAvhd(path) || IsAvhdx(path);
        }

        /// <summary>
        /// True for any of .vhd, .vhdx, .avhd and .avhdx.
        /// </summary>
        static public bool IsVirtualDiskFile(String path)
        {
            return IsVhdOrVhdx(path) || IsAvhdOrAvhdx(path);
        }

		static public bool DirectoryExists(String dir)
		{
			// A null path returns false here instead of reaching Directory.Exists.
			if (dir == null)
			{
				return false;
			}
			else if (Directory.Exists(dir))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		static public bool DoesPathContainsImageBackupDir(String dir)
		{
            // Trailing backslashes are trimmed, so "E:\" and "E:" both test
            // "E:\WindowsImageBackup\".
            String fullDir = dir.TrimEnd(new char[] { '\\' });
            return Directory.Exists(fullDir + "\\" + VHDBackupHelper.IMAGING_BACKUP_DIR + "\\");
        }

		static public int NumberOfComputersImagedInPath(String RootPath)
		{
			// Counts the WindowsImageBackup folders found within depth 3 of RootPath.
			return VHDBackupHelper.SearchFilePathForFolders(RootPath, VHDBackupHelper.IMAGING_BACKUP_DIR, 3).Length;
		}

		static public List<DriveLetter> GetRemovableDrivesWithImages()
		{
			List<Char> detectedDevices = new List<char>(DriveDetection.DetectQuikStorDrives());
			List<DriveLetter> availableImages = new List<DriveLetter>();
			foreach (Char deviceLetter in detectedDevices)
			{
                DriveLetter driveLetter = new DriveLetter(deviceLetter);
                // Only drives whose root holds a WindowsImageBackup folder are kept, in detection
                // order.
                if (VHDBackupHelper.DoesPathContainsImageBackupDir(driveLetter.Path))
                {
                    availableImages.Add(driveLetter);
                }
			}
			return availableImages;
		}

		static public bool FolderHasContents(String FolderPath)
		{
			bool HasContents = false;

			// Any exception, such as a missing or unreadable folder, leaves the result false.
			try
			{
				if (Directory.GetFiles(FolderPath).Length != 0)
				{
					HasContents = true;
				}

				if (!HasContents)
				{
					// Subfolders are only listed when no files were found.
					if (Directory.GetDirectories(FolderPath).Length != 0)
					{
						HasContents = true;
					}
				}
			}
			catch (Exception)
			{
			}

			return HasContents;
		}

		static public String GetVHDBackupDirectory(String ComputerName, String DevicePath)
		{
			// Only the part before the first dot is used: "PC1.lab" with "E:" gives
			// "E:\WindowsImageBackup\PC1"; a name without a dot is used whole.
			int ComputerNameEnd = ComputerName.IndexOf(".");

			if (ComputerNameEnd == -1)
			{
				ComputerNameEnd = ComputerName.Length;
			}

			string VhdComputerName = ComputerName.Substring(0, ComputerNameEnd);

            return DevicePath + "\\" + VHDBackupHelper.IMAGING_BACKUP_DIR + "\\" + VhdComputerName;
		}

		static public Dictionary<Guid, Path> GetHostVolumesAndVhds(String ComputerName, String DevicePath)
		{
            Dictionary<Guid, Path> output = new Dictionary<Guid, Path>();

			Path BackupDir = Path.FromString(VHDBackupHelper.GetVHDBackupDirectory(ComputerName, DevicePath));

			// The "*.vhd*" pattern takes both .vhd and .vhdx files under the backup directory.
			WildcardSelection vhdSelection = 
                new WildcardSelection("*.vhd*", @"\", true, Applicability.Files);
			Filter vhdFilter = vhdSelection.Filter;
			WelmeVio.Traverser.Traverser traverser = new FilesystemTraverser(BackupDir);
            traverser = new FilterTraverser(vhdFilter, traverser);

			foreach (Path file in traverser.GetAllFiles())
			{
				try
				{
					// The file name without its extension must parse as a GUID. A name that
					// doesn't, or a GUID that was already added, throws and is skipped, so the
					// first file seen for a GUID wins.
					Guid volumeGuid = new Guid(file.FileName.Name.Substring(0, file.FileName.Name.LastIndexOf('.')));
					output.Add(volumeGuid, file);
				}
				catch
				{
					continue;
				}
			}

			return output;
		}

		static public Dictionary<Guid, DriveLetter> GetLocalVolumesAndDrives()
		{
			Dictionary<Guid, DriveLetter> output = new Dictionary<Guid, DriveLetter>();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				// HACK!!! DriveInfo.Exists for empty CD doesn't work
				//IsReady FileInfo == false if empty drive detected
				if (drive.DriveType != DriveType.Fixed)
				{
					continue;
				}

                // Only fixed drives get this far.
                string volumeGuid = Volume.GetVolumeName(drive.RootDirectory.FullName);

                if (string.IsNullOrEmpty(volumeGuid))
                {
                    // can't get to the volume
                    continue; 
                }

				try 
				{
					// A volume name of the form \\?\Volume{…}\ loses its backslashes, question
					// marks and "Volume", leaving "{…}" for the Guid constructor. Parse failures
					// and duplicate GUIDs are caught, and the drive is skipped.
					volumeGuid = volumeGuid.Trim(new char[] {'\\', '?'}).Replace("Volume","");
					Guid item = new Guid(volumeGuid);
					// The key is the volume GUID; the value is the drive letter, taken from the
					// first character of the drive's name.
					output.Add(item, new DriveLetter(drive.Name[0]));
				}
				catch 
				{
					continue;
				}
			}
			return output;
		}

		static public String CleanMachineName(String NameToClean)
		{
			// Keeps the text after the last backslash: "\\HOST\PC1" gives "PC1". With no
			// backslash, LastIndexOf returns -1 and the whole name comes back.
			int Slash = NameToClean.LastIndexOf("\\");

			return NameToClean.Substring(Slash + 1);
		}

		static public String CleanLogicalPath(String PathToClean)
		{
			// Keeps the text from one character before the first colon, which drops any prefix
			// before a drive letter: "\\?\C:\data" gives "C:\data".
			int Slash = PathToClean.IndexOf(":");

			// A path with no ':' at index 1 or later, such as an empty one, is returned as it is.
			return Slash < 1 ? PathToClean : PathToClean.Substring(Slash - 1);
		}

		static public XmlDocument GetXMLDocument(String XMLFilePath)
		{
			// A null or empty path yields null without touching the disk.
			if (String.IsNullOrEmpty(XMLFilePath))
			{
				return null;
			}

			byte[] binaryFile = null;

            if (XMLFilePath.Contains("?"))
            {
                // This implies that it's a path within a VSS snapshot, so we
                // need to use the backup stream read approach, otherwise it's OK to use
                // the normal file access approach.

                int retries = 0;

                Exception lastException = null;

                // At most five attempts are made, 200 ms apart. retries reaches 6 only when all
                // five fail; a success on the fifth attempt breaks with retries at 5. So the last
                // exception is rethrown only after five failures.
                while (retries++ < 5)
                {
                    try
                    {
                        binaryFile = ReadBinaryFileUsingBackupStream(XMLFilePath);
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        System.Threading.Thread.Sleep(200);
                        continue;
                    }
                    break;
                }

                if (retries > 5)
                {
                    throw lastException;
                }

            }
            else
            {
                binaryFile = ReadBinaryFileUsingBinaryReader(XMLFilePath);
            }

            // load  a XMLDocument having converted from the Unicode and UTF8 encoding.
            // Unicode
            String fileContents = new UnicodeEncoding().GetString(binaryFile);
            // XML allows no whitespace before a declaration, so the decoded text is trimmed first.
            fileContents = fileContents.Trim();
            XmlDocument unicodeXmlFile = new XmlDocument();

            try
            {
                unicodeXmlFile.LoadXml(fileContents);
            }
            catch (XmlException)
            {
                // A parse failure moves on to the next decoding; any other exception ends the
                // whole method with null.
                unicodeXmlFile = null;
            }
            catch (Exception)
            {
                return null;
            }

            if (unicodeXmlFile != null)
            {
                return unicodeXmlFile;
            }
            // UTF8
            fileContents = new UTF8Encoding().GetString(binaryFile);
            fileContents = fileContents.Trim();

            // Everything through the first "?>" is removed before the UTF-8 text is parsed, so
            // only the body is loaded.
            fileContents = CleanXMLOfDefinition(fileContents);

            XmlDocument utf8XmlFile = new XmlDocument();
            try
            {
                utf8XmlFile.LoadXml(fileContents);
            }
            catch (XmlException)
            {
                utf8XmlFile = null;
            }
            catch (Exception)
            {
                return null;
            }

            if (utf8XmlFile != null)
            {
                return utf8XmlFile;
            }

            // load  a  binaryFile
            XmlDocument newXMLFile;
            try
            {
                // As a last resort, the raw bytes go to XmlDocument.Load, which works out the
                // encoding itself from a byte-order mark or declaration.
                MemoryStream stream = new MemoryStream(binaryFile);
                stream.Flush();
                stream.Position = 0;
                newXMLFile = new XmlDocument();
                newXMLFile.Load(stream);
            }
            catch (Exception)
            {
                return null;
            }

            return newXMLFile;
		}

        private static byte[] ReadBinaryFileUsingBinaryReader(String XMLFilePath)
        {
            // FileShare.ReadWrite lets the file be opened while another process has it open for
            // writing.
            using (FileStream fileStream = new FileStream(XMLFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] binaryFile = new byte[fileStream.Length];
                int remaining = (int)fileStream.Length;
                using (BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    int sum = 0, read = 0;
                    do
                    {
                        // Read may return fewer bytes than asked, so the loop advances by what was
                        // read and stops at the end of the stream, leaving any unread tail as
                        // zeros.
                        read = binaryReader.Read(binaryFile, sum, remaining);
                        if (read == 0)
                            break;

                        sum += read;
                        remaining -= read;
                    } while (remaining > 0);

                    return binaryFile;
                }
            }
        }

        private static byte[] ReadBinaryFileUsingBackupStream(String XMLFilePath)
        {
            using (Privilege privilege = new Privilege("SeBackupPrivilege"))
            {
                // The backup privilege is enabled before the stream is opened and stays held by
                // the using block until the bytes are read.
                privilege.Enable();
                using (Stream backupStream = new BackupMainDataStreamRead(XMLFilePath, false))
                {
                    byte[] binaryFile = new byte[backupStream.Length];
                    int remaining = (int)backupStream.Length;

                    int sum = 0, read = 0;
                    do
                    {
                        // Same partial-read loop as in ReadBinaryFileUsingBinaryReader.
                        read = backupStream.Read(binaryFile, sum, remaining);
                        if (read == 0)
                            break;

                        sum += read;
                        remaining -= read;
                    } while (remaining > 0);

                    return binaryFile;
                }
            }
        }

		// UTF16(Unicode)(=".NET標準")文字列を、(処理系に依存しない) UTF8文字列に変換する
		public static String ConvertUnicodeToUTF8(String unicodeString)
		{
			System.Text.Encoding utf8 = System.Text.Encoding.UTF8;

			System.Text.Encoding utf16 = System.Text.Encoding.Unicode;


			// The string is encoded to UTF-16 bytes, converted to UTF-8 bytes and decoded back, so
			// the result is again an ordinary .NET string.
			byte[] utf16_bytes = utf16.GetBytes(unicodeString);

			byte[] utf8_bytes = System.Text.Encoding.Convert(utf16, utf8, utf16_bytes);

			char[] utf8_chars = new char[utf8.GetCharCount(utf8_bytes, 0, utf8_bytes.Length)];

			utf8.GetChars(utf8_bytes, 0, utf8_bytes.Length, utf8_chars, 0);

			return new String(utf8_chars);
		}

		/// <summary>
		/// This returns any one file below the folder, irrespective of depth
		/// Use a synchroniozed approach to search the directory tree
		/// </summary>
		/// <param name="DrivePath">Drive path to search</param>
		/// <param name="Filter">*.txt for eaxample</param>
		/// <returns>A "first" file</returns>
		static public String SearchFilePath(String DrivePath, String Filter)
		{
            FilesystemTraverser normalTraverser = new FilesystemTraverser(Path.FromString(DrivePath));
            // A missing directory returns an empty string, the same value as finding no match.
            if (!normalTraverser.DirectoryExists())
            {
                return "";
            }
            FilterTraverser filteredTraverser = new FilterTraverser(new FilePathFilterWildcard(Filter), normalTraverser);
			
			// Only the first match the filtered traverser yields is returned.
			foreach (Path file in filteredTraverser.GetAllFiles())
            {
                return file.LogicalPath;
			}
			return "";
		}

		/// <summary>
		/// Searches the path for folders at a certain location - give it * to use wildcards
		/// 
		/// .WindowsImageBackup - Computer name - Backup date - Folder
		/// 1							2			3				4
		/// 
		/// Use 3 to search level 3 for folders to give you the computer name
		/// </summary>
		/// <param name="DrivePath">The drive path</param>
		/// <param name="Filter">The filter of the thing to search for</param>
		/// <param name="Depth">The depth (see notes)</param>
		/// <returns>An array of strings - folders that are that depth</returns>
		static public String[] SearchFilePathForFolders(String DrivePath, String Filter, int Depth)
		{
            FilesystemTraverser fileTraverser = new FilesystemTraverser(Path.FromString(DrivePath));
            // The depth filter bounds the walk to Depth levels, as DepthBoundedFilter counts them.
            FilterTraverser depthTraverser = new FilterTraverser(new DepthBoundedFilter(Depth), fileTraverser);

			List<String> results = new List<String>();

            foreach (Walker.WalkResult r in depthTraverser.Walk())
			{
                String fileLocation = r.Path.LogicalPath;

                // Filter is matched as a literal, case-sensitive suffix of the logical path, and
                // the path must be strictly longer. So "D:\WindowsImageBackup" matches
                // "WindowsImageBackup", but the bare name alone does not.
                if (fileLocation.Length > Filter.Length && 
                    fileLocation.Substring(fileLocation.Length - Filter.Length) == Filter)
				{
                    results.Add(r.Path.LogicalPath);
				}
			}

			return results.ToArray();
		}

		static public String TranslatePath(String exposedHostPath, String originalHostedPath)
		{
			// The part of the original path after its first backslash is appended: "X:\snap" and
			// "C:\data\a.xml" give "X:\snap\data\a.xml".
			return System.IO.Path.Combine(exposedHostPath, GetRelativePath(originalHostedPath));
		}

		static public String GetRelativePath(String sourceFileName)
		{
			int firstSlash = sourceFileName.IndexOf("\\");
			if (firstSlash == -1)
			{
				return sourceFileName;
			}
			return sourceFileName.Substring(firstSlash + 1);
		}

		static public String CleanXMLOfDefinition(String XMLToClean)
		{
			// Cuts through the first "?>": "<?xml version="1.0"?><a/>" gives "<a/>". Text without
			// "?>" is returned unchanged.
			int EndHeaderLocation = XMLToClean.IndexOf("?>");
			if (EndHeaderLocation > -1)
			{
				return XMLToClean.Substring(EndHeaderLocation + 2);
			}
			
			return XMLToClean;
		}

		static public void DurationLog(PerformanceTimer timer, String comment)
		{
            double duration = timer.Duration * 1000;
		}
	}
}
