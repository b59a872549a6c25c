/*
 * Pairs a fingerprint value with its type, which Json.NET writes and reads as the enum member's
 * name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints
{
    public sealed class Fingerprint
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public FingerprintType Type { get; set; }

        public string Value { get; set; }
    }
}
