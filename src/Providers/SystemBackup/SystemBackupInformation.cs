/*
 * Builds a description of one machine's backup from a backup location: which VSS writer metadata
 * files exist, which host volumes were captured, and which Hyper-V guests have drives that can be
 * mounted. The constructor loads everything in a fixed order. Writer paths come first, because
 * every later step asks HasWriter. Host volume information comes next, and its Components step
 * also stores the component data. Guest information comes last and passes that component data to
 * the Hyper-V provider. GetBackupInformation then turns this state into a machine backup with
 * mountable host drives and guest backups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MountToolLib.Providers.VSS;
using MountToolLib.Providers.VHD;
using MountToolLib.Mountables;
using WelmeVio.IO;

namespace MountToolLib.Providers.SystemBackup
{
    public class SystemBackupInformation
    {
        /// <summary>
        /// Maps each supported writer found in the backup to the path of its metadata file;
        /// LoadWriterPaths fills it, and HasWriter and GetWriterPath read it.
        /// </summary>
        private Dictionary<VSSWriter, string> writerPaths = null;
        private List<GuestVHDBackupInformation> guestSystemsInformation = new List<GuestVHDBackupInformation>();
        private IBackupLocationProperties backupLocation;
        /// <summary>
        /// Host volume information built up by MergeInformation; it stays null until a source in
        /// LoadSystemInformation yields exactly one result.
        /// </summary>
        private VHDBackupInformation systemInformation = null;
        private string originalMachineName;
        /// <summary>
        /// Set only when the Components writer file exists; otherwise it stays null and is passed
        /// as null to the Hyper-V provider.
        /// </summary>
        private BackupComponentData componentData = null;

        public SystemBackupInformation(IBackupLocationProperties BackupLocation)
        {
            backupLocation = BackupLocation;
            originalMachineName = backupLocation.OriginatingMachine;
            LoadWriterPaths();
            LoadSystemInformation();
            LoadGuestSystemInformation();
        }

        public bool HasWriter(VSSWriter writer)
        {
            return writerPaths.ContainsKey(writer);
        }

        /// <summary>
        /// Returns null, rather than throwing, for a writer that was not found.
        /// </summary>
        public string GetWriterPath(VSSWriter writer)
        {
            if (!this.HasWriter(writer))
            {
                return null;
            }

            return writerPaths[writer];
        }

        /// <summary>
        /// Every host volume becomes a MountableDrive. A guest is added only when at least one of
        /// its drives can be backed by the host drives, so a guest with zero usable drives never
        /// appears.
        /// </summary>
        public IBackupInformation GetBackupInformation()
        {
            List<IMountableDrive> driveList = new List<IMountableDrive>();
            List<IBackupInformation> guestList = new List<IBackupInformation>();

            foreach (DriveVolumeInfo info in systemInformation.Drives)
            {
                driveList.Add(new MountableDrive(info, backupLocation));
            }

            foreach (GuestVHDBackupInformation guestInfo in guestSystemsInformation)
            {
                IBackupInformation guestBackup = GetSnapshotForGuest(guestInfo);

                if (guestBackup.AvailableDrives.Length > 0)
                {
                    guestList.Add(guestBackup);
                }
            }

            return new MachineBackup(backupLocation.OriginatingMachine, backupLocation.RestorePoint, driveList.ToArray(), guestList.ToArray());
        }

        /// <summary>
        /// Each guest volume is wrapped together with the full host drive list, and is kept only
        /// when HaveHostDrivesWeNeed reports that the host drives it depends on are present.
        /// </summary>
        private IBackupInformation GetSnapshotForGuest(GuestVHDBackupInformation guestInfo)
        {
            List<IMountableDrive> driveList = new List<IMountableDrive>();

            foreach (DriveVolumeInfo info in guestInfo.Drives)
            {
                GuestMountableDrive mountable = new GuestMountableDrive(systemInformation.Drives, backupLocation, guestInfo, info.LogicalPath);

                if (mountable.HaveHostDrivesWeNeed)
                {
                    driveList.Add(mountable);
                }
            }

            return new HyperVGuestMachineBackup(guestInfo.MachineName, backupLocation.OriginatingMachine, backupLocation.RestorePoint, driveList.ToArray());
        }

        /// <summary>
        /// Takes the first character of each volume's logical path as a drive letter, so paths
        /// starting "C:\a" and "C:\b" both give C. The second C is dropped through DriveLetter's
        /// equality.
        /// </summary>
        private List<DriveLetter> GetMachineDrives(VHDBackupInformation backupInformation)
        {
            List<DriveLetter> list = new List<DriveLetter>();

            foreach (DriveVolumeInfo info in backupInformation.Drives)
            {
                DriveLetter driveLetter = new DriveLetter(info.LogicalPath[0]);

                if (!list.Contains(driveLetter))
                {
                    list.Add(driveLetter);
                }
            }

            return list;
        }
        
        private void LoadWriterPaths()
        {
            writerPaths = new Dictionary<VSSWriter, string>();

            foreach (VSSWriter writer in VSSWriter.SupportedWriters)
            {
                // The writer id becomes a wildcard, so an id W searches for "*W*.xml" under the
                // full data path; a null or empty result means the writer is absent.
                string foundText = VHDBackupHelper.SearchFilePath(backupLocation.FullDataPath, "*" + writer.WriterId + "*.xml");

                if (!string.IsNullOrEmpty(foundText))
                {
                    writerPaths.Add(writer, foundText);
                }
            }
        }

        private void LoadGuestSystemInformation()
        {
            // Without a Hyper-V writer file the guest list stays empty, so no guests are reported.
            if(this.HasWriter(VSSWriter.HyperV))
            {
                HyperVWriterXMLDataProvider provider = new HyperVWriterXMLDataProvider(GetWriterPath(VSSWriter.HyperV));

                guestSystemsInformation = provider.GetBackupInformation(componentData);
            }
        }

        /// <summary>
        /// Tries four sources from most to least specific: component metadata, ASR metadata,
        /// volumes mounted on this machine, and a delayed brute-force placeholder. A source counts
        /// only when it yields exactly one result, which is merged into earlier data. The search
        /// stops once the merged data is complete.
        /// </summary>
        private void LoadSystemInformation()
        {
            List<VHDBackupInformation> items = LoadSystemInformationFromComponents();

            if (items.Count == 1)
            {
                MergeInformation(items[0]);

                if (systemInformation.DataIsComplete)
                {
                    return;
                }
            }

            items = LoadSystemInformationFromASR();
            
            if (items.Count == 1)
            {
                MergeInformation(items[0]);
                
                if (systemInformation.DataIsComplete)
                {
                    return;
                }
            }

            items = LoadSystemInformationFromLocalVolumes();

            if (items.Count == 1)
            {
                MergeInformation(items[0]);

                if(systemInformation.DataIsComplete)
                {
                    return;
                }
            }

            // Last source: its result is merged without a completeness check, since nothing is
            // left to try.
            items = LoadSystemInformationByBruteForce();

            if (items.Count == 1)
            {
                MergeInformation(items[0]);
            }
        }

        /// <summary>
        /// The first result is kept as it is; later ones are combined into it using the original
        /// machine name.
        /// </summary>
        private void MergeInformation(VHDBackupInformation data)
        {
            if (systemInformation == null)
            {
                systemInformation = data;
                return;
            }

            systemInformation.CombineInformation(data, originalMachineName);
        }

        private List<VHDBackupInformation> LoadSystemInformationFromComponents()
        {
            if(HasWriter(VSSWriter.Components))
            {
                BackupComponentsXMLDataProvider provider = new BackupComponentsXMLDataProvider(GetWriterPath(VSSWriter.Components));

                // Stored as a side effect for LoadGuestSystemInformation, which the constructor
                // runs after this.
                this.componentData = new BackupComponentData(provider.MetaDataCollection);

                return provider.GetBackupInformation();
            }

            return new List<VHDBackupInformation>();
        }

        private List<VHDBackupInformation> LoadSystemInformationFromASR()
        {
            if (HasWriter(VSSWriter.ASR))
            {
                ASRWriterXMLDataProvider provider = new ASRWriterXMLDataProvider(GetWriterPath(VSSWriter.ASR));

                return provider.GetBackupInformation();
            }

            return new List<VHDBackupInformation>();
        }

        private List<VHDBackupInformation> LoadSystemInformationFromLocalVolumes()
        {
            List<VHDBackupInformation> returnMatches = new List<VHDBackupInformation>();
            // Each value the Maybe yields is copied into a list, so an empty Maybe gives an empty
            // list and LoadSystemInformation moves on.
            WelmeVio.Functional.Maybe<VHDBackupInformation_XMLComponent> matches = VHDBackupInformation_FromLocalVolumes.Match(originalMachineName, backupLocation.BackupPath);

            foreach (VHDBackupInformation match in matches)
            {
                returnMatches.Add(match);
            }

            return returnMatches;
        }

        private List<VHDBackupInformation> LoadSystemInformationByBruteForce()
        {
            List<VHDBackupInformation> returnMatches = new List<VHDBackupInformation>();
            WelmeVio.Functional.Maybe<VHDBackupInformation_XMLComponent> matches = VHDBackupInformation_DelayedBruteForce.Populate(originalMachineName, backupLocation.BackupPath);

            foreach (VHDBackupInformation match in matches)
            {
                returnMatches.Add(match);
            }

            return returnMatches;
        }
        
    }
}
