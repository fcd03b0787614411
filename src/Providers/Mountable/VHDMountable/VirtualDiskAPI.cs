using System;
using System.Threading;

using WelmeVio.Traverser;
using WelmeVio.SupportedApplications;
using WelmeVio.Logging;

using Medo.IO;
using System.ComponentModel;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	/// <summary>
	/// Handles the VHD using API calls
	/// </summary>
	public class VirtualDiskAPI : IVHDAPI 
	{
		public static bool AllowVirtualDiskAPI
		{
			get
			{
				return MountableUtils.CheckRegistryForAllowedAPI("AllowWin7API");
			}
		}

		#region IVHDAPI implementations

		/// <summary>
		/// Returns false for null, for vhdx files before Windows 8, and for files on a sparse
		/// filesystem, because this API cannot open them there.
		/// </summary>
		public bool SupportsVHD(string vhd)
		{

			// We don't support mounting vhdx files on pre-Windows 8 systems.
			if (vhd == null || (WindowsInfo.Instance.PreWindows8 && vhd.ToLower().EndsWith("vhdx")))
			{
				return false;
			}

			if (SparseFilesystem.Instance.IsSparseFilesystem(vhd))
			{
				// VirtualDiskAPI doesn't work on sparse filesystems.
				return false;
			}
			return true;
		}



		/// <summary>
		/// Is the win7 API available
		/// </summary>
		public bool IsVhdApiAvailable
		{
			get
			{
				// Both conditions must hold: Windows 7 or later, and the registry switch turned
				// on.
				return ((!WindowsInfo.Instance.PreWindows7) && AllowVirtualDiskAPI);
			}
		}

		public bool SupportsDifferencingToAVHD
		{
			get
			{
				// we define a differencing VHD as a VHD with a parent pointer, regardless of whether we copied the disk or not.
				return true;
			}
		}

		#endregion

		#region IVHDAPIwrapper implementations
		/// <summary>
		/// Wraps the win7(+) VirtualDisk API
		/// </summary>
		/// <param name="vhdToUnmount">Path to the vhd to unmount</param>
		/// <param name="forceIGNORED">Irrelevant for this API</param>
		public virtual void APIUnmountVHD(string vhdToUnmount, bool forceIGNORED)
		{
			// The disk handle is disposed on every path, including when Detach throws.
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(vhdToUnmount))
			{
				try
				{
					vDisk.Detach();
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to unmount '{0}'.", vhdToUnmount), ex);
					throw new MSAPIException("Failed to unmount", ex);
				}
				EventLog.LogDebug("VirtualDiskAPI", string.Format("Unmounted VHD {0}", vhdToUnmount));
			}
		}

		/// <summary>
		/// Wraps the win7(+) VirtualDisk API
		/// </summary>
		/// <param name="mountedVHD">Path to the vhd to look for</param>
		/// <param name="disableLogging">Disable logging (expected exceptions)</param>
		public bool APIIsMounted(string mountedVHD, bool disableLogging)
		{
			EventLog.LogDebug("VirtualDiskAPI.APIIsMounted", string.Format("Looking for {0}", mountedVHD));
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(mountedVHD))
			{
				try
				{
					// An attached disk reports a non-empty physical path, so a null or blank path
					// means it is not attached.
					return (!String.IsNullOrWhiteSpace(vDisk.GetAttachedPath()));
				}
				catch (Exception ex)
				{
					if (!disableLogging)
					{
						EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to get mounted drive path for '{0}'.", mountedVHD), ex);
					}
				}
			}
			// Reached only when the lookup failed, so a failure counts as not mounted.
			return false;
		}

		/// <summary>
		/// Wraps the win7(+) VirtualDisk API.
		/// Note: 'force' is ignored, we don't support it on the new API.
		/// </summary>
		/// <param name="vhdToMount">Path to the VHD to mount</param>
		/// <param name="readOnly">Read only access</param>
		/// <returns>Driveinfo</returns>
		public virtual IDriveSpecifier APIMountVHD(string vhdToMount, bool readOnly)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(vhdToMount))
			{
				try
				{
					vDisk.Open();
				}
				catch (Win32Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed opening virtual disk '{0}'", vhdToMount), ex);
					// This native error code is the one that triggers the walk up the parent
					// chain, looking for a parent that sits on a sparse filesystem.
					if (ex.NativeErrorCode == unchecked((int)0xC03A0019))
					{
						// Open failed because the parent was not available. Possibly because we are looking at a parent VHD that is on a sparse filesystem.
						Medo.IO.VirtualDisk parentVDisk = vDisk;
						bool bParentPathFound = false;
						String parentPath;
						do
						{

							// The first pass reads from the child itself, and each later pass
							// reads from the parent that was just opened.
							parentPath = parentVDisk.GetParentPath(out bParentPathFound);
							// A parent that could not be reached is checked for a sparse filesystem
							// before giving up.
							if (String.IsNullOrEmpty(parentPath) || (!bParentPathFound && !SparseFilesystem.Instance.IsSparseFilesystem(parentPath)))
							{
								// No (more) parent path found, we'll just re-throw the open exception...
								break;
							}
							if (SparseFilesystem.Instance.IsSparseFilesystem(parentPath))
							{
								// This parent path is on a sparse filesystem and for that reason inaccessible for VHD API.
								throw new SparseFileSystemException(vhdToMount, parentPath, ex);
							}
							// Done with this one: free its resources.
							if (parentVDisk != vDisk)
							{
								parentVDisk.Dispose();
							}
							parentVDisk = new Medo.IO.VirtualDisk(parentPath);
							// Parents are opened only to read their own parent path, so limited
							// access is enough.
							parentVDisk.Open(Medo.IO.VirtualDiskAccessMask.ReadDetachGetInfo);
						} while (parentVDisk != null);
					}
					// If we haven't "jumped" to sparse filesystem exception, rethrow this one.
					throw;
				}

				string driveAttachedPath = null;
				// If reading the attached path fails, the disk is treated as not attached and gets
				// attached below.
				try
				{
					driveAttachedPath = vDisk.GetAttachedPath();
				}
				catch
				{
				}
				if (!String.IsNullOrWhiteSpace(driveAttachedPath))
				{
					// VHD already attached
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("VHD '{0}' is already mounted as '{1}'", vhdToMount, driveAttachedPath));
				}
				else
				{
					// Open & attach
					vDisk.Attach(Medo.IO.VirtualDiskAttachOptions.NoDriveLetter | Medo.IO.VirtualDiskAttachOptions.PermanentLifetime | (readOnly ? Medo.IO.VirtualDiskAttachOptions.ReadOnly : Medo.IO.VirtualDiskAttachOptions.None));
					EventLog.LogDebug("VirtualDiskAPI", string.Format("VHD '{0}' attached", vhdToMount));
				}

				VDS vds = new VDS();
				// Get the drive, it may take a while for the OS to mount it, wait for it.
				TimeSpan ts = TimeSpan.FromSeconds(60);
				DateTime dtStart = WelmeVio.DateTimeEx.Now;
				do
				{
					driveAttachedPath = vDisk.GetAttachedPath();
					// Try to find the vdisk that wraps this vhd, otherwise throw.
					VDSVDisk vdisk = vds.FindVDisk(driveAttachedPath);
					if (vdisk != null)
					{
						EventLog.LogDebug("VirtualDiskAPI", string.Format("VHD '{0}' mounted as '{1}'.", vhdToMount, driveAttachedPath));
						return vdisk;
					}

					Thread.Sleep(100);
				} while ((WelmeVio.DateTimeEx.Now) - dtStart <= ts);

				// The disk stays attached even when this timeout throws.
				throw new Exception(String.Format("No vdisk found in VdProvider after mounting '{0}'.", vhdToMount));
			}
		}

		/// <summary>
		/// Validate a VHD file
		/// </summary>
		/// <param name="vhdToMount">Vhd to validate</param>
		/// <returns>True on success</returns>
		public bool APIValidateVHD(string vhdToMount)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(vhdToMount))
			{
				try
				{
					// We should be able to open it as long as it's available
					vDisk.Open();
					vDisk.Close();
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reconnect VHD
		/// </summary>
		/// <param name="childPath">Child path to reconnect</param>
		/// <param name="parentPath">Parent path to connect to</param>
		/// <param name="force">Not used by this implementation</param>
		public void APIReconnectVHD(string childPath, string parentPath, bool force)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(childPath))
			{
				try
				{
					vDisk.SetParentPath(parentPath);
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to reconnect '{0}' to '{1}'.", childPath, parentPath), ex);
					throw new MSAPIException("Failed to reconnect", ex);
				}
				EventLog.LogDebug("VirtualDiskAPI", string.Format("Reconnected VHD {0} to {1}", childPath, parentPath));
			}
		}

		/// <summary>
		/// Merge VHD
		/// </summary>
		/// <param name="sourcePath">Source vhd</param>
		/// <param name="destinationPath">Destination vhd</param>
		public void APIMergeVHD(string sourcePath, string destinationPath)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(sourcePath))
			{
				try
				{
					vDisk.Merge(destinationPath);
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to merge '{0}' into '{1}'",sourcePath, destinationPath), ex);
					throw new MSAPIException("Failed to merge", ex);
				}
				EventLog.LogDebug("VirtualDiskAPI", string.Format("Merged VHD {0} into {1}", sourcePath, destinationPath));
			}
		}

		/// <summary>
		/// Get the parent of the given VHD
		/// </summary>
		/// <param name="childPath">Path to the childed VHD</param>
		/// <returns>Parent VHD path or NULL</returns>
		public string APIGetParentVHD(string childPath)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(childPath))
			{
				try
				{
					bool relative = false;
					// The relative flag that GetParentPath reports is ignored.
					return vDisk.GetParentPath(out relative);
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to get parent path for '{0}'.", childPath), ex);
					throw new MSAPIException("Failed to get vdisk info", ex);
				}
			}
		}

		/// <summary>
		/// Creates a differencing VHD
		/// </summary>
		/// <param name="childVhd">Child VHD file path</param>
		/// <param name="parentVhd">Parent VHD file paths</param>
		public virtual void APICreateDifferencingVHD(string childVhd, string parentVhd)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(childVhd))
			{
				try
				{
					// Creating the child with a parent path makes it a differencing disk of that
					// parent.
					vDisk.Create(parentVhd);
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to create differencing VHD '{0}' for '{1}'", childVhd, parentVhd), ex);
					throw new MSAPIException("Failed to create difference", ex);
				}
				EventLog.LogDebug("VirtualDiskAPI", string.Format("Created differencing VHD {0} of parent {1}", childVhd, parentVhd));
			}
		}

		/// <summary>
		/// Creates a fixed VHD
		/// </summary>
		/// <param name="filePath">VHD file path</param>
		/// <param name="vhdSize">VHD size in bytes</param>
		public void APICreateFixedVHD(string filePath, ulong vhdSize)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(filePath))
			{
				// Sizes above long.MaxValue are clamped. For example, ulong.MaxValue becomes
				// 9223372036854775807 rather than wrapping to -1 as a cast would.
				long size = ((vhdSize > (ulong)long.MaxValue) ? long.MaxValue : (long)vhdSize);

				try
				{
					// FullPhysicalAllocation allocates the whole size up front, which is what
					// makes the disk fixed.
					vDisk.Create(size, VirtualDiskCreateOptions.FullPhysicalAllocation);
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to create fixed VHD '{0}'.", filePath), ex);
					throw new MSAPIException("Failed to create fixed disk", ex);
				}

				EventLog.LogDebug("VirtualDiskAPI", string.Format("Created fixed VHD {0}, size = {1} bytes", filePath, size));
			}
		}

		/// <summary>
		/// Creates a dynamic VHD
		/// </summary>
		/// <param name="filePath">VHD file path</param>
		/// <param name="vhdSize">VHD size in bytes</param>
		public void APICreateDynamicVHD(string filePath, ulong vhdSize)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(filePath))
			{
				long size = ((vhdSize > (ulong)long.MaxValue) ? long.MaxValue : (long)vhdSize);

				try
				{
					// With None, space is allocated as data is written, which makes the disk
					// dynamic.
					vDisk.Create(size, VirtualDiskCreateOptions.None);
				}
				catch (Exception ex)
				{
                    EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to create dynamic VHD '{0}'.", filePath), ex);
                    throw new MSAPIException("Failed to create dynamic disk", ex);
				}
				EventLog.LogDebug("VirtualDiskAPI", string.Format("Created dynamic VHD {0}, size = {1} bytes", filePath, size));
			}
		}

		/// <summary>
		/// Get the size of a VHD file
		/// </summary>
		/// <param name="vhdPath">VHD path</param>
		/// <returns>VHD file size</returns>
		public UInt64 APIGetVHDSize(string vhdPath)
		{
			using (Medo.IO.VirtualDisk vDisk = new Medo.IO.VirtualDisk(vhdPath))
			{
				try
				{
					return vDisk.GetVHDSize();
				}
				catch (Exception ex)
				{
					EventLog.LogError(ErrorLevel.PreErrorOnly, "", "VirtualDiskAPI", string.Format("Failed to get virtual disk size for '{0}'.", vhdPath), ex);
					throw new MSAPIException("Failed to get vdisk info", ex);
				}
			}
		}
		#endregion
	}

}
