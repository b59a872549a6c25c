/*
 * Describes one file entry of the fingerprint signature JSON and maps it into the scanner's
 * FileMetadata. Each signature's type string becomes a FingerprintType, with Unknown used for
 * unrecognised values.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Newtonsoft.Json;
using Type = System.Type;

namespace Peldera.SourceResolver.FingerprintsParser
{
    public sealed class FingerprintObject
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("signatures")]
        public IReadOnlyCollection<Signature> Signatures { get; set; }
    }

    public static class FingerprintObjectExtensions
    {
        public static FileMetadata MapToFileMetadata(this FingerprintObject fp, IExtendedLogger logger)
        {
            // A missing signatures array yields a null fingerprint list, and null entries inside
            // the array are dropped rather than mapped.
            var fingerprints = fp.Signatures?
                .Where(s => s != null)
                .Select(sig =>
                {
                    // Parsing ignores case, so "SHA1" and "sha1" match the same member; an
                    // unparseable type is logged and kept as Unknown instead of failing the whole
                    // file.
                    if (!Enum.TryParse(typeof(FingerprintType), sig.Type, true, out var parsedType))
                    {
                        parsedType = FingerprintType.Unknown;
                        logger.Error("Failed to parse Type=" + sig.Type + " to FingerprintType values");
                    }

                    return new Fingerprint { Type = (FingerprintType)parsedType, Value = sig.Value };
                })
                .ToList();

            return new FileMetadata(fp.Path, fp.Size, fingerprints, true);
        }
    }
}
