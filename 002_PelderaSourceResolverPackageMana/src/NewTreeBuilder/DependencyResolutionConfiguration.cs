using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    /// <summary>
    /// What an analyzer decided for a project's files: how to resolve each manifest (by its
    /// relative path), and which files it claims without resolving them.
    /// </summary>
    public sealed class DependencyResolutionConfiguration
    {
        public Dictionary<string, ResolveOptions> FileResolveConfigurations { get; } = new Dictionary<string, ResolveOptions>();

        public List<string> IgnoreFiles { get; } = new List<string>();
    }
}
