/*
 * Holds the two name-to-string maps read from a package.json, both created empty so a file lacking
 * either section still yields dictionaries.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.FileModel
{
    public class PackageJsonFile
    {
        public PackageJsonFile()
        {
            Dependencies = new Dictionary<string, string>();
            DevDependencies = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Dependencies { get; set; }
        public Dictionary<string, string> DevDependencies { get; set; }
    }
}
