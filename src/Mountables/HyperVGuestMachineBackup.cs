/*
 * Represents a backup of a guest machine on a named host: it passes the guest name, snapshot date
 * and drives to the base backup with an empty backup-information list, and shows itself as guest
 * and host through a localized format.
 */
using System;
using WelmeVio.Globalization;

namespace MountToolLib.Mountables
{
	[Serializable]
	public class HyperVGuestMachineBackup : MachineBackup
	{
		[LocalizedSetting, LocalizedSettingVerification(2)]
		private static String lsGuestOnHost = "{0} on {1}";

		static HyperVGuestMachineBackup()
		{
			LocalizedSettings.Load(typeof(HyperVGuestMachineBackup));
		}

		private string guestMachine;
		public string GuestMachine
		{
			get
			{
				return guestMachine;
			}
		}

		private string hostMachine;
		public string HostMachine
		{
			get
			{
				return hostMachine;
			}
		}

		public HyperVGuestMachineBackup(string guestMachine, string hostMachine, DateTime dateOfSnapshot, IMountableDrive[] availableDrives)
			: base(guestMachine, dateOfSnapshot, availableDrives, new IBackupInformation[] { })
		{
			this.guestMachine = guestMachine;
			this.hostMachine = hostMachine;
		}

		public override string ToString()
		{
			// The guest fills {0} and the host fills {1}, so with the default format guest "A" on
			// host "B" gives "A on B".
			return String.Format(lsGuestOnHost, guestMachine, hostMachine);
		}
	}

}
