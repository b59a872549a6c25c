/*
 * Shared base for collectors: ShouldCollectFingerprints tests a path against the pattern given at
 * construction, and CollectFileFingerprintAsync checks the path, opens the file for reading and
 * hands the stream to the subclass, which computes the fingerprint.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.Infra;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors
{
    public abstract class FingerprintCollectorBase : IFingerprintCollector
    {
        private readonly ScanFilePattern _collectionPattern;

        protected FingerprintCollectorBase(ScanFilePattern collectionPattern,
                                           FingerprintType fingerprintType)
        {
            FingerprintType = fingerprintType;
            _collectionPattern = collectionPattern;
        }

        public FingerprintType FingerprintType { get; }

        public async Task<Fingerprint> CollectFileFingerprintAsync(string filePath)
        {
            Ensure.NotNullOrWhitespace(nameof(filePath), filePath);
            Ensure.FileExists(filePath);

            using FileStream fileStream = File.OpenRead(filePath);

            // Awaiting inside the using scope keeps the stream open until the subclass finishes;
            // returning the task unawaited would dispose the stream too early.
            return await CollectFingerprintForFileStreamAsync(fileStream);
        }

        protected abstract Task<Fingerprint> CollectFingerprintForFileStreamAsync(FileStream fileStream);

        public bool ShouldCollectFingerprints(string filePath)
        {
            Ensure.NotNullOrWhitespace(nameof(filePath), filePath);

            return _collectionPattern.IsMatchingAnyPattern(filePath);
        }
    }
}
