/*
 * Maps one fsLayers entry of a manifest. The JSON constructor sets the read-only BlobSum from
 * "blobSum". Equality and hashing use only BlobSum, which is what lets the downloader's Distinct
 * drop repeated layers.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    internal sealed class LayerDto : IEquatable<LayerDto>
    {
        [JsonProperty("blobSum")]
        public string BlobSum { get; }

        [JsonConstructor]
        public LayerDto(string blobSum)
        {
            BlobSum = blobSum;
        }

        public bool Equals(LayerDto other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return BlobSum == other.BlobSum;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is LayerDto other && Equals(other);
        }

        public override int GetHashCode()
        {
            return BlobSum != null ? BlobSum.GetHashCode() : 0;
        }
    }
}
