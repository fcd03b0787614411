// Stand-in for the maker's file catalogue (WelmeVio.FileCatalogue and the parts it uses), which a
// backup engine hosts: the catalogue is a folder, and the Hyper-V part of its VSS summary is
// VssSummary.xml in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Path = WelmeVio.Traverser.Path;
using WelmeVio.VSSInterop;
using WelmeVio.VSSInterop.WriterMetadata;

namespace WelmeVio.FileCatalogue.BackupManagement
{
    public interface IHyperVGuestInfoCollector
    {
        List<List<string>> DetectVirtualDisksWhichAreUsed(string guestId, string vssMetadataXMLForHyperV);
    }
}

namespace WelmeVio.VSSInterop
{
    /// <summary>The writer components chosen for a backup.</summary>
    public interface IVssSelections
    {
    }
}

namespace WelmeVio.UserId
{
    public class LogonUPD
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}

namespace WelmeVio.FileCatalogue
{
    using WelmeVio.FileCatalogue.BackupManagement;
    using WelmeVio.UserId;

    public class FileCatalogueBuilder
    {
        public class Instructions
        {
            public string CataloguePath { get; set; }
            public bool HasExchangeVss { get; set; }
            public bool HasHyperVVss { get; set; }
            public IEnumerable<string> HyperVExchangeDirectoryServers { get; set; }
            public IEnumerable<LogonUPD> HyperVExchangeGuestLogon { get; set; }
        }
    }

    /// <summary>Adds what the VSS writers report to a file catalogue.</summary>
    public class VssCatalogueHelper
    {
        private static readonly Guid HyperVWriter = WelmeVio.Replicator.VssFactory.VssApplicationSupport.WriterGuids.HyperV;
        private WriterMetadataCollection hyperVMetadata;

        /// <summary>The configuration XMLs of the Hyper-V guests the writers report.</summary>
        public List<Path> GetAllKnownHyperVGuestXMLFiles(WriterMetadataCollection writerMetadataCollection, IVssSelections vssSelections, object filter)
        {
            hyperVMetadata = writerMetadataCollection;
            List<Path> files = new List<Path>();
            foreach (WriterComponentMetadata component in writerMetadataCollection.Components)
            {
                foreach (WriterFileMetadata file in component.Files)
                {
                    if (component.WriterId == HyperVWriter && file.FileSpec.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(Path.FromString(file.Path) / file.FileSpec);
                    }
                }
            }
            return files;
        }

        /// <summary>Writes VssSummary.xml into the catalogue folder: each Hyper-V guest found by
        /// GetAllKnownHyperVGuestXMLFiles, with the disk chains the collector detects.</summary>
        public void CreateVssSummary(string cataloguePath, string username, string password, string domain, IEnumerable<string> directoryServers, object exchangeSelections, IHyperVGuestInfoCollector collector)
        {
            XElement summary = new XElement("VssSummary");
            foreach (WriterComponentMetadata component in hyperVMetadata == null ? new WriterComponentMetadata[0] : hyperVMetadata.Components)
            {
                if (component.WriterId == HyperVWriter)
                {
                    XElement guest = new XElement("Guest", new XAttribute("id", component.ComponentName), new XAttribute("name", component.Caption.Substring(component.Caption.LastIndexOf('\\') + 1)));
                    foreach (List<string> chain in collector.DetectVirtualDisksWhichAreUsed(component.ComponentName, hyperVMetadata.Document(HyperVWriter)))
                    {
                        guest.Add(new XElement("Chain", chain.ConvertAll(disk => new XElement("Disk", new XAttribute("path", disk)))));
                    }
                    summary.Add(guest);
                }
            }
            Directory.CreateDirectory(cataloguePath);
            summary.Save(System.IO.Path.Combine(cataloguePath, "VssSummary.xml"));
        }
    }
}

namespace WelmeVio.Replicator.FileCache
{
    /// <summary>Keeps copies of files while it lives, in a folder of the stand-in host's temp/.</summary>
    public class FileCache : IDisposable
    {
        private readonly string folder = System.IO.Path.Combine(HostMachine.Folder("temp"), "filecache-" + Guid.NewGuid().ToString("N"));

        /// <summary>Copies each file, read where pathTranslator says it is now (in a shadow copy).</summary>
        public void AddFiles(IEnumerable<Path> files, Func<Path, Path> pathTranslator)
        {
            Directory.CreateDirectory(folder);
            foreach (Path file in files)
            {
                File.Copy(HostMachine.Resolve(pathTranslator(file).LogicalPath), System.IO.Path.Combine(folder, file.FileName.Name), true);
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
