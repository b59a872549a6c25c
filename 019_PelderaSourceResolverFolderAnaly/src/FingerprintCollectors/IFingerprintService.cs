/*
 * Contract for collecting every applicable fingerprint of a single file, given its full path.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors
{
    public interface IFingerprintService
    {
        Task<IReadOnlyCollection<Fingerprint>> CollectFingerprintsAsync(string fullPath);
    }
}
