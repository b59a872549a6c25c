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

        public List<Guid> Children { get; } = new List<Guid>();

        public void SetAsDirect() => IsDirect = true;
    }
}
