using Newtonsoft.Json;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FingerprintsParser
{
    /// <summary>
    /// Type is free text and is matched later against FingerprintType, ignoring case.
    /// </summary>
    public sealed class Signature
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
