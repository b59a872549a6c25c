using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    /// <summary>
    /// Size and fingerprints of one scanned file. The JsonConstructor lets deserialization pass
    /// through the same validation.
    /// </summary>
    public sealed class FileMetadata
    {
        [JsonConstructor]
        public FileMetadata(string relativePath, long size, IReadOnlyCollection<Fingerprint> fingerprints)
        {
            // The relative path is required, while fingerprints may be null.
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            Fingerprints = fingerprints;
            RelativePath = relativePath;
            Size = size;
        }

        public string RelativePath { get; }

        public long Size { get; }

        public IReadOnlyCollection<Fingerprint> Fingerprints { get; }
    }
}
