/*
 * Reads a settings file's lines and extracts a module's custom build file name from its
 * ".buildFileName" line.
 */
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver.Gradle
{
    public sealed class GradleSettingsFileReader : IGradleSettingsFileReader
    {
        public string[] ReadSettingsFileContent(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public string GetModuleBuildFileName(string[] settingsFileContent, string moduleName)
        {
            // The module name is matched as a substring, and the first matching line wins.
            // Example: "project(':app').buildFileName = 'app.gradle'" gives "app.gradle"; no match
            // gives an empty string.
            return settingsFileContent.Where(line => line.Contains(moduleName) && line.Contains(".buildFileName"))
                .Select(line => line.Split("=").LastOrDefault())
                .FirstOrDefault()?.Replace('\'', ' ').Trim() ?? string.Empty;
        }
    }
}
