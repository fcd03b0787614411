/*
 * Wraps a Virtual Disk Service disk, caching its properties at construction and deriving the
 * Windows device number from the disk name. Its volumes are the pack's volumes whose ids appear
 * among this disk's extents, matched either from a caller-supplied list or lazily on first read of
 * Volumes. It can also bring the disk online, compare it with a SCSI address and list its
 * partitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	public class VDSDisk
	{
		#region Local Variables
		protected IVdsDisk disk;
		/// <summary>
		/// Snapshot from GetProperties that Status, IsOnline, EnsureOnline and Matches all read;
		/// only SetOnline refreshes it.
		/// </summary>
		protected VDS_DISK_PROP props;
		protected uint deviceNumber;
		protected List<VDS_VOLUME_PROP> volumes;
		#endregion Local Variables

		#region Constructor
		public uint DeviceNumber
		{
			get
			{
				return deviceNumber;
			}
		}

		public string DriveDeviceID
		{
			get
			{
				return string.Format(@"\\.\PHYSICALDRIVE{0}", DeviceNumber);
			}
		}

		public VDS_DISK_STATUS Status
		{
			get { return props.Status; }
		}

		public List<VDS_VOLUME_PROP> Volumes
		{
			get 
			{
				// The field is null until the first match, so the first read queries the pack and
				// later reads reuse the stored list.
				if (volumes == null)
				{
					var packVols = GetPackVolumes();
					MatchVolumes(packVols);
				}
				return volumes; 
			}
		}

		public VDSDisk(IVdsDisk disk, List<IVdsVolume> packVols)
			: this(disk)
		{
			MatchVolumes(packVols);
		}

		public VDSDisk(IVdsDisk disk)
		{
			this.disk = disk;
			this.disk.GetProperties(out props);
			deviceNumber = WelmeVio.IO.Volume.GetDriveNum(props.pwszName);
		}
		#endregion Constructor

		public bool IsOnline
		{
			get
			{
				return props.Status == VDS_DISK_STATUS.VDS_DS_ONLINE;
			}
		}

		public List<IVdsVolume> GetPackVolumes()
		{
			IVdsPack pack;
			disk.GetPack(out pack);
			return VDS.GetPackVolumes(pack);
		}

		public bool EnsureOnline()
		{
			if (IsOnline)
			{
				return true;
			}
			return SetOnline();
		}
		public bool SetOnline()
		{
			// A disk that is not an IVdsDisk2 fails the cast; that failure, or any failure of
			// SetSANMode, is caught and reported as false.
			try
			{
				((IVdsDisk2)disk).SetSANMode(true);
				// Success is what the disk now reports, and Status and IsOnline follow it.
				this.disk.GetProperties(out props);
				return IsOnline;
			}
			catch { }
			return false;
		}

		public bool Matches(int path, int target, int lun, int port)
		{
			string name = props.pwszDiskAddress;
			// Arguments go into the string in a different order than they are taken: Matches(0, 1,
			// 2, 3) builds Port3Path0Target1Lun2, which is compared exactly against the disk
			// address.
			string match = string.Format(@"Port{0}Path{1}Target{2}Lun{3}", port, path, target, lun);
			return name == match;
		}

		public void MatchVolumes(List<IVdsVolume> packVols)
		{
			// This local list is named props and hides the disk-properties field for the rest of
			// the method.
			List<VDS_VOLUME_PROP> props = packVols.ConvertAll<VDS_VOLUME_PROP>(delegate(IVdsVolume vol) 
			{
				VDS_VOLUME_PROP prop;
				vol.GetProperties(out prop);
				return prop;
			});

			VDS_DISK_EXTENT[] extents = null;
			try
			{
				IntPtr rgDiskExtents;
				uint nNumberOfExtents;
				disk.QueryExtents(out rgDiskExtents, out nNumberOfExtents);
				var ptr = rgDiskExtents;
				var res = new List<VDS_DISK_EXTENT>();
				// Extents come back as one contiguous unmanaged array; each step reads a structure
				// and advances the pointer by its marshaled size, and the block is freed once all
				// are copied.
				while (nNumberOfExtents > 0)
				{
					VDS_DISK_EXTENT extent = (VDS_DISK_EXTENT)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(VDS_DISK_EXTENT));
					res.Add(extent);
					ptr = new IntPtr(ptr.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(extent));
					nNumberOfExtents--;
				}
				System.Runtime.InteropServices.Marshal.FreeCoTaskMem(rgDiskExtents);

				extents = res.ToArray();
			}
			catch (StackOverflowException) { throw; }
			catch { }

			// If the query threw, no extents are known and every volume is dropped. With pack
			// volumes A and B and extents naming only A, Volumes holds just A, and a volume with
			// an empty id never matches.
			List<VDS_DISK_EXTENT> allExtents = new List<VDS_DISK_EXTENT>(extents ?? new VDS_DISK_EXTENT[0]);
			this.volumes = props.FindAll(delegate(VDS_VOLUME_PROP volProp) 
			{ 
				if (volProp.id == Guid.Empty) return false;
				return allExtents.Exists(delegate(VDS_DISK_EXTENT extent) { return extent.volumeId == volProp.id; });
			});

		}

		/// <summary>
		/// Queries partition information
		/// </summary>
		public VDS_PARTITION_PROP[] QueryPartitions()
		{
			IVdsAdvancedDisk advDisk = (IVdsAdvancedDisk)disk;
			VDS_PARTITION_PROP[] partitions = null;
			int partitionCount = -1;
			try
			{
				advDisk.QueryPartitions(out partitions, out partitionCount);
			}
			catch 
			{ 
			}
			// partitionCount starts at -1, so a failed query and a disk with no partitions both
			// return an empty array rather than null.
			if (partitionCount <= 0)
			{
				return new VDS_PARTITION_PROP[0];
			}
			return partitions;
		}

		public virtual void Dump()
		{
			Console.WriteLine("-> Disk Name=" + props.pwszName);
			Console.WriteLine("-> Disk Friendly=" + props.pwszFriendlyName);
			Console.WriteLine("-> Disk Address=" + props.pwszDiskAddress);
			Console.WriteLine("-> Disk Adaptor Name=" + props.pwszAdaptorName);
			Console.WriteLine("-> Disk Device Path=" + props.pwszDevicePath);
			Console.WriteLine("-> Disk Partition Style=" + props.PartitionStyle);
			Console.WriteLine("-> Disk Status={0}", props.Status);

            // The field is checked rather than the property, so dumping never triggers the pack
            // query; volumes are listed only after they have been matched.
            if (volumes != null)
            {
                foreach (var vol in this.Volumes)
                {
                    Console.WriteLine("-> -> Volume Name={0}", vol.pwszName);
                    Console.WriteLine("-> -> Volume Type={0}", vol.type);
                    Console.WriteLine("-> -> Volume Size={0}", WelmeVio.Text.SimpleByteSizeFormatter.FormatSize(vol.ullSize));
                    Console.WriteLine("-> -> Volume Health={0}", vol.health);
                    Console.WriteLine("-> -> Volume Status={0}", vol.status);
                    Console.WriteLine("-> -> Volume TransitionState={0}", vol.TransitionState);
                    Console.WriteLine("-> -> Volume Flags={0}", vol.ulFlags);
                    Console.WriteLine("-> -> Volume Recommended FS Type={0}", vol.RecommendedFileSystemType);
                }
            }
		}
	}
}
