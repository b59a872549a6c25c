/*
 * A child reference by name and version with value equality, and DependencyPath, a tree whose
 * nodes keep their children keyed by Guid.
 */
using Peldera.Infra;
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class ChildDependencyId
    {
        public ChildDependencyId(string name, string version)
        {
            // Both parts are checked with Ensure.NotNullOrWhitespace before they are stored.
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);

            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string Version { get; }

        public override bool Equals(object obj)
        {
            // Compares both parts ordinally and case-sensitively with no node id, so two children
            // a:1 are equal wherever they sit in a tree.
            return obj is ChildDependencyId other && Name.Equals(other.Name) && string.Equals(Version, other.Version);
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

    /// <summary>
    /// The converter writes and reads the tree as nested objects whose property names are the child
    /// Guids.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(DependencyPathObjectConverter))]
    public sealed class DependencyPath
    {
        /// <summary>
        /// The key represents the guid of the node in the tree while the value represents the node itself
        /// </summary>
        public Dictionary<Guid, DependencyPath> Children { get; set; }

        [Newtonsoft.Json.JsonConstructor]
        public DependencyPath()
        {
            Children = new Dictionary<Guid, DependencyPath>();
        }
    }
}
