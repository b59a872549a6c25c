using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    /// <summary>
    /// A node of the dependency graph: the package, whether it is direct, and its children's ids.
    /// </summary>
    public sealed class DependenciesInformation
    {
        public DependenciesInformation(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string Version { get; }

        public bool IsDirect { get; private set; }

        /// <summary>
        /// A set: a text tree reports the same parent and child once per place it appears, and the
        /// paths are built with each child once.
        /// </summary>
        public HashSet<Guid> Children { get; } = new HashSet<Guid>();

        public void SetAsDirect() => IsDirect = true;
    }
}
