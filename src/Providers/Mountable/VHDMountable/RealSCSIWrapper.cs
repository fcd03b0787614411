using System;
using System.Windows.Forms;
using RealimgTiny;
using WelmeVio.Logging;
using WelmeVio.Globalization;
using System.Management;


namespace MountToolLib.Providers.Mountable.VHDMountable
{
	/// <summary>
	/// Wraps the Real SCSI API to provide basic VHD operations.
	/// 
	/// This API is VAST.  I have tried to simplify it to the point that any developer
	/// can pick up the basics of mounting and unmounting virtual disk images to assist
	/// with backup/restore methodologies.
	/// </summary>
	[Serializable]
	public class RealSCSIWrapper : IDisposable
	{
		#region Local Variables
		/// <summary>
		/// Cleared by Dispose on the current instance, so the next access to Instance builds a new
		/// wrapper, which restarts logging and repeats the driver check.
		/// </summary>
		private static RealSCSIWrapper instance = null;
		/// <summary>
		/// Held in a field so the same delegate instance stays referenced for as long as driver
		/// logging uses it.
		/// </summary>
		private readonly RealimgTinyAPI.TraceMessageDelegate traceDelegate;
		[LocalizedSettingAttribute()]
		private static string lsFailedToGetVdiskInfo = "Failed to get vdisk info";
		[LocalizedSettingAttribute()]
		private static string lsFailedToReconnect = "Failed to reconnect parent";
		[LocalizedSettingAttribute()]
		[LocalizedSettingVerificationAttribute(1, new string[] { })]
		private static string lsFailedToCreateFixed = "Failed to create fixed VHD '{0}'";
		[LocalizedSettingAttribute()]
		[LocalizedSettingVerificationAttribute(1, new string[] { })]
		private static string lsFailedToCreateDynamic = "Failed to create dynamic VHD '{0}'";
		[LocalizedSettingAttribute()]
		[LocalizedSettingVerificationAttribute(1, new string[] { })]
		private static string lsFailedToCreateDifference = "Failed to create difference VHD for '{0}'";
		[LocalizedSettingAttribute()]
		private static string lsFailedToMerge = "Failed to merge virtual disks";
		#endregion Local Variables

		#region Constructor
		/// <summary>
		/// Creates the singleton instance of the RealSCSI wrapper
		/// </summary>
		RealSCSIWrapper()
		{
			// This must be assigned before EnableLogging, which hands the delegate to
			// StartLogging.
			traceDelegate = LogMessageCallback;
			EnableLogging(); // Turn wrapper logging back on
			// The driver is installed or upgraded only before Windows 10; on later versions
			// whatever driver is present is used as is.
			if (!WelmeVio.SupportedApplications.WindowsInfo.Instance.Version10OrLater)
			{
				InstallIfNeeded();
			}
		}

		/// <summary>
		/// The finalizer passes false, so it only marks the wrapper disposed; it neither stops
		/// logging nor clears the singleton.
		/// </summary>
		~RealSCSIWrapper()
		{
			Dispose(false);
		}
		#endregion Constructor

		#region Static Methods
		/// <summary>
		/// A reported version of 0 means no driver is installed.
		/// </summary>
		public static bool IsDriverInstalled()
		{
			return RealimgTinyAPI.GetDriverVersion() != 0;
		}

		/// <summary>
		/// Returns a list of all mounted drives
		/// 
		/// This call can return null if an error occurs.  It can also return an empty list
		/// if there are no mounted disks.
		/// </summary>
		/// <returns>A list of all mounted disks</returns>
		public static RealimgTinyMountedDisk[] GetMountedDisks()
		{
			RealimgTinyMountedDisk[] mountedDisks;
			if (RealimgTinyAPI.GetMountedDisks(out mountedDisks) == RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				return mountedDisks;
			}
			// Null means the query failed, while an empty array means nothing is mounted, so
			// callers must check for both.
			return null;
		}

		/// <summary>
		/// Uninstalls the current driver, if it is installed
		/// </summary>
		public static void UninstallDriver()
		{
			if (IsDriverInstalled())
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Uninstalling RealSCSI driver 0x{0:X4}.", RealimgTinyAPI.GetDriverVersion()));
				int rslt = RealimgTinyAPI.UninstallDriver();
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Uninstalling RealSCSI driver returns: {0} ({1})", rslt, RealimgTinyErrors.GetErrorString(rslt)));
				if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
				{
					// This throws only when a driver was present and its removal failed; with no
					// driver installed the method does nothing.
					throw new RealSCSIException("Failed to uninstall driver", (uint)rslt);
				}
			}
		}
		#endregion Static Methods

		#region Implementation
		private static object _instanceLock = new object();

