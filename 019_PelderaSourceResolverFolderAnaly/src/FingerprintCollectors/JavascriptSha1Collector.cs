/*
 * Fingerprints files matching *.js with the JavascriptSha1 type, hashing their bytes with the
 * whitespace-insensitive SHA-1 from Sha1Utils.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.Infra;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors
{
    public sealed class JavascriptSha1Collector : FingerprintCollectorBase
    {
        public JavascriptSha1Collector() : base(new ScanFilePattern("*.js"), FingerprintType.JavascriptSha1)
        {
        }

        protected override async Task<Fingerprint> CollectFingerprintForFileStreamAsync(
            FileStream fileStream)
        {
            // The whole file is loaded into memory here, unlike Sha1Collector, which hashes
            // straight from the stream.
            string sha1 = Sha1Utils.CalculateSha1IgnoreWhitespace(RemoveJavascriptComments(await fileStream.ToBytesAsync()));
            return new Fingerprint { Value = sha1, Type = this.FingerprintType };
        }

        private IReadOnlyCollection<byte> RemoveJavascriptComments(IReadOnlyCollection<byte> fileBytes)
        {
            return fileBytes;
        }
    }
}
