/*
 * Shared base for the XML parsers. GetNodeAttribute returns an empty string instead of null when
 * the node lacks the named attribute.
 */
using System.Xml;

namespace MountToolLib.Providers.VSS
{
    public abstract class BaseXMLParser
    {
        protected BaseXMLParser()
        {
        }

        protected string GetNodeAttribute(XmlNode DataNode, string AttributeName)
        {
            XmlNode attribute = DataNode.Attributes.GetNamedItem(AttributeName);
            if (attribute == null)
            {
                return string.Empty;
            }
            return attribute.Value;
        }
    }
}
