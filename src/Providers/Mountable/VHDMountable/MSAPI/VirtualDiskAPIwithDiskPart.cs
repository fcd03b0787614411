/*
 * Routes VHD attach and detach through the DiskPart helper, with the VirtualDiskAPI base class
 * before or after it. Mounting attaches only when APIIsMounted reports the image as not mounted,
 * and the base call then supplies the drive specifier. Unmounting tries DiskPart first and uses
 * the base only after a failure. Differencing creation tries the base first and uses DiskPart only
 * after a failure.
 */
using System;
using WelmeVio.Replicator;
using WelmeVio.Traverser;
using WelmeVio.Logging;
using WelmeVio.IO;
using WelmeVio.HelperApplications;
using System.Management;

namespace MountToolLib.Providers.Mountable.VHDMountable.MSAPI
{
	public class VirtualDiskAPIwithDiskPart : VirtualDiskAPI
	{
		#region IVHDAPI members

		public override void APIUnmountVHD(string vhdToUnmount, bool forceIGNORED)
		{
			try
			{
				DiskPart.DetachVDisk(vhdToUnmount);
				EventLog.LogDebug("VirtualDiskAPIwithDiskPart", String.Format("Unmounted VHD {0}", vhdToUnmount));
			}
			catch (Exception e)
			{
				// After a failed DiskPart detach, the base unmount still runs. If the base unmount
				// succeeds, no exception escapes; only when it also throws is the original
				// DiskPart exception wrapped and thrown.
				EventLog.LogError(ErrorLevel.AMBERError, "VirtualDiskAPIwithDiskPart", "", "Failed to unmount", e);
				try
				{
					// Even with failure, this will clear the reference so we know we don't own it anymore
					base.APIUnmountVHD(vhdToUnmount, forceIGNORED);
				}
				catch
				{
					throw new MSAPIException("Failed to unmount", e);
				}
			}
		}

		/// <summary>
		/// Mounts only if not already mounted
		/// </summary>
		public override IDriveSpecifier APIMountVHD(string vhdToMount, bool readOnly)
		{
			try
			{
				if (!APIIsMounted(vhdToMount, false))
				{
					DiskPart.AttachVDisk(vhdToMount);
					EventLog.LogDebug("VirtualDiskAPIwithDiskPart", String.Format("Mounted '{0}'", vhdToMount));
				}
			}
			catch (Exception e)
			{
				EventLog.LogError(ErrorLevel.AMBERError, "VirtualDiskAPIwithDiskPart", "", "Failed to mount", e);
				// Only a TimeoutException propagates. Any other attach error is logged, and
				// control still reaches the base call that returns the drive specifier.
				if (e is TimeoutException)
					throw;
			}

			return base.APIMountVHD(vhdToMount, readOnly);
		}

		public override void APICreateDifferencingVHD(string childVhd, string parentVhd)
		{
			try
			{
				base.APICreateDifferencingVHD(childVhd, parentVhd);
			}
			catch
			{
				// A base failure of any type is discarded here. Only DiskPart's own exception is
				// wrapped and rethrown.
				try
				{
					EventLog.LogDebug("VirtualDiskAPIwithDiskPart", String.Format("Falling back on DiskPart to create differencing VHD '{0}' based on '{1}'", childVhd, parentVhd));
					DiskPart.CreateDifferencingVDisk(childVhd, parentVhd);
				}
				catch (Exception diskPartException)
				{
					EventLog.LogError(ErrorLevel.AMBERError, "VirtualDiskAPIwithDiskPart", "", String.Format("DiskPart failed to create differencing VHD '{0}' based on '{1}'", childVhd, parentVhd), diskPartException);
					throw new MSAPIException("Failed to create difference", diskPartException);
				}
			}
		}

		#endregion
	}
}
