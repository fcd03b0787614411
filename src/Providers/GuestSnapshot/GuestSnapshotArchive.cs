/*
 * Keeps guest snapshot records keyed by lowercased machine GUID and answers lookups over them:
 * which snapshot holds a disk, the newest snapshot with the same device, and a display name for a
 * restored disk. AddSnapshot and SetCurrentSnapshot only register nodes and mark the tree stale.
 * Every query first calls EnsureTreeBuilt, which links children to parents and gives each
 * reachable node a path-like sort key. Each GuestSnapshotNode wraps one SnapshotBackupInformation
 * and registers itself on its drives in its constructor, so a drive found by path leads back to
 * the snapshot that holds it.
 */
namespace MountToolLib.Providers.GuestSnapshot
{
    using System;
    using System.Xml.Serialization;
    using WelmeVio.Logging;
    using System.Collections.Generic;
    using System.IO;
    using MountToolLib.Providers;
    using MountToolLib.Providers.VHD;

    [Serializable()]
    public class GuestSnapshotInformation
    {

        /// <summary>
        /// Set by AddSnapshot to the most recently added node whose ParentID is null or empty; with
        /// several such nodes the last one wins. BuildTree assigns sort keys only below this node.
        /// </summary>
        private GuestSnapshotNode rootSnapshotNode;
        /// <summary>
        /// Set only by SetCurrentSnapshot and read by GetSnapshotSpecifiedVhdName, so
        /// SetCurrentSnapshot must run before a name is built for a disk that was found.
        /// </summary>
        private GuestSnapshotNode currentSnapshotNode;

        /// <summary>
        /// Keys are lowercased GUIDs, so GUIDs that differ only in case map to one node.
        /// </summary>
        private Dictionary<string, GuestSnapshotNode> snapshotNodes = new Dictionary<string, GuestSnapshotNode>();
        /// <summary>
        /// Cleared whenever a new node is added; EnsureTreeBuilt rebuilds the links and sort keys
        /// while it is false.
        /// </summary>
        private bool snapshotTreeCurrent;

        /// <summary>
        /// Sort-key letters run from 'a' to 'z'; composeSortKey appends a counter once a parent has
        /// 26 or more children.
        /// </summary>
        private readonly char FIRST_CHAR_FOR_SORT_KEY = 'a';
        private readonly char LAST_CHAR_FOR_SORT_KEY = 'z';

        public GuestSnapshotInformation()
        {
        }

        /// <summary>
        /// If a node with this GUID already exists, AddSnapshot keeps it and the existing node
        /// becomes current; the passed information is not stored again.
        /// </summary>
        public void SetCurrentSnapshot(SnapshotBackupInformation BackupInformation)
        {
            AddSnapshot(BackupInformation);
            currentSnapshotNode = snapshotNodes[BackupInformation.MachineGUID.ToLower()];
        }

        public void AddSnapshot(SnapshotBackupInformation BackupInformation)
        {
            // MachineGUID must not be null, because ToLower is called on it.
            string key = BackupInformation.MachineGUID.ToLower();
            // A duplicate GUID is ignored, so the first record added for a machine wins.
            if (!snapshotNodes.ContainsKey(key))
            {
                GuestSnapshotNode guestSnapshotNode = new GuestSnapshotNode(BackupInformation);
                if (string.IsNullOrEmpty(guestSnapshotNode.ParentID))
                {
                    rootSnapshotNode = guestSnapshotNode;
                }

                snapshotNodes.Add(key, guestSnapshotNode);
                snapshotTreeCurrent = false;
            }
        }

