using System;
using System.Collections.Generic;
using MountToolLib;

namespace MountToolExample
{
    /// <summary>
    /// The library's example: what a mount tool's user interface does with it.
    ///   list &lt;folder&gt;   machines, drives and Hyper-V guests of the backups in a folder
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "list")
            {
                return List(args[1]);
            }
            Console.Error.WriteLine("usage: MountToolExample list <folder>");
            return 2;
        }

        private static int List(string folder)
        {
            int notChecked;
            Dictionary<IBackupLocationProperties, Exception> corrupted;
            List<IBackupInformation> backups = MountToolConfiguration.UIInstance.GetAvailableBackups(folder, SnapshotTypes.All, out notChecked, out corrupted);
            foreach (IBackupInformation machine in backups)
            {
                Print(machine, "");
            }
            foreach (KeyValuePair<IBackupLocationProperties, Exception> bad in corrupted)
            {
                Console.WriteLine("unreadable backup of {0} in {1}: {2}", bad.Key.OriginatingMachine, bad.Key.BackupPath, bad.Value.Message);
            }
            return 0;
        }

        private static void Print(IBackupInformation machine, string indent)
        {
            Console.WriteLine("{0}{1} ({2:yyyy-MM-dd HH:mm})", indent, machine, machine.DateTime);
            foreach (IMountableDrive drive in machine.AvailableDrives)
            {
                Console.WriteLine("{0}  drive {1}  [{2}]", indent, drive.OriginalSourceString, drive.SourcePath);
            }
            foreach (IBackupInformation guest in machine.AvailableGuests)
            {
                Print(guest, indent + "  guest ");
            }
        }
    }
}
