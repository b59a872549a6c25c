/*
 * Optional coordinates and resolved URL for a dependency, compared by value.
 */
using Newtonsoft.Json;
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// Properties that are null are left out when the object is written to JSON.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public sealed class ResolvedDependencyAdditionalData
    {
        public string ArtifactId { get; set; }

        public string GroupId { get; set; }

        public string ResolvedUrl { get; set; }

        public override bool Equals(object obj)
        {
            // All three fields must match under ordinal string comparison, and two nulls count as
            // equal.
            return obj is ResolvedDependencyAdditionalData other && ResolvedUrl == other.ResolvedUrl && ArtifactId == other.ArtifactId && GroupId == other.GroupId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ArtifactId, GroupId, ResolvedUrl);
        }
    }
}
