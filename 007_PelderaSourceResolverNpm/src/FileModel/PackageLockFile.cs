/*
 * Models a lock file's name, version, requires flag and its dependency map.
 */
using Peldera.SourceResolver.Npm.Models;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.FileModel
{
    public class PackageLockFile
    {

        public PackageLockFile()
        {
            Dependencies = new Dictionary<string, PackageLockDependency>();
        }

        /// <summary>
        /// Get-only and assigned just in the constructor, so callers add entries to this dictionary
        /// instead of replacing it.
        /// </summary>
        public Dictionary<string, PackageLockDependency> Dependencies { get; }

        public string Name { get; set; }

        public bool Requires { get; set; }

        public string Version { get; set; }
    }
}
