/*
 * Identity of one dependency node: name, version and a node Guid. All three take part in equality
 * and hashing, while ToString shows only name:version.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class ResolvedDependencyId
    {
        [JsonConstructor]
        public ResolvedDependencyId(string name, string version, Guid nodeId = default)
        {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);

            Name = name;
            Version = version;
            // Omitting nodeId gives a fresh Guid, so two ids built from a:1 this way are not
            // equal.
            NodeId = nodeId == default ? Guid.NewGuid() : nodeId;
        }

        /// <summary>
        /// Keeps the given node id as is, Guid.Empty included.
        /// </summary>
        public ResolvedDependencyId(Guid nodeId, string name, string version)
        {
            Ensure.NotNull(nameof(nodeId), nodeId);
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);
            Name = name;
            NodeId = nodeId;
            Version = version;
        }

        /// <summary>
        /// Name and Version can be changed, and that changes the hash of an id already held in a
        /// set or used as a dictionary key.
        /// </summary>
        public string Name { get; set; }

        public string Version { get; set; }

        public Guid NodeId { get; }

        public bool Equals(ResolvedDependencyId other) => Name.Equals(other.Name) && string.Equals(Version, other.Version) && NodeId.Equals(other.NodeId);

        public override bool Equals(object obj)
        {
            return obj is ResolvedDependencyId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(NodeId, Name, Version);
        }

        public override string ToString()
        {
            return $"{Name}:{Version}";
        }
    }
}