		/// <summary>
		/// Singleton instance of RealSCSIWrapper (if it is null, a new one will be created)
		/// </summary>
		public static RealSCSIWrapper Instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two threads from both constructing it and both running
				// the driver check.
				if (instance == null)
				{
					lock (_instanceLock)
					{
						// Make sure another thread didn't just beat us to it
						if (instance == null)
						{
							instance = new RealSCSIWrapper();
						}
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Given a parent VHD and a name for a differencing VHD,
		/// creates a new differencing VHD between the specified parent and the child.
		/// </summary>
		/// <param name="child">The path of the child VHD</param>
		/// <param name="parent">The path of the parent VHD</param>
		public void CreateDifferencing(string child, string parent)
		{
			var args = new RealimgTinyCreateDifferentialArgs();
			args.ParentImage = parent;
			args.VHDPath = child;
			int rslt = RealimgTinyAPI.CreateDifferentialVHD(args);

			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				string errorMessage = string.Format("Failed to create differencing, error {0} ({1}), child = {2}, parent = {3}", rslt, RealimgTinyErrors.GetErrorString(rslt), child, parent);

				// create differencing might fail if the top level VHD is not Virtual Server Compatible
				// Let's take the top level VHD (parent), and mount it read only.  Then we will unmount it.
				if (rslt == RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL)
				{
					RealimgTinyMountedDisk mountedDisk;
					int mountRslt = RealimgTinyAPI.Mount(new RealimgTinyMountArgs { VHDPath = parent, IsReadOnly = true, AssignDriveLetter = false }, out mountedDisk);
					if (mountRslt == RealimgTinyErrors.RIMGTINY_SUCCESS)
					{
						RealimgTinyAPI.Unmount(new RealimgTinyUnmountArgs { DiskId = mountedDisk.DiskId, Force = true });
						// The parent has now been mounted once, so the creation is tried again.
						rslt = RealimgTinyAPI.CreateDifferentialVHD(args);
					}
					else
					{
						rslt = mountRslt;
						errorMessage = string.Format("Failed to create differencing, PARENT error {0} ({1}), child = {2}, parent = {3}", rslt, RealimgTinyErrors.GetErrorString(rslt), child, parent);
					}
				}

				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", errorMessage);
				// The user-facing message names the parent, not the child.
				if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
					throw new RealSCSIException(string.Format(lsFailedToCreateDifference, parent), (uint)rslt);
			}
			else
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Created differencing VHD {0} of parent {1}", child, parent));
			}
		}

