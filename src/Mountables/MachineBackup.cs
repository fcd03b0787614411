/*
 * Plain read-only record of one backed-up machine: its name, snapshot time, mountable drives and
 * nested guest backups, all fixed by the constructor.
 */
using System;
using WelmeVio.IO;

namespace MountToolLib.Mountables
{
    public class MachineBackup : IBackupInformation
    {
        string originalMachine;
        DateTime dateOfSnapshot;
        IMountableDrive[] availableDrives;
        IBackupInformation[] availableGuests;

        /// <summary>
        /// The arrays are stored by reference, so later changes by the caller show through here;
        /// nothing rejects null for any argument.
        /// </summary>
        public MachineBackup(string originalMachine, DateTime dateOfSnapshot, IMountableDrive[] availableDrives, IBackupInformation[] availableGuests)
        {
            this.originalMachine = originalMachine;
            this.dateOfSnapshot = dateOfSnapshot;
            this.availableDrives = availableDrives;
            this.availableGuests = availableGuests;
        }

        #region IBackupInformation Members

        public IMountableDrive[] AvailableDrives { get { return availableDrives; } }
        public IBackupInformation[] AvailableGuests { get { return availableGuests; } }
        public DateTime DateTime { get { return dateOfSnapshot; } }
        public string OriginalMachineName { get { return originalMachine; } }

        #endregion

        /// <summary>
        /// Returns the machine name alone, so the snapshot date does not appear in the string.
        /// </summary>
        public override string ToString()
        {
            return OriginalMachineName;
        }
    }
}
