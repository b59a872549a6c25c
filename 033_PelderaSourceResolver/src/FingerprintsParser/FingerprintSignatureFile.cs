/*
 * Top-level shape of the fingerprint signature JSON file: a version string, the per-file entries
 * and a timestamp.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.FingerprintsParser
{
    public sealed class FingerprintSignatureFile
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("fingerprints")]
        public IReadOnlyCollection<FingerprintObject> Fingerprints { get; set; }

        [JsonProperty("time")]
        public DateTime Time { get; set; }
    }
}
