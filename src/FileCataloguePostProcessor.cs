/*
 * Adds a VSS summary to a file catalogue once it has been built, but only when the builder
 * instructions report Hyper-V or Exchange VSS content. Process reads the guest logon credentials
 * and directory servers from those instructions and opens a FileCache. For Hyper-V it first loads
 * into the cache every guest XML file that VssCatalogueHelper finds in the writer metadata and
 * selections. It then asks the same helper to create the summary at the catalogue path while the
 * cache is still open. Errors go to the event log and are not thrown.
 */
namespace MountToolLib
{
    using WelmeVio.FileCatalogue;
    using WelmeVio.Logging;
    using WelmeVio.Replicator;
    using WelmeVio.Replicator.FileCache;
    using WelmeVio.Traverser;
    using WelmeVio.UserId;
    using WelmeVio.VSSInterop;
    using WelmeVio.VSSInterop.WriterMetadata;
    using MountToolLib.Providers.VSS;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Keeps the instructions passed in. Each Process call reads its flags, credentials, server
    /// list and catalogue path from this one object.
    /// </summary>
    public class FileCataloguePostProcessor
    {
        private FileCatalogueBuilder.Instructions catalogueBuilderInstructions;

        public FileCataloguePostProcessor(FileCatalogueBuilder.Instructions instructions)
        {
            catalogueBuilderInstructions = instructions;
        }

        /// <summary>
        /// vssSnapshotPathTranslator maps each guest XML path before that path enters the cache.
        /// writerMetadataCollection and vssSelections are used only to find those files.
        /// </summary>
        public void Process(WriterMetadataCollection writerMetadataCollection, IVssSelections vssSelections, Func<Path, Path> vssSnapshotPathTranslator)
        {
            // If neither flag is set, the method returns at once and writes nothing.
            if (catalogueBuilderInstructions.HasHyperVVss || catalogueBuilderInstructions.HasExchangeVss)
            {
                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;
                // Each logon overwrites the one before it, so the last entry wins. With no
                // entries, all three values stay empty strings.
                foreach (LogonUPD logon in catalogueBuilderInstructions.HyperVExchangeGuestLogon)
                {
                    username = logon.Username;
                    password = logon.Password;
                    domain = logon.Domain;
                }
                VssCatalogueHelper helper = new VssCatalogueHelper();
                WelmeVio.FileCatalogue.BackupManagement.IHyperVGuestInfoCollector defaultCollector = GuestInfoCollectorFactory.NewGuestInfoCollector();
                try
                {
                    IEnumerable<string> directoryServersSelected = catalogueBuilderInstructions.HyperVExchangeDirectoryServers;
                    using (FileCache cache = new FileCache())
                    {
                        if (catalogueBuilderInstructions.HasHyperVVss)
                        {
                            // This inner try stops a failure while gathering XML files from
                            // blocking the summary: the failure is logged and CreateVssSummary
                            // still runs.
                            try
                            {
                                List<Path> hyperVGuestXMLFiles = helper.GetAllKnownHyperVGuestXMLFiles(writerMetadataCollection, vssSelections, null);
                                // AddFiles is skipped when the helper finds no guest XML files.
                                if (hyperVGuestXMLFiles.Count > 0)
                                {
                                    cache.AddFiles(hyperVGuestXMLFiles, vssSnapshotPathTranslator);
                                }
                            }
                            catch (Exception exception)
                            {
                                EventLog.LogError(ErrorLevel.Error, "FileCataloguePostProcessor", "", "Failed to add HyperV XML to file cache", exception);
                            }
                        }
                        // Also runs for Exchange-only instructions. It sits inside the using
                        // block, so the cache has not yet been disposed.
                        helper.CreateVssSummary(catalogueBuilderInstructions.CataloguePath, username, password, domain, directoryServersSelected, null, defaultCollector);
                    }
                }
                catch (Exception exception)
                {
                    // Any failure ends here, including one from CreateVssSummary, and is only
                    // logged, so a caller cannot tell from Process whether the summary was made.
                    EventLog.LogError(ErrorLevel.Error, "FileCataloguePostProcessor", "", "Failed to post process file catalogue", exception);
                }
            }
        }
    }
}
