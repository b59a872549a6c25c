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

        public FileMetadata(string relativePath, long size, IReadOnlyCollection<Fingerprint> fingerprints, bool isFingerprint)
            : this(relativePath, size, fingerprints)
        {
            IsFingerprint = isFingerprint;
        }

        public string RelativePath { get; set; }

        public long Size { get; }

        public IReadOnlyCollection<Fingerprint> Fingerprints { get; }

        /// <summary>
        /// The file's fingerprints are reported with the results; false for a file that is only
        /// analyzed because a resolver needs it although the user excluded it.
        /// </summary>
        public bool IsFingerprint { get; set; } = true;
    }
}
