/*
 * Carries a name, version and PackageLockDependency map; unlike the lock model, the map has no
 * default and may be null.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models
{
    public class NpmListJsonResult
    {

        public string Name { get; set; }

        public string Version { get; set; }

        public Dictionary<string, PackageLockDependency> Dependencies { get; set; }
    }
}