        /// <summary>
        /// Finds the snapshot that holds the named disk, then the newest snapshot that has a drive
        /// with the same device info.
        /// </summary>
        public GuestSnapshotDriveInfo GetLatestForDrive(string originalVhdSourceFileName)
        {
            EnsureTreeBuilt();

            GuestSnapshotDriveInfo current = GetDriveForVHDFromRoot(originalVhdSourceFileName);
            
            if(current == null)
            {
                return null;
            }

            // Because current moves to every later match, the result is the matching drive in the
            // snapshot with the largest TimeStamp. Example: the starting node has T=5, and nodes
            // with T=7 and T=9 both have the device; in either order T=9 is returned. Equal
            // timestamps do not replace the match.
            foreach (GuestSnapshotNode node in snapshotNodes.Values)
            {
                // Each candidate is compared with the best match so far, whose node is the
                // snapshot that holds it.
                if(node.TimeStamp > current.SnapshotNode.TimeStamp)
                {
                    GuestSnapshotDriveInfo info = node.GetDriveVolumeInformationForDevice(current.DeviceInfo);
                    if (info != null)
                    {
                        current = info;
                    }
                }
            }

            return current;
        }

        /// <summary>
        /// Each child gets its parent's key plus one letter, in ChildNodes order, and then
        /// recurses. With root "a", its third child is "ac" and that child's first child is "aca".
        /// The 26th child gets "z26" and the 27th gets "z27", because keyChar passes 'z' and is
        /// reset to it each time, with the running count appended.
        /// </summary>
        private void composeSortKey(GuestSnapshotNode node)
        {
            char keyChar = FIRST_CHAR_FOR_SORT_KEY;
            int repeat = 0;

            foreach (GuestSnapshotNode childNode in node.ChildNodes)
            {
                repeat++;
                childNode.SortKey = node.SortKey;
                childNode.SortKey += keyChar++;

                if (keyChar > LAST_CHAR_FOR_SORT_KEY)
                {
                    keyChar = LAST_CHAR_FOR_SORT_KEY;
                    childNode.SortKey += repeat.ToString();
                }

                composeSortKey(childNode);
            }
        }

        public IBackupInformation GetRootSnapshotBackupInformation()
        {
            EnsureTreeBuilt();
            return null;
        }

        /// <summary>
        /// Links each node to its parent when the parent's GUID is known; nodes whose parent is
        /// missing stay detached and keep an empty sort key. A rebuild links only the nodes that
        /// are not linked yet.
        /// </summary>
        private void BuildTree()
        {
            foreach (GuestSnapshotNode node in snapshotNodes.Values)
            {
                // ParentID is lowercased to match the dictionary keys.
                string parentGUID = node.ParentID == null ? null : node.ParentID.ToLower();

                // The ParentNode == null check stops a rebuild from adding the same child to its
                // parent twice.
                if ((parentGUID != null) && snapshotNodes.ContainsKey(parentGUID) && (node.ParentNode == null))
                {
                    GuestSnapshotNode parentNode = snapshotNodes[parentGUID];
                    node.SetParentNode(parentNode);
                    parentNode.AddChildNode(node);
                }
            }

            // Without a root node, no sort keys are assigned at all.
            if (rootSnapshotNode != null)
            {
                rootSnapshotNode.SortKey = FIRST_CHAR_FOR_SORT_KEY.ToString();
                composeSortKey(rootSnapshotNode);
            }
            snapshotTreeCurrent = true;
        }

        /// <summary>
        /// Rebuilds the tree lazily, only after new snapshots were added since the last build.
        /// </summary>
        private void EnsureTreeBuilt()
        {
            if(!snapshotTreeCurrent)
            {
                BuildTree();
            }
        }

