/*
 * Turns a backup components XML document into BackupComponentsXMLData. The first BACKUP_COMPONENTS
 * element supplies the snapshot set ID. Every WRITER_COMPONENTS element becomes a WriterComponent,
 * and each of its child nodes becomes a Component whose metadata comes from that node's first
 * child.
 */
using System.Xml;

namespace MountToolLib.Providers.VSS
{
    public class BackupComponentsXMLDataParser : BaseXMLParser, IXMLParser
    {
        const string TAGNAME_BACKUPCOMPONENTS = "BACKUP_COMPONENTS";
        const string ATTRIBUTENAME_SNAPSHOTSETID = "snapshotSetId";

        const string TAGNAME_WRITERCOMPONENTS = "WRITER_COMPONENTS";
        const string TAGNAME_COMPONENT = "COMPONENT";
        const string ATTRIBUTENAME_COMPONENTTYPE = "componentType";
        const string ATTRIBUTENAME_METADATA = "metadata";
        const string TAGNAME_BACKUP_METADATA = "BACKUP_METADATA";

        const string ATTRIBUTENAME_INSTANCEID = "instanceId";
        const string ATTRIBUTENAME_WRITERID = "writerId";
        const string ATTRIBUTENAME_COMPONENTNAME = "componentName";

        #region IXMLParser Members

        public object GetXMLDataFromXMLDocument(XmlDocument XMLData)
        {
            BackupComponentsXMLData result = new BackupComponentsXMLData();

            // Only the first BACKUP_COMPONENTS element is read.
            XmlNode backupComponentsNode = XMLData.GetElementsByTagName(TAGNAME_BACKUPCOMPONENTS)[0];
            result.SnapshotSetID = GetNodeAttribute(backupComponentsNode, ATTRIBUTENAME_SNAPSHOTSETID);

            WriterComponent writerComponent;
            Component component;
            XmlNode componentNode;

            // GetElementsByTagName searches the whole document, so every WRITER_COMPONENTS element
            // is included wherever it is nested.
            foreach (XmlNode writerComponentsNode in XMLData.GetElementsByTagName(TAGNAME_WRITERCOMPONENTS))
            {
                writerComponent = new WriterComponent();
                writerComponent.InstanceID = GetNodeAttribute(writerComponentsNode, ATTRIBUTENAME_INSTANCEID);
                writerComponent.WriterID = GetNodeAttribute(writerComponentsNode, ATTRIBUTENAME_WRITERID);
                
                // Each child node yields one Component, whatever its name.
                foreach (XmlNode compNode in writerComponentsNode.ChildNodes)
                {
                    component = new Component();
                    component.ComponentName = GetNodeAttribute(compNode, ATTRIBUTENAME_COMPONENTNAME);
                    component.ComponentType = GetNodeAttribute(compNode, ATTRIBUTENAME_COMPONENTTYPE);

                    // The metadata attribute is read from the component's first child; with no
                    // children, MetaData stays null.
                    componentNode = compNode.FirstChild;
                    if (componentNode != null)
                    {
                        component.MetaData = GetNodeAttribute(componentNode, ATTRIBUTENAME_METADATA);
                    }

                    writerComponent.Components.Add(component);
                }

                result.WriterComponents.Add(writerComponent);
            }

            return result;
        }

        #endregion
    }
}
