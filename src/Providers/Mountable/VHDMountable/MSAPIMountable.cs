/*
 * Mounts a VHD file through one of several IVHDAPI back ends and keeps the resulting disk identity
 * in setting fields. Mount walks the APIs list in order and runs MountVHD for each available back
 * end that supports the source. The first success stores driveDeviceID and deviceNumber; each
 * failure calls Unmount before the next back end is tried. MountVHD can mount through a temporary
 * differencing file, with a hard link for .avhd parents. It forces automount on during the attach,
 * checks that the disk is online and lifts shadow protection from its volumes. Unmount detaches
 * through every back end that reports the image mounted, then resets the stored state. The
 * single-file helpers pick the first matching back end through GetAPI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using WelmeVio.Functional;
using WelmeVio.HelperApplications;
using WelmeVio.IO;
using WelmeVio.Preferences;
using WelmeVio.Settings;
using WelmeVio.SupportedApplications;
using WelmeVio.Traverser;
using WelmeVio.Logging;
using WelmeVio.Replicator;
using MountToolLib.Providers.Mountable.VHDMountable.MSAPI;
using WelmeVio.VSSInterop;
using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[Serializable, ClassSetting(ClassSectionType.None|ClassSectionType.MapHistory)]
	public class MSAPIMountable : APIMountable, IVHDMountableCreator, IVHDMountableInfo, IVHDMountable, IMountable, IVHDCreator, IMountableCompareParameters
	{
		#region private fields
		/// <summary>
		/// Set from the drive specifier after a successful Mount and reset to null by Unmount.
		/// DoesStatusReflectReality checks its emptiness against IsMounted.
		/// </summary>
		[Setting()]
		string driveDeviceID = null;
		[Setting()]
		bool keepDifferencing = false;
		/// <summary>
		/// -1 means no mounted disk. Mount stores the disk number cast to int, and Unmount restores
		/// -1.
		/// </summary>
		[Setting()]
		int deviceNumber = -1;
		#pragma warning disable 0169, 0649
		//this is obsolete, but its presence in the SettingsInit allows us to load old data
		[ObsoleteSetting()]
		MountableVolume[] mountableVolumes = new MountableVolume[0];
		#pragma warning restore 0169, 0649
		#endregion
		
		#region Exposed Properties

		public string DriveDeviceID
		{
			get
			{
				return driveDeviceID;
			}
		}

		public uint DeviceNumber
		{
			get
			{
				// Any negative value, including the -1 unmounted marker, is reported as 0, the
				// same as disk number 0.
				if (deviceNumber >= 0)
					return (uint)deviceNumber;
				else
					return 0;
			}
		}

        public uint VHDPartitions
        {
            get
            {
                // Queried live on each read from the current DriveDeviceID rather than cached.
                return Volume.GetNumberOfPartitions(DriveDeviceID, false);
            }
        }

		public bool IsMergeSupported
		{
			get
			{
				return true;
			}
		}

		public bool IsAssignRequired
		{
			get
			{
				return true;
			}
		}
		#endregion

		#region Constructors
		public MSAPIMountable() : base()
		{
			Initialize(deserializing: false);
		}

		/// <summary>
		/// Initialize(false) is not called here, so workingDirectory is not reset to the temp path
		/// on deserialization.
		/// </summary>
		public MSAPIMountable(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		#endregion

		#region Win32 private methods
		protected IVHDAPI GetAPI(string vhd)
		{
			return GetAPI(vhd, null);
		}
		protected IVHDAPI GetAPI(string vhd, Predicate<IVHDAPI> additionalCondition)
		{
			// APIs is rebuilt on every access, so its order (the DiskPart-based or MSAPI back end
			// first, then RealSCSIAPI) decides priority. The first entry that passes every test
			// wins.
			var result = APIs.Find(api => api.IsVhdApiAvailable && api.SupportsVHD(vhd) && (additionalCondition == null || additionalCondition(api)));
			if (result == null) throw new NotSupportedException(String.Format("No vhd api available for: {0}", vhd));
			return result;
		}
		#endregion

		#region Public methods
		protected override void Initialize(bool deserializing)
		{
			if (!deserializing)
				workingDirectory = BasicPreferences.GetInstance().TempPath;
		}

		protected IDriveSpecifier MountVHD(IVHDAPI api, bool readOnly, bool allowNoPartitions)
		{
			// Stays false until every check has passed; both finally blocks use it to decide
			// whether to detach and delete temporary files.
			bool mount = false;
			try
			{
				if (MountViaDifferencingVhd)
				{
					string mountPath = vhd;
					// Maps a snapshot extension to its plain form, for example ".avhd" to ".vhd"
					// and ".avhdx" to ".vhdx", so the differencing file gets a plain extension.
					string extension = System.IO.Path.GetExtension(vhd).Replace(".a", ".");
					// An existing differencingVhd path is reused, so a remount can attach to the
					// same differencing file.
					if (String.IsNullOrWhiteSpace(differencingVhd)) differencingVhd = GetTempDifferencingMountPath(extension);
					var path = Path.FromString(mountPath);
					// The Maybe yields at most one path, so this body runs once or not at all. It
					// runs only for .avhd parents that the chosen API cannot difference from
					// directly.
					foreach (var avhdLink in MaybeGetHardLinkPathForAVHD(api, path))
					{
						// The link may get another name when an unrelated file holds this one.
						hardLinkToAvhd = CreateHardLink(path, avhdLink).LogicalPath;
						// Signalled as soon as the link path is assigned, before the differencing
						// step that may still throw.
						OnDataChanged();
						mountPath = hardLinkToAvhd;
					}
					try
					{
						// An existing differencing file is attached as is. If creation fails, one
						// new path is tried, and a second failure propagates to the outer finally.
						if (!File.Exists(differencingVhd))
							api.APICreateDifferencingVHD(differencingVhd, mountPath);
					}
					catch
					{
						// Attempt to create another differencing file path and create that before we mount it.
						differencingVhd = GetTempDifferencingMountPath(extension);
						api.APICreateDifferencingVHD(differencingVhd, mountPath);
					}
					OnDataChanged();
				}

				// Need to temporarily turn automounting ON to ensure mounted VHD volumes show up in IO
				var automount = Volume.GetAutoMount();
				DiskPart.SetAutoMount(true);
				try
				{
					var disk = api.APIMountVHD(MountedVhd, readOnly);
					DiskPart.EnsureOnlineAndRemoveMountPoints((int)disk.DeviceNumber);
					bool online, forceOnline;
					// The disk is only considered usable once it reports online; an offline disk
					// is treated as an unsupported format.
					Volume.GetDiskAttributes((int)disk.DeviceNumber, out online, out forceOnline);
					if (!online)
						throw new UnsupportedFormatException(new ApplicationException("Disk could not be onlined"));

					try
					{
						// Shadow-protection errors never fail the mount; they are logged only when
						// running on a server.
						foreach (var vol in DiskVolume.DiskVolumes(disk.DeviceNumber))
						{
							RemoveShadowProtection(vol.VolumeID);
						}
					}
					catch (Exception e)
					{
						//Serious problem if server
						if (WindowsInfo.Instance.IsServer)
							LogError(ErrorLevel.REDError, "M01", "Failed to remove shadow protection", e);
					}

					// A disk without partitions is rejected unless the caller allows it, and the
					// finally blocks then detach the disk and clean up.
					if (!allowNoPartitions && !DiskVolume.DoesDiskHavePartitions(disk.DeviceNumber))
						throw new UnsupportedFormatException();

					// Setting this before return is what stops both finally blocks from detaching
					// the disk and deleting its files.
					mount = true;
					return disk;
				}
				finally
				{
					if (!mount)
					{
						try
						{
							// Force-detaches after any failure past the attach; a detach error is
							// ignored so the original exception keeps propagating.
							api.APIUnmountVHD(MountedVhd, true);
						}
						catch
						{
							//oh well
						}
					}

					if (!automount)
						DiskPart.SetAutoMount(false);
				}
			}
			finally
			{
				// Also runs when the failure happens before the attach, such as a failed
				// differencing creation.
				if (!mount)
				{
					DeleteTemporaryFiles();
				}
			}
		}

		/// <summary>
		/// Remove SPM from the given drive if it is enabled
		/// </summary>
		///<param name="volumeID">Volume in question</param>
		protected void RemoveShadowProtection(string volumeID)
		{ 
			// Acts only on a volume that is in snapshot protection level and offline because of
			// it; any other volume returns untouched.
			using (IVssSnapshotMgmt snapshotMgmt = VssFactory.SnapshotMgmt.Create())
			{
				var mgmt = snapshotMgmt as IVssSnapshotMgmt3;
				IVssVolumeProtectionInfo spmInfo = mgmt.GetVolumeProtectLevel(volumeID);
				if (spmInfo.ProtectionLevel == VSS_PROTECTION_LEVEL.VSS_PROTECTION_LEVEL_SNAPSHOT && spmInfo.VolumeIsOfflineForProtection)
				{
					LogDebug("Volume offline due to SPM", String.Format("Volume {0} is offline because of SPM; fixing now", volumeID));
					try
					{
						//Turn off SPM
						mgmt.SetVolumeProtectLevel(volumeID, VSS_PROTECTION_LEVEL.VSS_PROTECTION_LEVEL_ORIGINAL_VOLUME);
					}
					catch (Exception e)
					{
						LogError(ErrorLevel.REDError, "RSP01", "Failed to set SPM mode", e, String.Format("Failed to set SPM mode for Volume {0}", volumeID));
						throw new UnsupportedFormatException(new ApplicationException(String.Format("Could not bring volume {0} online by disabling Shadow Protect Mode", volumeID)));
					}

					// The first check runs right after the level is switched. Rechecks follow at
					// one-second intervals, about 30 in all, before a timeout is raised as
					// UnsupportedFormatException.
					DateTime endTime = DateTime.Now.AddSeconds(30);
					do
					{
						//run again to see if we're back online
						spmInfo = mgmt.GetVolumeProtectLevel(volumeID);
						if (spmInfo.ProtectionLevel == VSS_PROTECTION_LEVEL.VSS_PROTECTION_LEVEL_ORIGINAL_VOLUME && !spmInfo.VolumeIsOfflineForProtection)
						{
							LogDebug("Turned off SPM", String.Format("SPM is now off for volume {0} - volume is online", volumeID));
							return;
						}

						System.Threading.Thread.Sleep(1000);
					}
					while (DateTime.Now < endTime);

					LogError(ErrorLevel.REDError, "RSP02", "Failed to set SPM mode", String.Format("Timed out waiting for SPM to update for volume {0}", volumeID));
					throw new UnsupportedFormatException(new ApplicationException(String.Format("Timed out waiting for volume {0} to come online after disabling Shadow Protect Mode", volumeID)));
				}
			}
		}

		public new IMountablePartition[] GetMountableVolumes()
		{
			var volumes = APIMountable.GetMountableVolumes(this);
			// Hides the base method with new. Each returned partition inherits this mountable's
			// WorkingDirectory, so a call through a base-typed reference skips this step.
			volumes.ForAll(mv =>
				{
					mv.WorkingDirectory = WorkingDirectory;
				});
			return volumes;
		}

		public void Merge(string source, string destination)
		{
			GetAPI(source).APIMergeVHD(source, destination);
		}

		public void Reconnect(string childPath, string parentPath)
		{
            bool reconnectToAnotherLocation = true;

			// Always passes true for reconnecting to another location. The back end is chosen by
			// the parent's path.
			GetAPI(parentPath).APIReconnectVHD(childPath, parentPath, reconnectToAnotherLocation);
		}

		public string GetParent(string childPath)
		{
			return GetAPI(childPath).APIGetParentVHD(childPath);
		}

		public override void CreateDifferencing(string childVhd, string parentVhd)
		{
			// The check is case-sensitive: ".AVHD" is not matched.
			bool isAvhdOrAvhdx = parentVhd.EndsWith(".avhd") || parentVhd.EndsWith(".avhdx");
			// For snapshot parents, the back end whose runtime type name is "MSAPI" is excluded.
			// Other parents get no extra condition.
			GetAPI(parentVhd, (api => !isAvhdOrAvhdx || api.GetType().Name != "MSAPI")).APICreateDifferencingVHD(childVhd, parentVhd);
		}

		private Maybe<Path> MaybeGetHardLinkPathForAVHD(IVHDAPI api, Path avhd)
		{
			// ".avhdx" files do not end with ".avhd", so they get no link. For "disk.avhd" the
			// link path is "disk.avhd.hardlink.vhd".
			if (!avhd.FileName.Name.EndsWith(".avhd") || api.SupportsDifferencingToAVHD)
				return Maybe<Path>.Nothing;
			return Path.FromString(avhd.LogicalPath + ".hardlink.vhd");
		}

		/// <summary>
		/// True when the link exists and is either the same path or the same file record: both have
		/// more than one link and share volume serial number and file index.
		/// </summary>
		private bool MatchingHardLinkExists(Path existing, Path link)
		{
			if (!new FilesystemTraverser(link).FileExists()) return false;
			if (existing == link) return true;

			var existingInfo = ExtendedFileInfo.FromPath(existing);
			var linkInfo = ExtendedFileInfo.FromPath(link);
			return (linkInfo.NumberOfLinks > 1 && existingInfo.NumberOfLinks > 1 &&
					existingInfo.VolumeSerialNumber == linkInfo.VolumeSerialNumber &&
					existingInfo.FileIndex == linkInfo.FileIndex);
 
        }

		private Path CreateHardLink(Path existing, Path link)
		{
			while (true)
			{
				// A matching link left from an earlier mount is reused.
				if (MatchingHardLinkExists(existing, link))
				{
					EventLog.AlternateLog("MSAPIMountable.CreateHardLink", string.Format("Hard link already exists from {0} to {1}", existing.LogicalPath, link.LogicalPath));
					return link;
				}
				if (!new FilesystemTraverser(link).FileExists())
					break;
                // An unrelated file occupies the name, so "a" is inserted before the extension and
                // the loop checks again. For example, "disk.avhd.hardlink.vhd" becomes
                // "disk.avhd.hardlinka.vhd", then "disk.avhd.hardlinkaa.vhd".
                string fileName = System.IO.Path.GetFileNameWithoutExtension(link.FileName.Name) + "a" + System.IO.Path.GetExtension(link.FileName.Name);
                link = link.Parent / fileName;
			}
			
			var replicator = new LocalFileReplicator(new Options());
			int errorCode = 0;
			// The error code is captured through the event, and it stays 0 if the event is never
			// raised.
			replicator.CreateHardLinkError += (s, d, e) => errorCode = e;
			replicator.CreateHardLink(existing, link);

			// Success is judged by re-checking the file identity rather than by the replicator
			// call itself.
			if (!MatchingHardLinkExists(existing, link))
				throw new MSAPIException("Failed to create hard link", (uint)errorCode, new Win32Exception(errorCode).Message);
			
			EventLog.AlternateLog("MSAPIMountable.CreateHardLink", string.Format("Hard link created for {0} at {1}", existing.LogicalPath, link.LogicalPath));
			return link;
		}

		#endregion

		#region Exposed Properties
		public bool IsApiAvailable
		{
			get
			{
				// APIs only holds available back ends, so this is true whenever the list is
				// non-empty.
				return APIs.Exists(api => api.IsVhdApiAvailable);
			}
		}
		public bool KeepDifferencing
		{
			get
			{
				return keepDifferencing;
			}
			set
			{
				keepDifferencing = value;
			}
		}
		#endregion

		#region Public methods
		public override ulong GetVHDSize(string vhdPath)
		{
			return GetAPI(vhdPath).APIGetVHDSize(vhdPath);
		}

		/// <summary>
		/// Compares the stored state with what the back ends report. When not mounted, a device ID
		/// or any back end reporting the image mounted is a mismatch; when mounted, both must be
		/// present. Any exception counts as a mismatch.
		/// </summary>
		public override bool DoesStatusReflectReality()
		{
			try
			{
				if (!IsMounted)
				{
					if (!String.IsNullOrEmpty(DriveDeviceID))
						return false;

					if (APIs.Exists(api => api.SupportsVHD(MountedVhd) && api.APIIsMounted(MountedVhd, true)))
						return false;
				}
				else
				{
					if (String.IsNullOrEmpty(DriveDeviceID))
						return false;

					if (!APIs.Exists(api => api.SupportsVHD(MountedVhd) && api.APIIsMounted(MountedVhd, true)))
						return false;
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		string IMountable.ExposedPath
		{
			get { return driveDeviceID; }
			set { throw new NotSupportedException("Can't set the exposed path of an MSAPIMountable"); }
		}

		public override void Mount(bool readOnly, bool allowNoPartitions)
		{
			// Checked before any mount state is changed.
			if (!FilesystemTraverser.FileExists(Path.FromString(vhd)))
				throw new InvalidVHDException(String.Format("Cannot mount vhd that doesn't exist: {0}", vhd), new FileNotFoundException("Cannot mount vhd that doesn't exist", vhd));
			mountedReadOnly    = readOnly;
			mountedAllowingNoPartitions = allowNoPartitions;
			Exception lastException = null;
			foreach (var api in APIs)
			{
				// The support check uses SourcePath, while MountVHD attaches MountedVhd.
				if (api.IsVhdApiAvailable && api.SupportsVHD(SourcePath))
				{
					try
					{
						var info = MountVHD(api, readOnly, allowNoPartitions);
						driveDeviceID      = info.DriveDeviceID;
						deviceNumber       = (int)info.DeviceNumber;
						isMounted          = true;
						OnDataChanged();
						return;
					}
					catch (Exception e)
					{
						EventLog.AlternateLog("MSAPIMountable.Mount", string.Format("Failed to mount with this api, will unmount now: {0}", e.ToString()));
						isMounted = false;
						try
						{
							// Unmount also resets the stored device state and, unless
							// KeepDifferencing is set, deletes temporary files before the next
							// back end is tried.
							Unmount(true);
						}
						catch
						{
							// oh well try again
						}

						lastException = e;
					}
				}
			}
			// lastException is null only when no back end was attempted, which yields
			// NotSupportedException.
			Exception exception = lastException == null ? (Exception)new NotSupportedException(string.Format("No supported API to mount {0}", MountedVhd)) : new MSAPIException(string.Format("Problem mounting {0}: {1}", MountedVhd, lastException.Message), lastException);
			EventLog.AlternateLog("MSAPIMountable.Mount", exception.ToString());
			throw exception;
		}

		public override void Unmount(bool force)
		{
			EventLog.AlternateLog("MSAPIMountable.Unmount", string.Format("Going to unmount: {0}, {1}", vhd, differencingVhd));
			// With no image path, detaching is skipped but the stored state is still reset.
			if (!string.IsNullOrEmpty(MountedVhd))
            {
                Exception lastException = null;
                bool success = false;
                bool triedAndFailed = false;
                foreach (var api in APIs)
                {
                    try
                    {
                        if (!api.IsVhdApiAvailable || !api.SupportsVHD(MountedVhd))
                            continue;
                    }
                    catch
                    {
                        //Try the next API class
                        continue;
                    }

                    try
                    {
                        if (api.APIIsMounted(MountedVhd, false))
                        {
	                        // Set before the call so it stays true when the call throws. An error
	                        // is raised only if some attempt was made and none succeeded. For
	                        // example, if back end A throws and back end B succeeds, nothing is
	                        // thrown.
	                        triedAndFailed = true;
							api.APIUnmountVHD(MountedVhd, force);
                            success = true;
                        }
                    }
                    catch (Exception e)
                    {
						try
						{
							// A forced detach is retried after any failure, and its own error is
							// ignored.
							api.APIUnmountVHD(MountedVhd, true);
						}
						catch
						{
						}
						lastException = e;
                    }
                }

	            if (triedAndFailed && !success)
                {
	                Exception exception = lastException == null ? (Exception)new NotSupportedException(string.Format("No supported API to unmount {0}", MountedVhd)) : new MSAPIException(string.Format("Problem unmounting {0}: {1}", MountedVhd, lastException.Message), lastException);
					EventLog.AlternateLog("MSAPIMountable.Unmount", exception.ToString());
					throw exception;
                }
            }

			if (!KeepDifferencing)
			{
				DeleteTemporaryFiles();
			}

			// Reset runs whether or not any back end detached the image.
			deviceNumber = -1;
			driveDeviceID = null;
			isMounted = false;
			OnDataChanged();
		}

		protected List<IVHDAPI> APIs
		{
			get
			{
				// Builds new instances on each access. At most one of the DiskPart-based back end
				// and MSAPI is added, with MSAPI only when the first is unavailable, followed by
				// RealSCSIAPI when available.
				List<IVHDAPI> apis = new List<IVHDAPI>();
				{
					IVHDAPI vhdApi = new VirtualDiskAPIwithDiskPart();
					if (vhdApi.IsVhdApiAvailable)
						apis.Add(vhdApi);
					else
					{
						vhdApi = new MSAPI.MSAPI();
						if (vhdApi.IsVhdApiAvailable)
							apis.Add(vhdApi);
					}
				}
				{
					var realScsiApi = new RealSCSIAPI();
					if (realScsiApi.IsVhdApiAvailable)
						apis.Add(realScsiApi);
				}
				return apis;
			}
		}

		#endregion

		#region IVHDMountableCreator Members

		public void CreateFixedVHD(string filePath, ulong vhdSize)
		{
			GetAPI(filePath).APICreateFixedVHD(filePath, vhdSize);
		}
		#endregion

		#region IVHDMountableCreator Members


		public void CreateDynamicVHD(string filePath, ulong vhdSize)
		{
			GetAPI(filePath).APICreateDynamicVHD(filePath, vhdSize);
		}

		#endregion

		#region IVHDMountableCreator Members

		public uint MountSpecificVHD(string vhdFilePath, bool ro)
		{
			// Works on the given file alone; it changes none of this object's stored mount state.
			return this.GetAPI(vhdFilePath).APIMountVHD(vhdFilePath, ro).DeviceNumber;
		}

		public void UnmountSpecificVHD(string vhdFilePath, bool force)
		{
			GetAPI(vhdFilePath).APIUnmountVHD(vhdFilePath, force);
		}
		#endregion

        #region IMountableCompareParameters Members

        public bool IsSameMountableParameters(IMountable other)
        {
            if (other == null)
            {
                return false;
            }

            APIMountable apiMountable = other as APIMountable;

            if (apiMountable == null)
            {
                return false;
            }

            // Source paths are compared ignoring case under the current culture.
            if (string.Compare(SourcePath, apiMountable.SourcePath, System.StringComparison.CurrentCultureIgnoreCase) != 0)
            {
                return false;
            }

            // Two differencing mounts match only if their mounted paths also match, ignoring case.
            // Otherwise both must mount directly; a direct and a differencing mount of the same
            // source never match.
            if (this.MountViaDifferencingVhd && apiMountable.MountViaDifferencingVhd)
            {
                return (string.Compare(MountedVhd, apiMountable.MountedVhd, System.StringComparison.InvariantCultureIgnoreCase) == 0);
            }
            else
            {
                return this.MountViaDifferencingVhd == apiMountable.MountViaDifferencingVhd;
            }
        }
        #endregion

    }
}
