/*
 * Turns an ASR writer XML document into ASRWriterXMLData. It reads the machine name from the first
 * System element, then the declared volume count from the first FixedVolumes element, and builds
 * one VolumeName for each VolumeName element directly under it.
 */
using System;
using System.Xml;

namespace MountToolLib.Providers.VSS
{
    public class ASRWriterXMLDataParser : BaseXMLParser, IXMLParser
    {
        const string TAGNAME_SYSTEM = "System";
        const string ATTRIBUTENAME_MACHINENAME = "MachineName";

        const string TAGNAME_FIXEDVOLUMES = "FixedVolumes";
        const string ATTRIBUTENAME_NUMVOLUMENAMES = "NumVolumeNames";
        const string TAGNAME_VOLUMENAME = "VolumeName";
        const string ATTRIBUTENAME_VOLUMEGUID = "VolumeGuid";
        const string ATTRIBUTENAME_DOSPATH = "DosPath";
        const string ATTRIBUTENAME_LABEL = "Label";

        #region IXMLParser Members

        /// <summary>
        /// Only the first System and FixedVolumes elements in the document are used; any later ones
        /// are ignored.
        /// </summary>
        public object GetXMLDataFromXMLDocument(XmlDocument XMLData)
        {
            ASRWriterXMLData result = new ASRWriterXMLData();

            // Get the system name
            XmlNode systemNode = XMLData.GetElementsByTagName(TAGNAME_SYSTEM)[0];
            result.MachineName = GetNodeAttribute(systemNode, ATTRIBUTENAME_MACHINENAME);

            // Get information about fixed volumes
            XmlNode fixedVolumesNode = XMLData.GetElementsByTagName(TAGNAME_FIXEDVOLUMES)[0];
            // Int32.Parse throws when the attribute is not a whole number, and the exception
            // leaves this method.
            result.NumberOfVolumes = Int32.Parse(GetNodeAttribute(fixedVolumesNode, ATTRIBUTENAME_NUMVOLUMENAMES));

            VolumeName volumeName;
            // The relative path selects only direct VolumeName children of FixedVolumes, in
            // document order.
            foreach (XmlNode volumeNameNode in fixedVolumesNode.SelectNodes(TAGNAME_VOLUMENAME))
            {
                volumeName = new VolumeName();
                volumeName.DiskLabel = GetNodeAttribute(volumeNameNode, ATTRIBUTENAME_LABEL);
                volumeName.DosPath = GetNodeAttribute(volumeNameNode, ATTRIBUTENAME_DOSPATH);
                volumeName.VolumeGuid = GetNodeAttribute(volumeNameNode, ATTRIBUTENAME_VOLUMEGUID);
                result.FixedVolumes.Add(volumeName);
            }

            return result;
        }

        #endregion
    }
}
