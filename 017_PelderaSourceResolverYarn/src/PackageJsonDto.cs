/*
 * Plain data holder for a package's name, version, and its regular and development dependency
 * string maps.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Yarn
{
    public sealed class PackageJsonDto
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public Dictionary<string, string> Dependencies { get; set; }
        public Dictionary<string, string> DevDependencies { get; set; }
    }
}
