// Stand-in for the maker's file catalogue (WelmeVio.FileCatalogue and the parts it uses), which a
// backup engine hosts.
using System;
using System.Collections.Generic;
using WelmeVio.Traverser;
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

    public class VssCatalogueHelper
    {
        public List<Path> GetAllKnownHyperVGuestXMLFiles(WriterMetadataCollection writerMetadataCollection, IVssSelections vssSelections, object filter)
        {
            throw new NotImplementedException("The file catalogue comes with the engine-hosted parts");
        }

        public void CreateVssSummary(string cataloguePath, string username, string password, string domain, IEnumerable<string> directoryServers, object exchangeSelections, IHyperVGuestInfoCollector collector)
        {
            throw new NotImplementedException("The file catalogue comes with the engine-hosted parts");
        }
    }
}

namespace WelmeVio.Replicator.FileCache
{
    public class FileCache : IDisposable
    {
        public void AddFiles(IEnumerable<Path> files, Func<Path, Path> pathTranslator)
        {
            throw new NotImplementedException("The file catalogue comes with the engine-hosted parts");
        }

        public void Dispose()
        {
        }
    }
}
