/*
 * Returns the package names listed in a requirements file, in file order, with duplicates kept.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Reads package names from a requirements file, one per requirement line.
    /// </summary>
    public static class RequirementsParser
    {
        public static IReadOnlyCollection<string> GetPackageNames(string requirementsFilePath)
        {
            // Text after # is cut and option lines starting with - are dropped; each name ends at
            // the first version, marker, extra, URL or whitespace separator, so "numpy>=1.2 #
            // note" gives numpy.
            var lines = File.ReadAllLines(requirementsFilePath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split('#')[0].Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("-"))
                .Select(line => line.Split(new[] { '=', '<', '>', '!', '~', ';', '[', '@', ' ', '\t' })[0].Trim());

            return lines.ToList().AsReadOnly();
        }
    }
}
