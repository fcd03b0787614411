/*
 * Data model for parsed backup components: a snapshot set ID and writer components, each with
 * instance and writer IDs and components that carry a name, type and metadata.
 * BackupComponentsXMLDataParser fills it, and BackupComponentData searches it.
 */
using System.Collections.Generic;

namespace MountToolLib.Providers.VSS
{
    public class BackupComponentsXMLData
    {
        /// <summary>
        /// Starts as an empty list so the parser can add to it directly.
        /// </summary>
        List<WriterComponent> writerComponents = new List<WriterComponent>();
        string snapshotSetID;

        public List<WriterComponent> WriterComponents
        {
            get { return writerComponents; }
            set { writerComponents = value; }
        }

        public string SnapshotSetID
        {
            get { return snapshotSetID; }
            set { snapshotSetID = value; }
        }
    }

    public class WriterComponent
    {
        /// <summary>
        /// Starts as an empty list so the parser can add to it directly.
        /// </summary>
        List<Component> components = new List<Component>();
        string instanceID;
        string writerID;

        public List<Component> Components
        {
            get { return components; }
            set { components = value; }
        }

        public string InstanceID
        {
            get { return instanceID; }
            set { instanceID = value; }
        }

        public string WriterID
        {
            get { return writerID; }
            set { writerID = value; }
        }
    }

    public class Component
    {
        string componentName;
        string componentType;
        /// <summary>
        /// Stays null when the component element has no child node.
        /// </summary>
        string metaData;

        public string ComponentName
        {
            get { return componentName; }
            set { componentName = value; }
        }

        public string ComponentType
        {
            get { return componentType; }
            set { componentType = value; }
        }

        public string MetaData
        {
            get { return metaData; }
            set { metaData = value; }
        }
    }
}