        /// <summary>
        /// Scans every node in the dictionary's enumeration order and returns the first drive whose
        /// LogicalPath equals the name, ignoring case; it returns null when no drive matches.
        /// </summary>
        private GuestSnapshotDriveInfo GetDriveForVHDFromRoot(string SourceFileName)
        {
            EnsureTreeBuilt();

            foreach (GuestSnapshotNode node in snapshotNodes.Values)
            {
                GuestSnapshotDriveInfo driveInfo = node.GetDrive(SourceFileName);
                if (driveInfo != null)
                {
                    return driveInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same path match as GetDriveForVHDFromRoot, but returns the snapshot node rather
        /// than the drive.
        /// </summary>
        private GuestSnapshotNode GetSnapshotNodeFromVhd(string sourceVhdFullPath)
        {
            EnsureTreeBuilt();

            foreach (GuestSnapshotNode node in snapshotNodes.Values)
            {
                if (node.GetDrive(sourceVhdFullPath) != null)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Cuts the name at its last underscore and keeps the extension. Example: "test_{guid}.vhd"
        /// gives "test" plus ".vhd", and "my_disk_x.vhd" gives "my_disk.vhd". A name without an
        /// underscore is returned unchanged.
        /// </summary>
        private string removeGuidFromFilename(string filename)
        {
            string ext = Path.GetExtension(filename);
            string nameNoext = Path.GetFileNameWithoutExtension(filename);
            int idx = nameNoext.LastIndexOf('_');
            if (idx < 0)
            {
                return filename;
            }
            return nameNoext.Remove(idx) + ext;
        }

        /// <summary>
        /// Builds "Restore -" + sort key + "- " + ("Current" or the snapshot's MachineName) + " - "
        /// + the stripped file name. Example: key "ab", name "Before update" and file "disk_x.vhd"
        /// give "Restore -ab- Before update - disk.vhd". It returns an empty string when no
        /// snapshot holds the full path.
        /// </summary>
        public string GetSnapshotSpecifiedVhdName(string sourcePath)
        {
            System.Text.StringBuilder vhdName = new System.Text.StringBuilder("Restore -");

            //remove guid from the specified path something like test_{guid}.vhd to test.vhd
            string sourceFileName = Path.GetFileName(sourcePath);
            sourceFileName = removeGuidFromFilename(sourceFileName);

            GuestSnapshotNode node = GetSnapshotNodeFromVhd(sourcePath);

            if (node == null)
            {
                return string.Empty;
            }

            vhdName.Append(node.SortKey);
            vhdName.Append("- ");

            // The GUIDs are compared ignoring case, matching the lowercased dictionary keys.
            if (string.Compare(node.MachineGUID, currentSnapshotNode.MachineGUID, true) == 0)
            {
                vhdName.Append("Current");
            }
            else
            {
                vhdName.Append(node.SnapshotName);
            }

            vhdName.Append(" - ");
            vhdName.Append(sourceFileName);

            return vhdName.ToString();
        }

    }

    /// <summary>
    /// Wraps one snapshot's backup information and holds its tree links; the links and SortKey are
    /// filled only by GuestSnapshotInformation.BuildTree.
    /// </summary>
    public class GuestSnapshotNode
    {
        private List<GuestSnapshotNode> childNodes = new List<GuestSnapshotNode>();
        private GuestSnapshotNode parentNode;
        private SnapshotBackupInformation backupInformation;
        /// <summary>
        /// Stays empty until BuildTree reaches this node from the root.
        /// </summary>
        private String sortKey = "";
        
        public string SortKey
        {
            get { return sortKey; }
            set { sortKey = value; }
        }

        public GuestSnapshotNode[] ChildNodes
        {
            get 
            {
                // Returns a copy, so callers such as composeSortKey cannot change the child list
                // through it.
                return childNodes.ToArray();
	        }
        }

        public TimeSpan TimeStamp
        {
            get
            {
                return backupInformation.TimeStamp;
            }
        }

        public string ParentID
        {
            get
            {
                return backupInformation.ParentID;
            }
        }

        public GuestSnapshotNode ParentNode
        {
            get 
            {
                return parentNode;
            }
        }

        public string SnapshotName
        {
            get
            {
                return backupInformation.MachineName;
            }
        }

        public string MachineGUID
        {
            get
            {
                return backupInformation.MachineGUID;
            }
        }

        public GuestSnapshotNode(SnapshotBackupInformation BackupInformation)
        {
            backupInformation = BackupInformation;

            // Each drive is told which node owns it; GetLatestForDrive later reads that owner
            // through the drive's SnapshotNode.
            foreach (GuestSnapshotDriveInfo drive in BackupInformation.Drives)
            {
                drive.SetSnapshotNode(this);
            }
        }

        public void AddChildNode(GuestSnapshotNode Child)
        {
            childNodes.Add(Child);
        }

        public void SetParentNode(GuestSnapshotNode Parent)
        {
            parentNode = Parent;
        }

        /// <summary>
        /// Matches only the full LogicalPath, ignoring case, and skips drives with no path. A null
        /// name returns null.
        /// </summary>
        public GuestSnapshotDriveInfo GetDrive(string VHDFileName)
        {
            if(VHDFileName == null)
            {
                return null;
            }

            foreach(GuestSnapshotDriveInfo info in backupInformation.Drives)
            {
                if (info.LogicalPath != null && info.LogicalPath.ToLower() == VHDFileName.ToLower())
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first drive, in list order, whose device equals the given one, or null if
        /// none does.
        /// </summary>
        public GuestSnapshotDriveInfo GetDriveVolumeInformationForDevice(DriveDeviceInfo DriveDeviceToMatch)
        {
            foreach (GuestSnapshotDriveInfo info in backupInformation.Drives)
            {
                // DriveDeviceInfo overloads ==, so the device is matched by value.
                if (info.DeviceInfo == DriveDeviceToMatch)
                {
                    return info;
                }
            }
            return null;
        }
    }

    [Serializable()]
    public class SnapshotBackupInformation
    {
        private string machineName;
        private string machineGUID;
        private string parentID;
        /// <summary>
        /// Can only be set through TimeStampTicks, which stores the tick count as a TimeSpan; for
        /// example, 10,000,000 ticks is one second.
        /// </summary>
        private TimeSpan timeStamp;
        private List<GuestSnapshotDriveInfo> driveList;

        public string MachineName
        {
            get
            {
                return machineName;
            }
            set{
                machineName = value;
            }
        }

        public string MachineGUID
        {
            get
            {
                return machineGUID;
            }
            set{
                machineGUID = value;
            }
        }

        public string ParentID
        {
            get{
                return parentID;
            }
            set{
                parentID = value;
            }
        }

        public TimeSpan TimeStamp
        {
            get
            {
                return timeStamp;
            }
        }

        public long TimeStampTicks
        {
            get
            {
                return TimeStamp.Ticks;
            }
            set{
                timeStamp = new TimeSpan(value);
            }
        }

        public GuestSnapshotDriveInfo[] Drives
        {
            get
            {
                // Returns an array copy of the list, so new drives must go through Add.
                return driveList.ToArray();
            }
        }

        public SnapshotBackupInformation()
        {
            driveList = new List<GuestSnapshotDriveInfo>();
        }

        public void Add(GuestSnapshotDriveInfo drive)
        {
            driveList.Add(drive);
        }

        public GuestSnapshotDriveInfo GetDrive(string withThisVhd)
        {
            if (withThisVhd == null)
            {
                return null;
            }

            // Matches either the full LogicalPath or just its file name, ignoring case. For
            // example, "disk.vhd" matches a LogicalPath of "D:\VMs\disk.vhd". The first match in
            // list order is returned.
            return driveList.Find(delegate(GuestSnapshotDriveInfo info)
                {
                    return info.LogicalPath != null && (info.LogicalPath.ToLower() == withThisVhd.ToLower() ||
                        Path.GetFileName(info.LogicalPath).ToLower() == withThisVhd.ToLower());
                }
                );
        }

        public GuestSnapshotDriveInfo GetDrive(DriveDeviceInfo driveDeviceToMatch)
        {
            // A null device returns null before the list is searched.
            if (driveDeviceToMatch == null)
            {
                return null;
            }

            return driveList.Find(delegate(GuestSnapshotDriveInfo info) 
                { 
                    return info.DeviceInfo == driveDeviceToMatch; 
                }
                );
        }
    }
}
