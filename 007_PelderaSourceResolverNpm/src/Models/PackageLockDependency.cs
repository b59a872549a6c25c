using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models
{
    /// <summary>
    /// One package of a package-lock.json "dependencies" map or of the `npm ls --json` tree.
    /// </summary>
    public class PackageLockDependency
    {
        public string Version { get; set; }

        public string Resolved { get; set; }

        /// <summary>
        /// The lock file's names and ranges that the package requires; `npm ls` gives none, its
        /// nested Dependencies being the package's children themselves.
        /// </summary>
        public Dictionary<string, string> Requires { get; set; }

        /// <summary>
        /// The packages installed below this one (node_modules inside the package).
        /// </summary>
        public Dictionary<string, PackageLockDependency> Dependencies { get; set; }
    }
}
