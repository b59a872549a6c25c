using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles
{
    /// <summary>
    /// Keeps copies of a scan's manifest files (relative to the scan folder) with its results.
    /// </summary>
    public interface IStoreManifestFiles
    {
        Task Store(string scanDirectory, IScanArguments scanArguments, List<string> relativeFilePaths, string destinationFolder);
    }
}
