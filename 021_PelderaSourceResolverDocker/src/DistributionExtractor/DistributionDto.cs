/*
 * Immutable name and version pair with value equality. Two instances are equal when both strings
 * match ordinally, and the hash combines the same two fields, so instances work as dictionary or
 * set keys. ToString joins them with a colon: name "debian" with version "11" gives "debian:11".
 */
using System;

namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public sealed class DistributionDto : IEquatable<DistributionDto>
    {
        public string Name { get; }
        public string Version { get; }

        public DistributionDto(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public bool Equals(DistributionDto other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Name == other.Name && Version == other.Version;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The class is sealed, so comparing runtime types only rejects objects of other
            // classes before the typed comparison.
            return obj.GetType() == GetType() && Equals((DistributionDto) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Version);
        }

        public override string ToString()
        {
            return $"{Name}:{Version}";
        }
    }
}
