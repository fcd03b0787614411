/*
 * Plain data holders for the ASR writer metadata: the machine name, the declared volume count and
 * the list of fixed volumes with their GUID, DOS path and label, all filled by
 * ASRWriterXMLDataParser.
 */
using System.Collections.Generic;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.VSS
{
    public class ASRWriterXMLData
    {
        /// <summary>
        /// Starts as an empty list so the parser can add to it directly.
        /// </summary>
        List<VolumeName> fixedVolumes = new List<VolumeName>();
        string machineName;
        /// <summary>
        /// Taken from the NumVolumeNames attribute rather than counted from FixedVolumes, so the
        /// two can differ.
        /// </summary>
        int numberOfVolumes;

        public List<VolumeName> FixedVolumes
        {
            get { return fixedVolumes; }
            set { fixedVolumes = value; }
        }

        public string MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        public int NumberOfVolumes
        {
            get { return numberOfVolumes; }
            set { numberOfVolumes = value; }
        }
    }

    public class VolumeName
    {
        string volumeGuid;
        string dosPath;
        string diskLabel;

        public string VolumeGuid
        {
            get { return volumeGuid; }
            set { volumeGuid = value; }
        }

        public string DosPath
        {
            get { return dosPath; }
            set { dosPath = value; }
        }

        public string DiskLabel
        {
            get { return diskLabel; }
            set { diskLabel = value; }
        }
    }
}
