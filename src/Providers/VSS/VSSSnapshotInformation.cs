using System;
using System.Collections.Generic;
using System.Linq;
using WelmeVio.IO;
using WelmeVio.VSSInterop;
using WelmeVio.Traverser;
using WelmeVio.Replicator;
using System.Security.Cryptography;
using System.IO;


namespace MountToolLib.Providers.VSS
{
	/// <summary>
	/// Groups snapshot records by the volume they were taken from.
	/// </summary>
	public class VSSSnapshotInformation
	{
	    private List<VSSBackupLocationProperties> list;

		/// <summary>
		/// Reads one record per shadow copy of the machine that holds a backup.
		/// </summary>
		public VSSSnapshotInformation()
		{
			this.list = new List<VSSBackupLocationProperties>();
			using (IVssQuery query = VssFactory.CreateForQuery())
			{
				foreach (IVssSnapshotProperties snapshot in query.QuerySnapshots())
				{
					VSSBackupLocationProperties record = new VSSBackupLocationProperties(snapshot);
					if (record.HasImageFolder)
					{
						this.list.Add(record);
					}
				}
			}
		}

		/// <summary>
		/// Returns a list of all Drives that have backup images
		/// </summary>
		public List<DriveLetter> GetDevicePathsWithImages()
		{
			List<string> originalVolumeNames = new List<string>();
			foreach(VSSBackupLocationProperties record in this.list)
			{
				string originalVolumeName = record.OriginalVolumeName;
				if(!originalVolumeNames.Contains(originalVolumeName))
				{
					originalVolumeNames.Add(originalVolumeName);
				}
			}
			List<DriveLetter> drives = new List<DriveLetter>();
			foreach(string originalVolumeName in originalVolumeNames)
			{
                DriveLetter mountPoint = VSSSnapshotInformation.GetCurrentSourceDrive(originalVolumeName);
				if(mountPoint != null)
				{
					drives.Add(mountPoint);
				}
			}
			drives.Sort();
			return drives;
		}

		public List<IBackupLocationProperties> GetRestorePoints(DriveLetter drive)
		{
			string deviceName = Volume.GetVolumeName(drive.Path);
			return this.GetRestorePoints( deviceName);
		}

		/// <summary>
		/// The comparison ignores case; the result is sorted with BackupLocationPropertiesComparer.
		/// </summary>
		public List<IBackupLocationProperties> GetRestorePoints(string volumeName)
		{
			List<IBackupLocationProperties> results = new List<IBackupLocationProperties>();
			foreach(VSSBackupLocationProperties info in this.list)
			{
				if(info.OriginalVolumeName.ToLower() == volumeName.ToLower())
				{
					results.Add(info);
				}
			}
			results.Sort(new BackupLocationPropertiesComparer());
			return results;
		}

		/// <summary>
		/// Returns the first mount point that is a drive root such as "E:\", or null if there is
		/// none; a mount in a folder on another drive is not the volume's own letter.
		/// </summary>
		public static DriveLetter GetCurrentSourceDrive(string volumePath)
		{
            foreach (string m in Volume.GetVolumeMountPoints(volumePath))
            {
                if (m.Length == 3 && m.EndsWith(@":\"))
                {
                    return new DriveLetter(m[0]);
                }
            }
		    return null;
		}
	}
}
