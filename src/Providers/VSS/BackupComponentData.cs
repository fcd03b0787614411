/*
 * Finds the Hyper-V writer's component for one guest in parsed backup components and reads a map
 * of renamed files from its metadata. GetGuestComponentData selects the metadata string, and the
 * GuestComponentData constructor parses it. FixIfRenamed then swaps an original path for its
 * renamed path when one is known.
 */
using WelmeVio.Logging;
using WelmeVio.Traverser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using Path = WelmeVio.Traverser.Path;

namespace MountToolLib.Providers.VSS
{
    /// <summary>
    /// Helper and extension class for <see cref="BackupComponentsXMLData"/>
    /// </summary>
    public class BackupComponentData
    {
        public BackupComponentsXMLData XmlData { get; private set; }

        public BackupComponentData(BackupComponentsXMLData xmlData)
        {
            XmlData = xmlData;
        }

        /// <summary>
        /// Compares component names exactly and case-sensitively; a later matching component
        /// overwrites an earlier one's metadata.
        /// </summary>
        public GuestComponentData GetGuestComponentData(string guestID)
        {
            string metadata = null;

            foreach (WriterComponent writerComponent in XmlData.WriterComponents)
            {
                if (writerComponent.WriterID == VSSWriter.HyperV.WriterId)
                {
                    foreach (Component component in writerComponent.Components)
                    {
                        if (component.ComponentName == guestID)
                        {
                            if (string.IsNullOrWhiteSpace(component.MetaData))
                            {
                                // Exits only the component loop of this writer; the outer loop
                                // goes on, and any metadata found earlier is kept.
                                break;
                            }

                            metadata = component.MetaData;
                        }
                    }
                }
            }

            // An object is returned even when nothing matched; null metadata yields an empty map.
            return new GuestComponentData(metadata);
        }
    }

    public class GuestComponentData
    {
        private Dictionary<Path, Path> renamedPaths;

        public Path FixIfRenamed(Path path)
        {
            // Paths that were not renamed come back unchanged.
            return renamedPaths.ContainsKey(path) ? renamedPaths[path] : path;
        }

        public GuestComponentData(string guestComponentMetadataXml)
        {
            renamedPaths = new Dictionary<Path, Path>();

            // Text that does not start with '<' is not parsed as XML and leaves the map empty.
            if(string.IsNullOrEmpty(guestComponentMetadataXml) || !guestComponentMetadataXml.StartsWith("<"))
            {
                return;
            }

            // Selects each parent element of a renamed_file_name under renamed_files; that parent
            // is expected to hold both file name children.
            string xpath = "//renamed_files//renamed_file_name/..";

            try
            {
                XPathNodeIterator iterator = new XPathDocument(new StringReader(guestComponentMetadataXml)).CreateNavigator().Select(xpath);

                while (iterator.MoveNext())
                {
                    XPathNavigator originalFileName = iterator.Current.SelectSingleNode("original_file_name");
                    XPathNavigator renamedFileName = iterator.Current.SelectSingleNode("renamed_file_name");

                    // Entries missing either name, or with a blank name, are skipped.
                    if (originalFileName != null && !string.IsNullOrWhiteSpace(originalFileName.Value) &&
                        renamedFileName != null && !string.IsNullOrWhiteSpace(renamedFileName.Value))
                    {
                        if (WelmeVio.Config.ConfigHelper.Default.IsDebug)
                        {
                            EventLog.AlternateLog("GuestComponentData", string.Format("original: {0}, renamed: {1}", originalFileName.Value, renamedFileName.Value));
                        }

                        // A second entry for the same original path makes Add throw; the catch
                        // below ends the loop but keeps the entries already added.
                        renamedPaths.Add(Path.FromString(originalFileName.Value), Path.FromString(renamedFileName.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the object is still usable with whatever
                // entries were loaded.
                EventLog.AlternateLog("GuestComponentData", "Error loading renamed files from guest component metadata: " + ex.ToString());
            }
        }
    }
}
