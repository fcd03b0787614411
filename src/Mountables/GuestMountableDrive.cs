using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using MountToolLib.Providers.VHD;
using WelmeVio.IO;
using WelmeVio.Logging;
using WelmeVio.Traverser;
using WelmeVio.Settings;
using MountToolLib.Providers.GuestSnapshot;
using MountToolLib.Properties;
using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Mountables
{
    [Serializable]
    [ClassSetting((ClassSectionType)6)]
    public class GuestMountableDrive : BaseMountableDrive, IGetMountedPathForHostFile, IGuestMountableDrive
    {
        const String BAD_VHD_DEVICE = "\\Device\\VHDVolume";

        [NonSetting]
        protected List<Path> vhdLinkList = new List<Path>();
        public Path[] VirtualDisks
        {
            get
            {
                return vhdLinkList.ToArray();
            }
        }

        [Setting]
        internal DriveVolumeInfo[] hostVolumes;

        [Setting]
        private IMountableDrive[] mountedHostDrivesSetting;

        [NonSetting]
        private List<IMountableDrive> mountedHostDrives;

        [Setting]
        private IVHDMountable guestMountable;

        [NonSetting]
        internal IBackupLocationProperties backupLocationProperties;

        [Setting]
        internal String guestSourceFileName;
        public String GuestSourceFileName
        {
            get
            {
                return guestSourceFileName;
            }
            protected set
            {
                guestSourceFileName = value;
            }
        }

        [Setting]
        private String guestMachineName;

        [Setting]
        internal GuestVHDBackupInformation guestMachineInfo;

        [Setting]
        private IMountable partitionToExpose;

        #region constructor
        public GuestMountableDrive(DriveVolumeInfo[] hostVolumes, IBackupLocationProperties properties,
            GuestVHDBackupInformation guestMachineInfo, String guestSourceFileName)
            : base(properties)
        {
            this.mountedHostDrives = new List<IMountableDrive>();
            this.mountedHostDrivesSetting = new IMountableDrive[0];

            this.hostVolumes = hostVolumes;
            this.guestSourceFileName = guestSourceFileName;
            this.guestMachineInfo = guestMachineInfo;
            this.guestMachineName = guestMachineInfo.MachineName;

            this.backupLocationProperties = properties;
        }

        public GuestMountableDrive(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void OnDeserialization(object sender)
        {
            mountedHostDrives = new List<IMountableDrive>();
            if (mountedHostDrivesSetting != null && mountedHostDrivesSetting.Length > 0)
            {
                foreach (var mountable in mountedHostDrivesSetting)
                {
                    mountedHostDrives.Add(mountable);
                }
            }
            base.OnDeserialization(sender);
        }

        protected override void SaveSettings()
        {
            if (mountedHostDrives == null)
            {
                mountedHostDrivesSetting = new IMountableDrive[0];
            }
            else
            {
                mountedHostDrivesSetting = mountedHostDrives.ToArray();
            }
            base.SaveSettings();
        }
        #endregion

        public override String OriginalSourceString
        {
            get
            {
                return System.IO.Path.GetFileName(guestSourceFileName);
            }
        }

        public override String SourcePath
        {
            get
            {
                return System.IO.Path.Combine(guestMachineInfo.MachineGUID, VHDBackupHelper.GetRelativePath(guestSourceFileName));
            }
        }

        public override void ClearIsMounted()
        {
            base.ClearIsMounted();
            if (partitionToExpose != null)
            {
                partitionToExpose.ClearIsMounted();
            }
            if (guestMountable != null)
            {
                guestMountable.ClearIsMounted();
            }
            foreach (var mountable in (mountedHostDrives ?? new List<IMountableDrive>()))
            {
                mountable.ClearIsMounted();
            }
        }

        public bool HaveHostDrivesWeNeed
        {
            get
            {
                return (GetHostMountableForHostedFile(guestSourceFileName) != null);
            }
        }

        public String GetMountedPathForHostFile(String hostFilePath)
        {
            String mountRootPath;
            return GetMountedPathForHostFile(hostFilePath, out mountRootPath);
        }
        public String GetMountedPathForHostFile(String hostFilePath, out String mountRootPath)
        {
            EventLog.AlternateLog("GuestMountableDrive", String.Format("Is host file '{0}' already mounted?", hostFilePath));

            mountRootPath = null;
            if (String.IsNullOrEmpty(hostFilePath))
            {
                return null;
            }

            MountableDrive mountable = null;
            foreach (MountableDrive m in mountedHostDrives)
            {
                if (m.DidOriginalDriveHostThisFile(hostFilePath))
                {
                    EventLog.AlternateLog("GuestMountableDrive", String.Format("...found"));
                    mountable = m;
                    mountable.DesiredHostedPath = hostFilePath;
                    break;
                }
            }
            if (mountable == null)
            {
                EventLog.AlternateLog("GuestMountableDrive", "...not found - create new mountable");

                mountable = GetHostMountableForHostedFile(hostFilePath);
                if (mountable == null)
                {
                    throw new IncompleteBackupOfGuestException("Vhd " + hostFilePath + " is on no volume of the backup");
                }
                mountedHostDrives.Add(mountable);
                OnDataChanged();
            }

            if (mountable.IsMounted == false)
            {
                EventLog.AlternateLog("GuestMountableDrive", "...mounting");

                SafeMount(mountable, false, false);
                OnDataChanged();
            }

            mountRootPath = ((IMountable)mountable).ExposedPath;
            return System.IO.Path.Combine(mountRootPath, VHDBackupHelper.GetRelativePath(hostFilePath));
        }

		private const string lsUnableToFixTheVhdChainParentNotFound = "Unable to fix the vhd chain for the specified volume - parent not found";
		private const string lsUnableToFixTheVhdChainNewerAvhdFormat = "Unable to fix the vhd chain for the specified volume - maybe the avhd is in a newer format that this computer cannot read?";


        /// <summary>
        /// Walks from the current guest disk back to a base vhd or vhdx, one host file at a time.
        /// Each file is mounted through the host drive that holds it. Every avhd[x] is relinked to
        /// the parent path found on the mounted copy. Each file touched goes into vhdLinkList. Ends
        /// when a non-avhd[x] is reached with its parent present, or throws InvalidVHDException
        /// when no parent can be found.
        /// </summary>
        protected void FindAndRelinkAvhdToParents(String guestSourceFileName, GuestSnapshotDriveInfo latestSnapshotDrive)
        {
            var vhdMountable = MountToolConfiguration.CreateVHDMountable(TaskId);

            String hostFilePath = this.guestSourceFileName;
            String lastAvhd = null;
            var snapshotDrive = latestSnapshotDrive;

            do
            {
                EventLog.AlternateLog("GuestMountableDrive", String.Format("Finding and relinking '{0}'", hostFilePath));

                String mountRootPath; //this will be filled in with the actual base path of the host mount path
                hostFilePath = GetMountedPathForHostFile(hostFilePath, out mountRootPath); //you can use this hostFilePath to get the MountPath
                AddToVhdLinkList(hostFilePath);

                // Reconnect needs both the child and its mounted parent, so the first pass, with
                // lastAvhd still null, only mounts and records the starting file.
                if (lastAvhd != null) //first time through is just to check the lsv entry in the xml
                {
                    try
                    {
                        vhdMountable.Reconnect(lastAvhd, hostFilePath);
                    }
                    catch (Exception e)
                    {
                        //failure on the guest avhd? Note - "Failure" also when already linked
                        throw new InvalidVHDException(lsUnableToFixTheVhdChainNewerAvhdFormat, e);
                    }
                }

                if (VHDBackupHelper.IsVhdOrVhdx(hostFilePath)) //VHDs don't have parents
                {
                    break;
                }

                bool parentMissing = false;
                do //keep going until we get to a non-avhd[x], or throw an exception
                {
                    lastAvhd = hostFilePath;
                    AddToVhdLinkList(hostFilePath);

                    EventLog.AlternateLog("GuestMountableDrive", String.Format("Getting parent for '{0}'", hostFilePath));
                    try
                    {
                        // GetParent failures are only logged. hostFilePath then becomes null, and
                        // the null case falls through to the snapshot data below.
                        hostFilePath = vhdMountable.GetParent(hostFilePath);
                    }
                    catch (MountToolLib.Providers.Mountable.VHDMountable.MSAPIException e)
                    {
                        EventLog.AlternateLog("GuestMountableDrive", String.Format("Get parent failed with error {0}", e.Message));
                        hostFilePath = null;
                    }

                    // The snapshot walk moves one step up for each avhd step. That keeps
                    // snapshotDrive at the same depth as the parent being looked for, for use when
                    // the disk itself gives no parent.
                    if (snapshotDrive != null)
                    {
                        snapshotDrive = snapshotDrive.SnapshotParent; //this is just for error reporting - if our calculated vhd parent is null, we can
                                                   //throw a better error to the caller via the xml - calculated item is preferred, though
                                                   //since whatever it is, it's where MS thinks it looks for it
                    }

                    if (hostFilePath == null)
                    {
                        //never fix parent path - we already tried, since it didn't work we have to report an error

                        EventLog.AlternateLog("GuestMountableDrive", String.Format("... failed via the vhd itself"));
                        //see if the xml has something for us
                        if ((snapshotDrive == null) || String.IsNullOrEmpty(snapshotDrive.LogicalPath) ||
                            ((snapshotDrive.LogicalPath.TrimEnd(new char[] { '\\' }).ToLower() == lastAvhd.TrimEnd(new char[] { '\\' }).ToLower())))
                        {
                            EventLog.AlternateLog("GuestMountableDrive", String.Format("... failed via xml"));
                            throw new InvalidVHDException(lsUnableToFixTheVhdChainParentNotFound);
                        }
                        else
                        {
                            hostFilePath = snapshotDrive.LogicalPath; //use the snapshot info
                        }
                    }

                    // The parent path the disk records points into the original host. It must
                    // resolve under this child's mount root to count as found.
                    hostFilePath = GetFixedParent(hostFilePath, mountRootPath);
                    // A parent that is missing, or that lies outside this mount root, goes back to
                    // the outer loop. There it is mounted through its own host drive and
                    // reconnected.
                    if ((File.Exists(hostFilePath) == false) || (hostFilePath.ToLower().StartsWith(mountRootPath.ToLower()) == false))
                    {
                        EventLog.AlternateLog("GuestMountableDrive", String.Format("... parent doesn't exist, we need to relink"));
                        AddToVhdLinkList(hostFilePath);
                        parentMissing = true;
                        break; //force up in case it's a vhd so we don't have to try to access it as a guestVHD below
                    }
                } while (VHDBackupHelper.IsVhdOrVhdx(hostFilePath) == false); //loop as long as it's an avhd or avhdx..

                //...since vhd chains end with non-avhd[x]s....
                if (parentMissing == false)
                {
                    EventLog.AlternateLog("GuestMountableDrive", String.Format("... this is a vhd, we're done"));
                    AddToVhdLinkList(hostFilePath);
                    // A null path ends the outer loop. A missing parent leaves hostFilePath set,
                    // so the outer loop mounts and relinks it.
                    hostFilePath = null; //and we're done
                }
            } while (hostFilePath != null);  //whether we've exited from the inner (while) or some other point, we still process this path..

        }

        /// <summary>
        /// Keeps the list free of duplicates and ignores null or empty paths, since several steps
        /// record the same file more than once.
        /// </summary>
        private void AddToVhdLinkList(String filePath)
        {
            if (String.IsNullOrEmpty(filePath)) { return; }
            var p = Path.FromString(filePath);
            if (vhdLinkList.Contains(p) == false)
            {
                vhdLinkList.Add(p);
            }
        }

        /// <summary>
        /// Turns a parent path that the VHD API reports in device or volume-GUID form into a path
        /// under the given host mount root. Paths in any other form are returned unchanged.
        /// </summary>
        private static String GetFixedParent(String parentVhdPath, String exposedHostPathForChild)
        {
            EventLog.AlternateLog("GuestMountableDrive", String.Format("... got parent '{0}'", parentVhdPath));
            if (parentVhdPath.StartsWith(BAD_VHD_DEVICE))
            {
                parentVhdPath = parentVhdPath.Substring(BAD_VHD_DEVICE.Length);
                // After the device prefix the first character is a drive letter, so for example
                // "C\x\y.vhdx" becomes "C:\x\y.vhdx".
                parentVhdPath = String.Format("{0}:{1}", parentVhdPath[0], parentVhdPath.Substring(1));
                EventLog.AlternateLog("GuestMountableDrive", String.Format("... fixed parent to '{0}'", parentVhdPath));
            }
            if (parentVhdPath.StartsWith(@"\\?\Volume"))
            {
                //should be in the format \\?\Volume{123cf3b0-2088-11e2-b3e0-806e6f6e6963} or some such -
                //find the {..} part in our potential Paths, and make it match the prefix of the guest relative path
                String vhdDrive = System.IO.Path.GetPathRoot(parentVhdPath);
                var mountPoints = Volume.GetVolumeMountPoints(vhdDrive);
                foreach (var mountPoint in mountPoints)
                {
                    // The volume is rewritten only when one of its mount points is the child's own
                    // mount root. Otherwise the \\?\Volume path is returned unchanged.
                    if (mountPoint.TrimEnd('\\').ToLower() == exposedHostPathForChild.TrimEnd('\\').ToLower())
                    {
                        //we need to just start it at the mountPoint level
                        parentVhdPath = System.IO.Path.Combine(exposedHostPathForChild, parentVhdPath.Replace(vhdDrive, "").Trim('\\'));
                        EventLog.AlternateLog("GuestMountableDrive", String.Format("... fixed parent to '{0}'", parentVhdPath));
                        break;
                    }
                }

            }
            return parentVhdPath;
        }

        /// <summary>
        /// Gets the latest snapshot drive, and can set the guest mount path to it.  If the mount
        /// path was set, this finds the parents as well, making sure that we can link the entire
        /// patch together.
        /// </summary>
        public void GetLatestSnapshotDrive()
        {
            var vhdMountable = MountToolConfiguration.CreateVHDMountable(TaskId);

            var frontOfStack = new Stack<SnapshotBackupInformation>();

            var guestMachineBackupInfo = guestMachineInfo.GetCurrentSnapshot(this);
            EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("Guest {0} - looking for root snapshot for {1}:", guestMachineBackupInfo.MachineName, guestSourceFileName));
            frontOfStack.Push(guestMachineBackupInfo);

            var sbi = guestMachineBackupInfo;
            GuestSnapshotDriveInfo latestSnapshotDrive;

            // keep looking up/pushing the tree till we hit the root
            while (true)
            {
                EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("At snapshot {0} / {1}...", sbi.MachineGUID, sbi.MachineName));
                latestSnapshotDrive = sbi.GetDrive(guestSourceFileName);
                if (latestSnapshotDrive != null)
                {
                    EventLog.AlternateLog("GetLatestSnapshotDrive", "...FOUND");
                    break;
                }
                if (String.IsNullOrWhiteSpace(sbi.ParentID))
                {
                    EventLog.AlternateLog("GetLatestSnapshotDrive", "NOT FOUND AND ARE AT ROOT");
                    throw new DriveNotCurrentlyInGuestException("Drive " + guestSourceFileName + " must only exist in a checkpoint subtree");
                }

                try
                {
                    sbi = guestMachineInfo.GetSpecificSnapshot(sbi.ParentID, this);
                }
                catch (IncompleteBackupOfGuestException)
                {
                    // The fallback below only runs when the first parent lookup fails. Any deeper
                    // failure is rethrown.
                    if (frontOfStack.Count != 1) //the bad drive is nowhere in the check points - not much we can do to try to use old gold
                    {
                        throw; //cant do anything anymore - rethrow the original error
                    }

                    List<SnapshotBackupInformation> snapshots;
                    List<String> filesReferencedButMissing = guestMachineInfo.GetUnreferencedVHDs(this, out snapshots);
                    if (filesReferencedButMissing.Count == 0) //if nobody would be able to fix it, throw it on the ground again
                    {
                        throw;
                    }
                    //so - now we change our past, tell a fib to the func calling us, and let the chips fall where they may...

                    var childSnapshot = frontOfStack.Pop(); //get the child away from the parent again....
                    var newChildSnapshot = new SnapshotBackupInformation();
                    newChildSnapshot.MachineName = sbi.MachineName;
                    newChildSnapshot.MachineGUID = sbi.MachineGUID; //tho not used, pass this along
                    newChildSnapshot.TimeStampTicks = sbi.TimeStampTicks; //tho not used, pass this along
                    // An all-zero ID stays in place when no real parent is matched below.
                    newChildSnapshot.ParentID = "00000000-0000-0000-0000-000000000000";
                    SnapshotBackupInformation realParent = null;


                    foreach (String rootExtantVhd in filesReferencedButMissing)
                    {
                        //see if it's an avhdx - if so, get the parent info
                        if (VHDBackupHelper.IsAvhdOrAvhdx(rootExtantVhd))
                        {
                            String mountRootPath; //host mount path
                            String hostFilePath = GetMountedPathForHostFile(rootExtantVhd, out mountRootPath);

                            String parentVhdMountPath = vhdMountable.GetParent(hostFilePath);
                            var parentVhdFilename = System.IO.Path.GetFileName(parentVhdMountPath);

                            if (realParent == null)
                            {
                                realParent = snapshots.Find((SnapshotBackupInformation resumeSBI) =>
                                {
                                    return (resumeSBI.GetDrive(parentVhdFilename) != null);
                                });
                                if (realParent == null)
                                {
                                    continue;
                                }
                                newChildSnapshot.ParentID = realParent.MachineGUID;
                            }

                            var driveForParent = realParent.GetDrive(parentVhdFilename);
                            if (driveForParent != null)
                            {
                                newChildSnapshot.Add(new GuestSnapshotDriveInfo(rootExtantVhd, driveForParent.DeviceInfo));
                            }
                        }
                        else
                        {
                            var filename = System.IO.Path.GetFileNameWithoutExtension(rootExtantVhd);
                            foreach (var d in childSnapshot.Drives)
                            {
                                // A base disk is matched to a drive of the old child whose file
                                // name starts with "name_", for example "disk" matches
                                // "disk_ABC.avhdx". The match keeps that drive's DeviceInfo, which
                                // the second pass uses to follow it.
                                if (System.IO.Path.GetFileName(d.LogicalPath).ToLower().StartsWith(filename.ToLower() + "_"))
                                {
                                    newChildSnapshot.Add(new GuestSnapshotDriveInfo(rootExtantVhd, d.DeviceInfo));
                                }
                            }
                        }
                    }

                    sbi = newChildSnapshot;
                }
                frontOfStack.Push(sbi);
            }
            GuestSnapshotDriveInfo snapshotDriveToMount = latestSnapshotDrive;
            var currentSnapshot = frontOfStack.Pop();

            EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("Guest {0} - looking for current view of {1}:", guestMachineBackupInfo.MachineName, guestSourceFileName));
            sbi = currentSnapshot;

            String lastAvhdFilePath = null;
            String logicalTargetPath = null;
            do
            {
                //keep checking until we're out of drives,
                //If it works and we reach the front of the stack, we'll have a mount point at the guestMountableDrive
                EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("At snapshot {0} / {1}...", sbi.MachineGUID, sbi.MachineName));
                // The drive is looked up by device and not by path, because each checkpoint gives
                // the same device a different file.
                latestSnapshotDrive = sbi.GetDrive(snapshotDriveToMount.DeviceInfo);
                if (latestSnapshotDrive == null)
                {
                    EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("DRIVE LOST, DIDN'T MAKE IT TO CURRENT"));
                    throw new DriveNotCurrentlyInGuestException("Drive " + guestSourceFileName + " has been removed and is no longer part of the guest");
                }
                logicalTargetPath = latestSnapshotDrive.LogicalPath;


                String mountRootPath; //host mount path
                String hostFilePath = GetMountedPathForHostFile(logicalTargetPath, out mountRootPath);
                AddToVhdLinkList(hostFilePath);
                EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("Config says link is at {0} mounted at {1}", logicalTargetPath, hostFilePath));

                if (File.Exists(hostFilePath) == false)
                {
                    EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("LINK FILE NOT FOUND"));
                    throw new IncompleteBackupOfGuestException("Vhd " + logicalTargetPath + " is missing from the backup");
                }

                //tracking parenting via snapshots is never enough, simply because we don't bother to try to follow it
                //i.e. when we find an avhd in a non-snapshot file, it might want to look somewhere that isn't referenced in the snapshot
                // so the xml we read in here digs us a hole (here) but we have to at least take the xml info to use as a
                // breadcrumb for getting the parent
                if (lastAvhdFilePath != null)
                {
                    try
                    {
                        var childParentPath = Path.FromString(GetFixedParent(vhdMountable.GetParent(hostFilePath), mountRootPath));
                        EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("Vhd parent is {0} mounted at {1}", lastAvhdFilePath, childParentPath.LogicalPath));

                        // The checkpoint data and the avhd header must name the same parent file.
                        // A different name means the chain would be built wrongly, so the method
                        // throws instead of relinking.
                        if ((childParentPath.FileName != Path.FromString(lastAvhdFilePath).FileName)) //this parent info is wrong
                        {
                            //we must fix it or the parenting is wrong (and it's wrong because we didn't back it up when the guest backup bumps the checkpoint)
                            EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("CONFIG FILENAME DOESN'T MATCH AVHD[X] INFO"));
                            throw new InvalidVHDException("Invalid guest configuration - there is a parenting issue with vhd " + this.guestSourceFileName);
                        }
                    }
                    catch (MountToolLib.Providers.Mountable.VHDMountable.MSAPIException)
                    {
                        //just give up on this, we know for sure that we can't rely on this!
                    }
                    catch (MountToolLib.Providers.Mountable.VHDMountable.RealSCSIException)
                    {
                        //just give up on this, we know for sure that we can't rely on this!
                    }
                    // Relink failures are ignored here. A mismatch was already rejected above, and
                    // an already-linked chain can also fail this call.
                    try
                    {
                        vhdMountable.Reconnect(hostFilePath, lastAvhdFilePath);
                    }
                    catch
                    {
                        //never mind, as long as everything isn't screwed we're probably good
                    }
                }
                lastAvhdFilePath = hostFilePath;

                // The current snapshot was pushed first, so an empty stack means the disk just
                // handled is the current one.
                if (frontOfStack.Count == 0)
                {
                    break;
                }
                sbi = frontOfStack.Pop();
            } while (sbi != null);

            guestSourceFileName = logicalTargetPath;
            EventLog.AlternateLog("GetLatestSnapshotDrive", String.Format("Updating source to {0}", guestSourceFileName));

            OnDataChanged();
        }

        /// <summary>
        /// The chain is resolved and guestMountable is created only once. After that, a remount
        /// reuses the saved mountable and partition.
        /// </summary>
        protected override void PerformMount(bool readOnly, bool allowNoPartitions)
        {
            try
            {
                if (this.guestMountable == null)
                {
                    GetLatestSnapshotDrive();

                    guestMountable = MountToolConfiguration.CreateVHDMountable(TaskId);
                    guestMountable.SourcePath = GetMountedPathForHostFile(guestSourceFileName);
                    guestMountable.MountViaDifferencingVhd = false; //always false - we've already found/created the one we want
                    OnDataChanged();
                }

                //our sourcepath setting will cause the mount to leave it in a readonly state (we only clear it when
                //the vhd mounts
                guestMountable.Mount(readOnly, allowNoPartitions);
                OnDataChanged();
                // A null partitionToExpose means a partition is chosen. If HandleMultiVolumes
                // returns true the user cancelled, and the method returns with nothing exposed.
                if (partitionToExpose == null)
                {
                    IMountable mount;
                    if (HandleMultiVolumes(guestMountable, readOnly, out mount))
                    {
                        return;
                    }

                    //if they didn't cancel it, they either didn't have multiple, or they did and they picked a drive
                    partitionToExpose = mount;
                    partitionToExpose.ExposedPath = MountedDriveLetter.Path; //lame - but we must have it since the vhd only has one and we've created a link
                    OnDataChanged();
                }

                partitionToExpose.Mount(readOnly, allowNoPartitions);
                OnDataChanged();

            }
            catch
            {
                //bail out - if something failed in the above pile, don't end up with a vhd mounted
                try
                {
                    Unmount(true);
                }
                catch
                {
                    //nothing, if this failed we probably never mounted to begin with
                }
                throw;
            }
        }

        /// <summary>
        /// Order is the reverse of mounting: the partition first, then the guest disk, then the
        /// host drives the disk files sit on.
        /// </summary>
        protected override void PerformUnmount(bool force)
        {
            if (this.partitionToExpose != null)
            {
                this.partitionToExpose.Unmount(force);
                OnDataChanged();
            }
            if (this.guestMountable != null)
            {
                this.guestMountable.Unmount(force);
                OnDataChanged();
            }
            foreach (var mountable in (this.mountedHostDrives ?? new List<IMountableDrive>()))
            {
                SafeUnmount(mountable, force);
                OnDataChanged();
            }
        }

        /// <summary>
        /// Reports false when any part of the mount disagrees with this drive's IsMounted. A
        /// mounted drive also needs a partition, a guest mountable and at least one host drive.
        /// </summary>
        public override bool DoesStatusReflectReality()
        {

            if (partitionToExpose != null)
            {
                if ((partitionToExpose.DoesStatusReflectReality() == false) ||
                    (partitionToExpose.IsMounted != IsMounted))
                {
                    return false;
                }
            }

            if ((partitionToExpose == null) && (IsMounted == true))
            {
                return false;
            }

            if (this.guestMountable != null)
            {
                if ((this.guestMountable.DoesStatusReflectReality() == false) ||
                    (this.guestMountable.IsMounted != this.IsMounted))
                {
                    return false;
                }
            }

            if ((this.guestMountable == null) && (this.IsMounted == true))
            {
                return false;
            }

            if (IsMounted == true)
            {
                if ((mountedHostDrives == null) || (mountedHostDrives.Count == 0))
                {
                    return false;
                }
            }

            if ((mountedHostDrives != null) && mountedHostDrives.Exists((IMountableDrive mhd) =>
                {
                    return (!mhd.DoesStatusReflectReality() || !(mhd.IsMounted == this.IsMounted));
                }))
            {
                return false;
            }

            return true;
        }

        #region private helpers
        private MountableDrive GetHostMountableForHostedFile(String hostedFilename)
        {
            if (String.IsNullOrEmpty(hostedFilename)) { return null; }

            //figure out if it's in one of the volumes we know about
            var volumeInfo = VHDBackupInformation.GetVolumeForPath(hostVolumes, hostedFilename);
            if (volumeInfo == null)
            {
                return null;
            }

            return GetHostMountable(volumeInfo, hostedFilename);
        }

        private MountableDrive GetHostMountable(DriveVolumeInfo hostDriveInfo, String hostedPath)
        {
            return new MountableDrive(hostDriveInfo, this.properties, hostedPath) { TaskId = this.TaskId };

        }

        /// <summary>
        /// The handler is attached only for the duration of the call. Multi-volume prompts from a
        /// host drive go up through this drive, and the handler is never left attached.
        /// </summary>
        private void SafeMount(IMountableDrive newMountable, bool readOnly, bool allowNoPartitions)
        {
            newMountable.HandleMultipleVolumes += new EventHandler<MultipleVolumesEventArgs>(GuestMountableDrive_HandleMultipleVolumes);
            try
            {
                newMountable.Mount(readOnly, allowNoPartitions);
            }
            finally
            {
                newMountable.HandleMultipleVolumes -= new EventHandler<MultipleVolumesEventArgs>(GuestMountableDrive_HandleMultipleVolumes);
            }
        }

        private void SafeUnmount(IMountableDrive mountable, bool force)
        {
            mountable.HandleMultipleVolumes += new EventHandler<MultipleVolumesEventArgs>(GuestMountableDrive_HandleMultipleVolumes);
            try
            {
                mountable.Unmount(force);
            }
            finally
            {
                mountable.HandleMultipleVolumes -= new EventHandler<MultipleVolumesEventArgs>(GuestMountableDrive_HandleMultipleVolumes);
            }
        }

        private void GuestMountableDrive_HandleMultipleVolumes(object sender, MultipleVolumesEventArgs args)
        {
            OnHandleMultipleVolumes(args);
        }
        #endregion
    }
}
