using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MountToolLib.Tests
{
    /// <summary>
    /// One stand-in host folder for the whole test run, and the small inputs the tests build in it.
    /// </summary>
    public static class TestHost
    {
        public static readonly string Root;

        static TestHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "mounttool-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MOUNTTOOL_HOST", Path.Combine(Root, "host"));
        }

        /// <summary>A new empty folder.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string HostFolder
        {
            get { return Path.Combine(Root, "host"); }
        }

        /// <summary>The images attached as disks of the stand-in host, as VDS sees them.</summary>
        public static string[] AttachedImages()
        {
            return new MountToolLib.Providers.Mountable.VHDMountable.VDS().QueryVDisks().ConvertAll(d => d.VhdPath).ToArray();
        }

        /// <summary>The text of a file at a drive letter, or null.</summary>
        public static string Read(WelmeVio.IO.DriveLetter letter, string file)
        {
            string path = Path.Combine(letter.Path, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>Creates drive X: of the stand-in host; returns its folder.</summary>
        public static string Drive(char letter, bool removable = false)
        {
            string folder = Path.Combine(HostFolder, "drives", letter.ToString());
            Directory.CreateDirectory(folder);
            if (removable)
            {
                File.WriteAllText(folder + ".removable", "");
            }
            return folder;
        }

        /// <summary>A shadow copy of drive X: taken by machine at createdUtc; returns its folder.</summary>
        public static string Snapshot(Guid id, char drive, string machine, DateTime createdUtc)
        {
            Drive(drive);
            string folder = Path.Combine(HostFolder, "snapshots", id.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "snapshot.xml"), string.Format("<Snapshot Drive=\"{0}\" Machine=\"{1}\" Created=\"{2:yyyy-MM-ddTHH:mm:ssZ}\" Attributes=\"0\"/>", drive, machine, createdUtc));
            return folder;
        }

        /// <summary>
        /// &lt;root&gt;/WindowsImageBackup/&lt;machine&gt;/Backup .../ with a components file naming one
        /// volume C: "OS" and an image for it; returns the backup folder.
        /// </summary>
        public static string WriteBackup(string root, string machine, Guid volume, string imageContent = "image")
        {
            string backup = Path.Combine(root, "WindowsImageBackup", machine, "Backup 2024-01-01 000000");
            Directory.CreateDirectory(backup);
            string asr = string.Format("<AsrSif><System MachineName=\"{0}\"/><FixedVolumes NumVolumeNames=\"1\"><VolumeName VolumeGuid=\"\\\\?\\Volume{{{1}}}\\\" DosPath=\"C:\\\" Label=\"OS\"/></FixedVolumes></AsrSif>", machine, volume);
            File.WriteAllText(Path.Combine(backup, "a_Components.xml"),
                "<BACKUP_COMPONENTS snapshotSetId=\"{00000000-0000-0000-0000-000000000001}\">" +
                "<WRITER_COMPONENTS instanceId=\"x\" writerId=\"be000cbe-11fe-4426-9c58-531aa6355fc4\">" +
                "<COMPONENT componentName=\"ASR\" componentType=\"filegroup\"><BACKUP_METADATA metadata=\"" + System.Security.SecurityElement.Escape(asr) + "\"/></COMPONENT>" +
                "</WRITER_COMPONENTS></BACKUP_COMPONENTS>");
            File.WriteAllText(Path.Combine(backup, volume.ToString("D") + ".vhd"), imageContent);
            return backup;
        }

        /// <summary>Adds the Hyper-V writer's metadata naming one guest and its files, given as
        /// pairs of host folder and file name.</summary>
        public static void WriteHyperVWriter(string backup, string guestId, string guestName, params string[] files)
        {
            string lists = "";
            for (int i = 0; i < files.Length; i += 2)
            {
                lists += "<FILE_LIST path=\"" + files[i] + "\" filespec=\"" + files[i + 1] + "\"/>";
            }
            File.WriteAllText(Path.Combine(backup, "w_66841cd4-6ded-4f4b-8f17-fd23f8ddc3de.xml"),
                "<WRITER_METADATA><IDENTIFICATION writerId=\"66841cd4-6ded-4f4b-8f17-fd23f8ddc3de\" instanceId=\"i\" friendlyName=\"Hyper-V\"/>" +
                "<RESTORE_METHOD method=\"RESTORE_IF_CAN_REPLACE\"/>" +
                "<FILE_GROUP componentName=\"" + guestId + "\" caption=\"Online\\" + guestName + "\" logicalPath=\"\">" + lists + "</FILE_GROUP></WRITER_METADATA>");
        }

        /// <summary>A guest's configuration (or checkpoint) XML with one IDE disk at diskPath, and
        /// a comment among its nodes.</summary>
        public static void WriteGuestConfiguration(string file, string id, string name, string parentId, string diskPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file,
                "<configuration><properties><global_id>" + id + "</global_id><name>" + name + "</name>" +
                "<parent_instance_id>" + parentId + "</parent_instance_id><last_state_change_time>1000</last_state_change_time></properties>" +
                "<logical_id>" + id + "</logical_id><!-- devices -->" +
                "<_83f8638b-8dca-4152-9eda-2ca8b33039b4_><controller0><drive0><pathname>" + diskPath + "</pathname><type>VHD</type></drive0></controller0></_83f8638b-8dca-4152-9eda-2ca8b33039b4_>" +
                "</configuration>");
        }
    }
}
