/*
 * Filters a package's file paths before scanning by dropping files of known bundled libraries,
 * unless the package itself is that library. GetRelevantPackageFilesForScan builds the exclusion
 * names from the static map, then removes every path that contains any of them.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SastCorrelationInfra
{
    public static class PackageFileExclusionList
    {
        private static readonly Dictionary<string, List<string>> PackageToFiles = new Dictionary<string, List<string>>
        {
            { "jquery", new List<string> { "jquery" } },
            {
                "angular", new List<string>
                {
                    "angular.js", "angular-animate.js", "angular-aria.js", "angular-cookies.js", "angular-messages.js",
                    "angular-mocks.js", "angular-resource.js", "angular-route.js", "angular-sanitize.js",
                    "angular-touch.js", "angular-scenario.js", "angular-loader.js", "angular.min.js",
                    "angular-resource.min.js", "angular-cookies.min.js", "angular-loader.min.js",
                    "angular-aria.min.js", "angular-messages.min.js", "angular-mocks.min.js",
                    "angular-route.min.js", "angular-sanitize.min.js", "angular-touch.min.js", "angular-scenario.min.js"
                }
            },
            { "jsoneditor", new List<string>() { "jsoneditor.js", "jsoneditor.min.js" } }
        };

        private static List<string> GetFilesToExclude(string packageId)
        {
            // Keeps the map entries whose key packageId does not contain, so for packageId
            // "angular" only the jquery and jsoneditor names are excluded and the angular files
            // stay.
            return PackageToFiles
                .Where(kvp => !packageId.ContainsIgnoreCase(kvp.Key))
                .SelectMany(p => p.Value)
                .ToList();
        }

        public static List<string> GetRelevantPackageFilesForScan(string packageId, IEnumerable<string> files)
        {
            var filesToExclude = GetFilesToExclude(packageId);
            // Matching is by ordinal, case-sensitive substring, so "jquery" also drops a path like
            // "jquery-ui.js"; an empty files sequence yields an empty list.
            return files
                .Where(f => !filesToExclude.Any(f.Contains))
                .ToList();
        }
    }
}
