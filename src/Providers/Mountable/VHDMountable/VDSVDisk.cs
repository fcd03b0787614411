/*
 * Extends a VDS disk with its virtual-disk properties, read once at construction, so VhdPath and
 * State reflect that moment. Dump prints these before the base disk and volume details.
 */
using System;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	public class VDSVDisk : VDSDisk, IDriveSpecifier
	{
		#region Local Variables
		IVdsVDisk vdisk;
		VDS_VDISK_PROPERTIES vprops;
		#endregion Local Variables

		#region Constructor
		public string VhdPath
		{
			get
			{
				return vprops.pPath;
			}
		}
		public VDS_VDISK_STATE State
		{
			get
			{
				return vprops.State;
			}
		}

		public VDSVDisk(IVdsDisk disk, IVdsVDisk vdisk)
			: base(disk)
		{
			this.vdisk = vdisk;
			vdisk.GetProperties(out vprops);
		}
		#endregion Constructor


		public override void Dump()
		{
			Console.WriteLine("-> VDisk Id=" + vprops.Id);
			Console.WriteLine("-> VDisk Device Name=" + vprops.pDeviceName);
			Console.WriteLine("-> VDisk Path=" + vprops.pPath);
			Console.WriteLine("-> VDisk State=" + vprops.State);

			base.Dump();
		}
	}
}
