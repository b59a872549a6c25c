/*
 * Contract for one kind of file fingerprint: its type, a path test deciding whether it applies,
 * and the collection itself.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors
{
    public interface IFingerprintCollector
    {
        FingerprintType FingerprintType { get; }

        Task<Fingerprint> CollectFileFingerprintAsync(string filePath);
        bool ShouldCollectFingerprints(string filePath);
    }
}
