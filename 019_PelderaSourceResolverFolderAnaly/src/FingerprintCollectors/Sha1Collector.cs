/*
 * Fingerprints files matching the pattern * with a plain SHA-1 of their contents, typed Sha1.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors
{
    public sealed class Sha1Collector : FingerprintCollectorBase
    {
        public Sha1Collector() : base(new ScanFilePattern("*"), FingerprintType.Sha1)
        {
        }

        protected override async Task<Fingerprint> CollectFingerprintForFileStreamAsync(FileStream fileStream)
        {
            // Hashing is synchronous, so the result is wrapped in a completed task to fit the
            // async contract.
            return await Task.FromResult(new Fingerprint
            {
                Value = Sha1Utils.CalculateSha1(fileStream), Type = this.FingerprintType
            });
        }
    }
}
