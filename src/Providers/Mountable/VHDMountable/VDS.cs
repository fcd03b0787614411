using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WelmeVio.Traverser;
using WelmeVio.Logging;
using WelmeVio.Text;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	/// <summary>
	/// Helper class for Vds management
	/// </summary>
	public class VDS
	{
		/// <summary>
		/// Error messages
		/// </summary>
		private const string lsCannotObtainVDSService = "Cannot obtain VDS Service";
		private const string lsCannotObtainTheVDSVirtualDiskProvider = "Cannot obtain the VDS VirtualDisk provider";
		private const string lsCannotObtainTheVDSSoftwareProvider = "Cannot obtain the VDS Software provider";

		/// <summary>
		/// VDS data
		/// </summary>
		private IVdsService service;
		private IVdsVdProvider vdProvider;
		private IVdsSwProvider swProvider;

		/// <summary>
		/// Gets the VDS Service
		/// </summary>
		public IVdsService Service
		{
			get
			{
				// The service is loaded on first use and then reused; a failed load throws and
				// leaves the field null, so the next access tries again.
				if (this.service == null)
					this.service = GetService();
				return this.service;
			}
		}

		/// <summary>
		/// Gets the VirtualDisk provider
		/// </summary>
		public IVdsVdProvider VdProvider
		{
			get
			{
				if (this.vdProvider == null)
					this.vdProvider = GetVdProvider();
				return this.vdProvider;
			}
		}

		/// <summary>
		/// Gets the Software provider
		/// </summary>
		public IVdsSwProvider SwProvider
		{
			get
			{
				if (this.swProvider == null)
					this.swProvider = GetSwProvider();
				return this.swProvider;
			}
		}

		public VDS()
		{

		}

		#region VDS management methods

		/// <summary>
		/// Gets the Vds service
		/// </summary>
		/// <returns>Vds service</returns>
		protected IVdsService GetService()
		{
			// Any failure while loading or waiting is rethrown as NotSupportedException, so
			// callers can test for a single exception type when VDS is unavailable.
			try
			{
				IVdsService vdsService;

				// Instantiate service loader
				IVdsServiceLoader serviceLoader = new VdsServiceLoader();

				// Load service and await ready
				serviceLoader.LoadService(null, out vdsService);

				// Calls made before the service reports ready can fail, so this blocks until it is
				// ready.
				vdsService.WaitForServiceReady();

				return vdsService;
			}
			catch (Exception exc)
			{
				// Service unavailable
				throw new NotSupportedException(lsCannotObtainVDSService, exc);
			}
		}

		/// <summary>
		/// The parsed list is kept local and thrown away, and every error other than a stack
		/// overflow is swallowed, so calling this has no visible result.
		/// </summary>
		public void QueryFileSystemTypes()
		{
			try
			{


				IntPtr typesArray = System.IntPtr.Zero;

				IntPtr current;
				UInt32 typeCount;
				// The service allocates the returned array with CoTaskMem, so it is freed with
				// FreeCoTaskMem below.
				Service.QueryFileSystemTypes(out typesArray, out typeCount);

				current = typesArray;

				List<VDS_FILE_SYSTEM_TYPE_PROP> types = new List<VDS_FILE_SYSTEM_TYPE_PROP>();

				for (; typeCount > 0; typeCount--)
				{
					VDS_FILE_SYSTEM_TYPE_PROP type = (VDS_FILE_SYSTEM_TYPE_PROP)System.Runtime.InteropServices.Marshal.PtrToStructure(current, typeof(VDS_FILE_SYSTEM_TYPE_PROP));
					types.Add(type);

					// Steps one struct size at a time through the array.
					current = new IntPtr(current.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(typeof(VDS_FILE_SYSTEM_TYPE_PROP)));
				}


				// This free is skipped if the marshalling loop throws.
				System.Runtime.InteropServices.Marshal.FreeCoTaskMem(typesArray);
			}
			catch (StackOverflowException)
			{
				throw;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Gets the VirtualDisk provider
		/// </summary>
		/// <returns>The VirtualDisk provider</returns>
		private IVdsVdProvider GetVdProvider()
		{
			try
			{
				// Query virtual disk provider
				IEnumVdsObject enumerator;
				// Only the first virtual disk provider returned is used. If the enumeration
				// returns none, the throw after the try block runs.
				this.Service.QueryProviders(VDS_QUERY_PROVIDER_FLAG.VDS_QUERY_VIRTUALDISK_PROVIDERS, out enumerator);

				// Get first and only
				UInt32 fetched;
				Object unknown;
				enumerator.Next(1, out unknown, out fetched);
				if (fetched > 0)
					return (IVdsVdProvider)unknown;
			}
			catch (Exception exc)
			{
				// Provider not available
				throw new NotSupportedException(lsCannotObtainTheVDSVirtualDiskProvider, exc);
			}

			throw new NotSupportedException(lsCannotObtainTheVDSVirtualDiskProvider);
		}

		/// <summary>
		/// Gets the Software provider
		/// </summary>
		/// <returns>The Software provider</returns>
		private IVdsSwProvider GetSwProvider()
		{
			try
			{
				// Query software provider
				IEnumVdsObject enumerator;
				this.Service.QueryProviders(VDS_QUERY_PROVIDER_FLAG.VDS_QUERY_SOFTWARE_PROVIDERS, out enumerator);

				// Get first and only
				UInt32 fetched;
				Object unknown;
				enumerator.Next(1, out unknown, out fetched);
				if (fetched > 0)
				{
					// Next is asked for a single object, so fetched should never exceed one here.
					// The resulting throw is caught below and wrapped like any other failure.
					if (fetched > 1)
						throw new NotSupportedException("Which software provider to use?");

					return (IVdsSwProvider)unknown;
				}
			}
			catch (Exception exc)
			{
				// Provider not available
				throw new NotSupportedException(lsCannotObtainTheVDSSoftwareProvider, exc);
			}

			throw new NotSupportedException(lsCannotObtainTheVDSSoftwareProvider);
		}

		#endregion


		#region Disk and VDisk management methods

		/// <summary>
		/// Queries unallocated public disks
		/// </summary>
		/// <returns>A list of disks</returns>
		public List<VDSDisk> QueryUnallocatedDisks()
		{
			List<VDSDisk> disks = new List<VDSDisk>();
			IEnumVdsObject enumerator;

			// The loop ends when Next fetches nothing. An empty enumeration gives an empty list,
			// never null.
			Service.QueryUnallocatedDisks(out enumerator);

			while (true)
			{
				uint fetched;
				object unknown;

				enumerator.Next(1, out unknown, out fetched);
				if (fetched == 0)
					break;

				IVdsDisk vdsDisk = (IVdsDisk)unknown;
				disks.Add(new VDSDisk(vdsDisk));
			}

			return disks;
		}

		/// <summary>
		/// Queries virtual disks
		/// </summary>
		/// <returns>A list of virtual disks</returns>
		public List<VDSVDisk> QueryVDisks()
		{
			List<VDSVDisk> vDisks = new List<VDSVDisk>();
			IEnumVdsObject enumerator;

			// Get all vdisks
			VdProvider.QueryVDisks(out enumerator);

			while (true)
			{
				// Get a vdisk
				uint fetched;
				object unknown;

				enumerator.Next(1, out unknown, out fetched);
				if (fetched == 0)
					break;

				IVdsVDisk vdsVDisk = (IVdsVDisk)unknown;
				IVdsDisk vdsDisk = null;

				VDS_VDISK_PROPERTIES properties;
				vdsVDisk.GetProperties(out properties);
				VDS_VDISK_STATE vDiskState = properties.State;
				// Skip virtual disks in the added state.
				if (vDiskState != VDS_VDISK_STATE.VDS_VST_ADDED)
				{
					string path = properties.pPath;
					try
					{
						// Get vdsDisk from vdsVDisk
						VdProvider.GetDiskFromVDisk(vdsVDisk, out vdsDisk);
					}
					catch (Exception ex)
					{
						EventLog.AlternateLog("VDS", string.Format("GetDiskFromVDisk failed for disk {0} with state {1}, so we'll skip it: {2}", path, vDiskState, ex.ToString()));
						continue;
					}

					vDisks.Add(new VDSVDisk(vdsDisk, vdsVDisk));
				}
			}
			return vDisks;
		}

		/// <summary>
		/// Gets the volumes on the given pack
		/// </summary>
		/// <param name="pack">The pack</param>
		/// <returns>A list of volumes</returns>
		public static List<IVdsVolume> GetPackVolumes(IVdsPack pack)
		{
			List<IVdsVolume> volumes = new List<IVdsVolume>();
			IEnumVdsObject enumerator = null;

			pack.QueryVolumes(out enumerator);

			while (true)
			{
				uint fetched;
				object unknown;

				enumerator.Next(1, out unknown, out fetched);
				if (fetched == 0)
					break;

				IVdsVolume vdsVolume = (IVdsVolume)unknown;
				volumes.Add(vdsVolume);
			}

			return volumes;
		}

		/// <summary>
		/// Queries software disks
		/// </summary>
		/// <returns>A list of software managed disks</returns>
		public List<VDSDisk> QuerySwDisks()
		{
			List<VDSDisk> swDisks = new List<VDSDisk>();

			IEnumVdsObject packEnumerator;
			SwProvider.QueryPacks(out packEnumerator);

			while (true)
			{
				uint packsFetched;
				object unknown;

				packEnumerator.Next(1, out unknown, out packsFetched);
				if (packsFetched == 0)
					break;

				IVdsPack vdsPack = (IVdsPack)unknown;
				// Volumes are read per pack, and every disk in that pack gets the same volume
				// list.
				List<IVdsVolume> packVolumes = GetPackVolumes(vdsPack);

				IEnumVdsObject diskEnumerator = null;

				try
				{
					// A pack whose disks cannot be queried is skipped, while the other packs are
					// still read.
					vdsPack.QueryDisks(out diskEnumerator);
				}
				catch (Exception)
				{
					continue;
				}

				while (true)
				{

					uint disksFetched;
					object diskUnknown;

					diskEnumerator.Next(1, out diskUnknown, out disksFetched);
					if (disksFetched == 0)
						break;

					IVdsDisk vdsDisk = (IVdsDisk)diskUnknown;
					swDisks.Add(new VDSDisk(vdsDisk, packVolumes));
				}
			}

			return swDisks;
		}

		/// <summary>
		/// Every call runs a full QueryVDisks. Paths are compared as Path values rather than as raw
		/// strings. Returns null when nothing matches.
		/// </summary>
		public VDSVDisk FindVDiskByVHD(string vhdPath)
		{
			return QueryVDisks().Find(delegate(VDSVDisk disk)
			{
				return Path.FromString(disk.VhdPath) == Path.FromString(vhdPath);
			});
		}

		/// <summary>
		/// Device IDs are compared case-insensitively under the current culture. Returns null when
		/// nothing matches.
		/// </summary>
		public VDSVDisk FindVDisk(string driveDeviceID)
		{
			return QueryVDisks().Find(delegate(VDSVDisk disk)
			{
				return StringHelper.EqualWithCurrentCultureIgnoringCase(disk.DriveDeviceID, driveDeviceID);
			});
		}

		public VDSVDisk FindVDisk(int path, int target, int lun, int port)
		{
			return QueryVDisks().Find(delegate(VDSVDisk disk)
			{
				return disk.Matches(path, target, lun, port);
			});
		}
		#endregion

	}
}
