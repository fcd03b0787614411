using System;
using System.Collections.Generic;
using System.Linq;
using MountToolLib;
using WelmeVio.IO;

namespace MountToolExample
{
    /// <summary>
    /// The library's example: what a mount tool's user interface does with it.
    ///   list &lt;folder&gt;           machines, drives and Hyper-V guests of the backups in a folder,
    ///                          each drive numbered
    ///   mount &lt;folder&gt; &lt;n&gt;      mounts drive n of that list to a free drive letter
    ///   mount &lt;image.vhd&gt;       mounts a single image to a free drive letter
    ///   mounts                 the current mounts (a later run still sees them)
    ///   unmount &lt;letter&gt;       unmounts the drive mounted at that letter
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "list")
                {
                    List(args[1]);
                    return 0;
                }
                if (args.Length == 3 && args[0] == "mount")
                {
                    Mount(Drives(args[1])[int.Parse(args[2]) - 1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "mount")
                {
                    Mount(MountToolConfiguration.Instance.GetMountableForSingleVHD(args[1]));
                    return 0;
                }
                if (args.Length == 1 && args[0] == "mounts")
                {
                    foreach (IMountableDrive drive in MountToolConfiguration.Instance.CurrentMountList)
                    {
                        Console.WriteLine("{0} {1}", drive.MountedDriveLetter, drive.OriginalSourceString);
                    }
                    return 0;
                }
                if (args.Length == 2 && args[0] == "unmount")
                {
                    DriveLetter letter = new DriveLetter(args[1][0]);
                    IMountableDrive drive = MountToolConfiguration.Instance.CurrentMountList.First(d => d.MountedDriveLetter == letter);
                    MountToolConfiguration.Instance.Unmount(drive, false);
                    Console.WriteLine("unmounted {0}", letter);
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
            Console.Error.WriteLine("usage: MountToolExample list <folder> | mount <folder> <n> | mount <image.vhd> | mounts | unmount <letter>");
            return 2;
        }

        private static void List(string folder)
        {
            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            int number = 0;
            foreach (IBackupInformation machine in MountToolConfiguration.UIInstance.GetAvailableBackups(folder, SnapshotTypes.All, out notChecked, out corrupted))
            {
                Print(machine, "", ref number);
            }
            foreach (KeyValuePair<IBackupLocationProperties, Exception> bad in corrupted)
            {
                Console.WriteLine("unreadable backup of {0} in {1}: {2}", bad.Key.OriginatingMachine, bad.Key.BackupPath, bad.Value.Message);
            }
        }

        private static void Print(IBackupInformation machine, string indent, ref int number)
        {
            Console.WriteLine("{0}{1} ({2:yyyy-MM-dd HH:mm})", indent, machine, machine.DateTime);
            foreach (IMountableDrive drive in machine.AvailableDrives)
            {
                Console.WriteLine("{0}  {1}. drive {2}", indent, ++number, drive.OriginalSourceString);
            }
            foreach (IBackupInformation guest in machine.AvailableGuests)
            {
                Print(guest, indent + "  guest ", ref number);
            }
        }

        /// <summary>The drives that list numbers, in the same order.</summary>
        private static List<IMountableDrive> Drives(string folder)
        {
            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            List<IMountableDrive> drives = new List<IMountableDrive>();
            foreach (IBackupInformation machine in MountToolConfiguration.UIInstance.GetAvailableBackups(folder, SnapshotTypes.All, out notChecked, out corrupted))
            {
                Add(machine, drives);
            }
            return drives;
        }

        private static void Add(IBackupInformation machine, List<IMountableDrive> drives)
        {
            drives.AddRange(machine.AvailableDrives);
            foreach (IBackupInformation guest in machine.AvailableGuests)
            {
                Add(guest, drives);
            }
        }

        /// <summary>Mounts to the first free letter from D:; with several volumes, the first one.</summary>
        private static void Mount(IMountableDrive drive)
        {
            IMountToolUIService ui = MountToolConfiguration.UIInstance;
            drive.MountedDriveLetter = ui.GetUnreservedAvailableDriveLetters().First(d => d.Letter >= 'D');
            ui.HandleMultipleVolumes += (sender, e) => e.SelectedPartition = e.IVHDMountable.GetMountableVolumes()[0];
            ui.Mount(drive, false, false);
            Console.WriteLine("mounted {0} at {1} ({2})", drive.OriginalSourceString, drive.MountedDriveLetter, drive.MountedDriveLetter.Path);
        }
    }
}
