/*
 * Reads a Hyper-V snapshot XML into HyperVSnapshotXMLData. Machine fields come from the children
 * of the first properties element and from the first logical_id element. Disks come from the
 * direct element children of the first configuration element whose names start and end with an
 * underscore. Inside each, every type element reading "VHD" marks a drive: that element's parent
 * gives the drive name and its pathname child the file. The element above the drive gives the
 * controller.
 */
using System.Xml;

namespace MountToolLib.Providers.VSS.Writers
{
    public class HyperVSnapshotXMLDataParser : BaseXMLParser, IXMLParser
    {
        public object GetXMLDataFromXMLDocument(XmlDocument XMLData)
        {
            const string ATTRIBUTENAME_PATHNAME =   "pathname";
            const string GUID_MODIFIER =            "VHD";

            HyperVSnapshotXMLData output = new HyperVSnapshotXMLData();

            // Children with other names are ignored, and a repeated name keeps its last value.
            foreach(XmlNode node in XMLData.GetElementsByTagName("properties")[0].ChildNodes)
            {
                switch(node.Name)
                {
                    case "global_id":
                        output.GlobalID = node.InnerText;
                        break;
                    case "name":
                        output.Name = node.InnerText;
                        break;
                    case "parent_instance_id":
                        output.ParentInstanceID = node.InnerText;
                        break;
                    case "last_state_change_time":
                        output.LastStateChangeTime = node.InnerText;
                        break;
                }
            }
            output.LogicalID = XMLData.GetElementsByTagName("logical_id")[0].InnerText;

            XmlNode driveNode;
            string deviceGuid;
            string controller;
            string drive;
            string pathname;
            // Only the element children are read; text and comment nodes are passed over.
            foreach (XmlElement deviceNode in XMLData.GetElementsByTagName("configuration")[0].SelectNodes("*"))
            {
                deviceGuid = deviceNode.Name;
                if(deviceGuid.Substring(0, 1) == "_" && deviceGuid.Substring(deviceGuid.Length-1, 1) == "_" )
                {
                    //deviceGuid is GUID
                    foreach (XmlNode typeNode in deviceNode.GetElementsByTagName("type"))
                    {
                        // The comparison is exact and case-sensitive, so "vhd" is not matched.
                        if (typeNode.InnerText == GUID_MODIFIER)
                        {
                            driveNode = typeNode.ParentNode;
                            drive = driveNode.Name;
                            pathname = string.Empty;

                            foreach (XmlNode child in driveNode.ChildNodes)//thanks MS for not providing GetElementsByName
                            {
                                if (child.Name == ATTRIBUTENAME_PATHNAME)
                                {
                                    pathname = child.InnerText;
                                    break;
                                }
                            }

                            // A drive with no pathname child, or a blank one, is left out.
                            if (! string.IsNullOrWhiteSpace(pathname))
                            {
                                // For configuration/_ID_/controller0/drive1/type, the controller
                                // is "controller0" and the drive "drive1".
                                controller = driveNode.ParentNode.Name;
                                output.Devices.Add(new DeviceGuid(deviceGuid, controller, drive, pathname));
                            }
                        }
                    }
                }
            }
            return output;
        }
    }
}