		/// <summary>
		/// Create a fixed VHD image
		/// </summary>
		/// <param name="vhd">Path to the vhd to create</param>
		/// <param name="size">Size of the fixed vhd</param>
		public void CreateFixed(string vhd, ulong size)
		{
			var args = new RealimgTinyCreateFixedArgs();
			args.Size = size;
			args.VHDPath = vhd;
			args.IsFast = true;
			int rslt = RealimgTinyAPI.CreateFixedVHD(args);

			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to create fixed VHD '{2}' of size {3}, error {0} {1}", rslt, RealimgTinyErrors.GetErrorString(rslt), vhd, size));
				throw new RealSCSIException(string.Format(lsFailedToCreateFixed, vhd), (uint)rslt);
			}
			WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Created fixed VHD '{0}', size {1}", vhd, size));
		}

		/// <summary>
		/// Create a dynamic VHD image
		/// </summary>
		/// <param name="vhd">Path to the vhd to create</param>
		/// <param name="size">Size of the dynamic vhd</param>
		public void CreateDynamic(string vhd, ulong size)
		{
			var args = new RealimgTinyCreateDynamicArgs();
			args.Size = size;
			args.VHDPath = vhd;
			int rslt = RealimgTinyAPI.CreateDynamicVHD(args);

			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to create dynamic VHD '{2}' of size {3}, error {0} {1}", rslt, RealimgTinyErrors.GetErrorString(rslt), vhd, size));
				throw new RealSCSIException(string.Format(lsFailedToCreateDynamic, vhd), (uint)rslt);
			}
			WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Created dynamic VHD '{0}', size {1}", vhd, size));
		}

		/// <summary>
		/// Reconnects a child VHD with a parent.
		/// </summary>
		/// <param name="child">The child that needs to be reconnected</param>
		/// <param name="parent">The parent to reconnect the child to</param>
		public void Reconnect(string child, string parent)
		{
			int rslt = RealimgTinyAPI.Reconnect(child, parent);
			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to reconnect, error {0} ({1}), child = {2}, parent = {3}", rslt, RealimgTinyErrors.GetErrorString(rslt), child, parent));
				throw new RealSCSIException(lsFailedToReconnect, (uint)rslt);
			}
			WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Reconnected VHD {0} to parent {1}", child, parent));
		}


		/// <summary>
		/// Merges the top level child vhd into its parent
		/// </summary>
		/// <param name="source">The virtual disk to merge</param>
		/// <param name="dest">Where to copy the top level VHD</param>
		public void Merge(string source, string dest)
		{
			int rslt = RealimgTinyAPI.Merge(source);
			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to merge, error {0} ({1}), source = {2}, dest = {3}", rslt, RealimgTinyErrors.GetErrorString(rslt), source, dest));
				throw new RealSCSIException(lsFailedToMerge, (uint)rslt);
			}
			// This runs only after a successful merge. File.Move throws if dest already exists,
			// and by then the merge has already been applied to source.
			System.IO.File.Move(source, dest);
			WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Merged VHD {0} into {1}", source, dest));
		}

        /// <summary>
        /// Gets the parent vhd path of the specified child
        /// </summary>
        public string GetParent(string child)
        {
            string parent = string.Empty;
            int rslt = RealimgTinyAPI.GetParent(child, ref parent);
            if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
            {
                WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to get parent for {2}, error {0} ({1})", rslt, RealimgTinyErrors.GetErrorString(rslt), child));
                throw new RealSCSIException(lsFailedToGetVdiskInfo, (uint)rslt);
            }

            WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Found parent of VHD {0} as {1}", child, parent));
            return parent;
        }


		public uint GetDriverVersion()
		{
			return RealimgTinyAPI.GetDriverVersion();
		}

		public uint GetAvailableDriverVersion()
		{
			return RealimgTinyAPI.GetAvailableDriverVersion();
		}


		public static string FormatDriverVersion(uint driverVersion)
		{
			// The top byte is the first field, the next byte the second, and the low 16 bits the
			// third; 0x0A0B000C gives "10.11.12".
			return string.Format("{0}.{1}.{2}", (driverVersion & 0xFF000000) >> 24, (driverVersion & 0x00FF0000) >> 16, (driverVersion & 0x0000FFFF));
		}


		/// <summary>
		/// Mounts the specified vhd file and outputs the mounted disk.
		/// 
		/// You should not have to use the MountedDisk param, its more or less used for internal processing 
		/// and the Unmount() function has an overload that takes a concrete VHD path.
		/// 
		/// This call assumes that the path to the VHD has been verified.
		/// </summary>
		public void Mount(string vhd, bool readOnly, bool assignDriveLetter, out RealimgTinyMountedDisk mountedDisk)
		{
			var args = new RealimgTinyMountArgs();
			args.VHDPath = vhd;
			args.IsReadOnly = readOnly;
			args.AssignDriveLetter = assignDriveLetter;
			int rslt = RealimgTinyAPI.Mount(args, out mountedDisk);

			if (rslt == RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Mounted VHD {0} with {1} partitions", vhd, mountedDisk.PartitionCount));
			}
			else if (rslt == RealimgTinyErrors.ERROR_RI_OFFLINE_POLICY)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("SAN Policy is OFFLINE when mounting VHD {0}", vhd));
				throw new SANPolicyOfflineException();
			}
			else
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to mount VHD in {0}, error {1}({2}), read only = {3}", vhd, rslt, RealimgTinyErrors.GetErrorString(rslt), readOnly));
				throw new RealSCSIException("Failed to Mount VHD", (uint)rslt);
			}
		}

		/// <summary>
		/// Unmounts the specified vhd file
		/// </summary>
		public void Unmount(string vhd, bool force)
		{
			// Forced unmount is tried as a last resort: first a polite unmount, then a 10 second
			// wait, taking the matching disk offline and another polite unmount. Every exception
			// from these attempts is swallowed, and the nested calls pass false, so they never
			// recurse into this branch.
			if (force)
			{
				try
				{
					WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", "Trying unmount nicely first even though caller requested we use force...");
					Unmount(vhd, false);
					return;
				}
				catch { }

				try
				{
					// Give us a moment to release all the handles and stuff before retrying.
					WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", "Polite unmount failed, so we'll retry the polite unmount by offlining first... pausing 10 seconds first");
					// Every forced unmount whose first polite attempt fails pays this fixed 10
					// second pause.
					System.Threading.Thread.Sleep(10 * 1000);
					var mountedDisks = RealSCSIWrapper.GetMountedDisks();
					if (mountedDisks != null)
					{
						foreach (var mountedDisk in mountedDisks)
						{
							// Paths are compared as parsed Path values, not as raw strings.
							if (WelmeVio.Traverser.Path.FromString(vhd) == WelmeVio.Traverser.Path.FromString(mountedDisk.VHDFileName))
							{
								// If no mounted disk matches, or the mounted disk list is null,
								// the code falls through to the forced native unmount.
								WelmeVio.HelperApplications.DiskPart.MakeDiskOnOrOffline((int)mountedDisk.WindowsDriveNumber, false, false);
								Unmount(vhd, false);
								return;
							}
						}
					}
				}
				catch { }
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", "Polite unmount is really not working, so we'll retry the unmount with force this time... ");
			}
			// The unmount is by path, not by disk id, so vhd must name the image that was mounted.
			int rslt = RealimgTinyAPI.Unmount(new RealimgTinyUnmountArgs { UnmountByPath = true, VHDPath = vhd, Force = force });
			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Result = {0} when unmounting {1}, by force = {2}", rslt, vhd, force));
				throw new RealSCSIException("Failed to unmount", (uint)rslt);
			}
			WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Unmounted VHD {0}", vhd));
		}

		/// <summary>
		/// Runs a check to determine if a vhd is valid
		/// </summary>
		/// <param name="vhd">The vhd path</param>
		/// <returns>True if the VHD is valid, otherwise false</returns>
		public bool IsValid(string vhd)
		{
			bool isValid = false;
			int rslt = RealimgTinyAPI.IsValid(vhd, ref isValid);
			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				throw new RealSCSIException("Failed to determine VHD validity", (uint)rslt);
			}
			return isValid;
		}

		/// <summary>
		/// Get the virtual size for the specified VHD path
		/// </summary>
		public ulong GetVHDSize(string vhdPath)
		{
			int rslt;
			RealimgTinyPartition[] partitions; // just need this to get the size
			rslt = RealimgTinyAPI.GetPartitions(vhdPath, out partitions);
			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				throw new RealSCSIException("Failed to determine VHD size", (uint)rslt);
			}
			// Only the first partition's size is returned. An image with no partitions throws with
			// ERROR_RI_UNSUCCESSFUL.
			foreach (var partition in partitions)
			{
				// The partition size IS the vhd size isn't it? @#$%!
				return (ulong)partition.PartitionSize;
			}
			// Should not ever get this far
			throw new RealSCSIException("No partition found in the VHD when determining VHD size", (uint)RealimgTinyErrors.ERROR_RI_UNSUCCESSFUL);
		}

		/// <summary>
		/// Driver messages that arrive after disposal are dropped.
		/// </summary>
		private void LogMessageCallback(string message)
		{
			if (!_disposed)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI Driver", message);
			}
		}

		private void EnableLogging()
		{
			// A logging start failure is only logged, and the wrapper stays usable.
			var rslt = RealimgTinyAPI.StartLogging(traceDelegate);
			if (rslt != RealimgTinyErrors.RIMGTINY_SUCCESS)
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Failed to start RealSCSI driver logging - error: {0}", RealimgTinyErrors.GetErrorString(rslt)));
			}
			else
			{
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", "RealSCSI logging enabled.");
			}
		}

		private void DisableLogging()
		{
			RealimgTinyAPI.StopLoggingNow();
			WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", "RealSCSI logging disabled.");
		}

		/// <summary>
		/// Checks the version of the driver, and installs/upgrades as appropriate.
		/// </summary>
		private void InstallIfNeeded()
		{
			// An installed version of 0 means a fresh install. An installed version equal to or
			// newer than the bundled one leaves things untouched. Uninstall failures during an
			// upgrade are ignored, and the install result is only logged, never thrown.
			uint driverVersion = RealimgTinyAPI.GetDriverVersion();
			int rslt;
			uint currentDriverVersion = RealimgTinyAPI.GetAvailableDriverVersion();
			if (driverVersion < currentDriverVersion)
			{
				if (driverVersion > 0)
				{
					// Upgrade
					try
					{
						UninstallDriver();
					}
					catch { }
					WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Upgrading RealSCSI driver version from 0x{0:X4} to 0x{1:X4}", driverVersion, currentDriverVersion));
				}
				else
				{
					// Install
					WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("Installing RealSCSI driver version 0x{0:X4}", currentDriverVersion));
				}
				rslt = RealimgTinyAPI.InstallDriver();
				WelmeVio.Logging.EventLog.AlternateLog("RealSCSI", string.Format("RealSCSI driver installation returns: {0} ({1})", rslt, RealimgTinyErrors.GetErrorString(rslt)));
			}
		}
		#endregion Implementation

		#region IDispose
		protected bool _disposed = false;
		/// <summary>
		/// Only the disposing path stops logging, and it clears the singleton only when this object
		/// is the current instance.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// Guard against multiple disposes
			if (!this._disposed)
			{
				// If disposing equals true, dispose all managed 
				// and unmanaged resources. 
				if (disposing)
				{
					// Release managed resources
					DisableLogging();
					if (this == instance)
					{
						lock (_instanceLock)
						{
							instance = null;
						}
					}
				}
				// This is also set on the finalizer path, so LogMessageCallback stops forwarding
				// messages either way.
				this._disposed = true;
			}
		}

		/// <summary>
		/// Disposes the object as defined by the IDisposable interface.  This function should be called
		/// when you are done using the RealSCSIWrapper instance.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion IDispose
	}
}
