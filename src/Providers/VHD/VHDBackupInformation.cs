using System;
using System.Collections.Generic;
using System.Linq;

using WelmeVio.IO;


namespace MountToolLib.Providers.VHD
{
	[Serializable]
	public class VHDBackupInformation : IComparable
	{
		private String machineName;
		private List<DriveVolumeInfo> vhdData = new List<DriveVolumeInfo>();

		public VHDBackupInformation(String machineName)
		{
			this.machineName = machineName;
		}

		/// <summary>Returns an array of drives found in this VSS backup</summary>
		/// <returns>array of drives found in the VSS backup, empty array if there are none</returns>
		public virtual DriveVolumeInfo[] Drives
		{
			get
			{
				List<DriveVolumeInfo> drivesList = new List<DriveVolumeInfo>(vhdData);
				drivesList.Sort();
				return drivesList.ToArray();
			}

		}

		public String MachineName
		{
			get
			{
				return machineName;
			}
		}

		public virtual void Add(DriveVolumeInfo info)
		{
			vhdData.Add(info);
		}

		public DriveVolumeInfo GetVolumeForPath(string path)
		{
			return GetVolumeForPath(vhdData.ToArray(), path);
		}

		public static DriveVolumeInfo GetVolumeForPath(DriveVolumeInfo[] volumes, string path)
		{
			List<DriveLetter> DrivesToSearch = new List<DriveLetter>();

			// Only the first character of path is used as the drive letter, so path must not be
			// empty.
			DrivesToSearch.Add(new DriveLetter(path[0]));

			foreach (DriveVolumeInfo p in volumes)
			{
				if (p.Matches(DrivesToSearch))
				{
					return p;
				}
			}

			return null;
		}

		public bool HasDrives
		{
			get
			{
				return Drives.Length != 0;
			}
		}

		public String GetVHDLogicalPath(DriveLetter DriveLetter)
		{
			// Throws NullReferenceException when no entry has that drive.
			return vhdData.Find(
                delegate(DriveVolumeInfo p) { return p.Drive == DriveLetter; }
            ).LogicalPath;
		}

		/// <summary>
		/// Used for when the data is sent down the wire, it has to be split into multiple
		/// "chunks" due to the limitations of transferring XML. As such, when the client 
		/// receives the info, it can check with this method to determine if the particular
		/// chunk has everything it needs to do its work
		/// </summary>
		/// <returns>True if there are no local information needs</returns>
		public bool DataIsComplete
		{
			get
			{
				return DataCompleteCheck();
			}
		}

		private bool DataCompleteCheck()
		{
			foreach (DriveVolumeInfo driveInfo in vhdData)
			{
				if (!driveInfo.DataIsComplete)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Combines the information contained in this class with another one,
		/// adding the information along the way. 
		/// </summary>
		/// <param name="NewData">The new data</param>
		/// <param name="originalMachineName">The original name of the machine</param>
		public void CombineInformation(VHDBackupInformation NewData, string originalMachineName)
		{
			DataMerger merger = new DataMerger();
			// MergeStrings may give an empty result, so the caller's original name is used in its
			// place.
			machineName = merger.MergeStrings(machineName, NewData.MachineName, false);
			if (String.IsNullOrEmpty(machineName))
			{
				machineName = originalMachineName;
			}   
			
			foreach (DriveVolumeInfo vhdInfo in NewData.vhdData)
			{
				// Entries are merged by drive letter. Entries from the guest constructor all have
				// DriveLetter.None, so several of them collapse into the first.
				DriveVolumeInfo existingDriveVolume = vhdData.Find(
                    delegate(DriveVolumeInfo p) 
                    { return p.Drive == vhdInfo.Drive; });
				if (existingDriveVolume == null)
				{
					vhdData.Add(vhdInfo);
				}
				else
				{
					existingDriveVolume.CombineInformation(vhdInfo);
				}
			}
		}

		public int CompareTo(object other)
		{
			VHDBackupInformation otherData = (VHDBackupInformation)other;
			// Ordering is by machine name only, and comparison is culture-sensitive.
			return this.MachineName.CompareTo(otherData.MachineName);
		}
	}
}
