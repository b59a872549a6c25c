/*
 * Static helpers for a project's Gradle wrapper: checking that its files exist, and reading,
 * parsing and rewriting gradle-wrapper.properties under gradle/wrapper. GetDistributionUrlEntry
 * supplies the distributionUrl line and its index. EvaluateGradleVersionInUse parses a major
 * version from that line. ReplaceLine overwrites a line by index, as SwitchGradleDownloadUrl does
 * with the index found by GetDistributionUrlEntry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Gradle.Models
{
    public static class GradleWrapperUtil
    {
        private const string WrapperScriptUnixBasedPath = "gradlew";
        private const string WrapperScriptWindowsPath = "gradlew.bat";
        private const string DistributionUrlKey = "distributionurl";
        private const string VersionGroupKey = "Version";

        private static readonly string WrapperJarPath = Path.Combine("gradle", "wrapper", "gradle-wrapper.jar");
        private static readonly string WrapperPropertiesPath = Path.Combine("gradle", "wrapper", "gradle-wrapper.properties");
        /// <summary>
        /// Captures the one digit right after "gradle-" and before a dot, so
        /// ".../gradle-6.9-all.zip" gives 6. The regex is built on first use.
        /// </summary>
        private static readonly Lazy<Regex> LazyGradleVersionRegex = new(() => new Regex(".+/gradle-(?<Version>\\d)\\.\\d.+\\.zip"));

        public static bool IsWrapperInstalled(string baseDirectory)
        {
            // Either launcher script is enough, but the jar and the properties file must both
            // exist.
            return
                (File.Exists(Path.Combine(baseDirectory, WrapperScriptUnixBasedPath)) ||
                 File.Exists(Path.Combine(baseDirectory, WrapperScriptWindowsPath))) &&
                File.Exists(Path.Combine(baseDirectory, WrapperJarPath)) &&
                File.Exists(Path.Combine(baseDirectory, WrapperPropertiesPath));
        }

        public static (string, int) GetDistributionUrlEntry(string basePath)
        {
            // The key match is case-insensitive. With no matching line, the default (null, 0)
            // comes back; EvaluateGradleVersionInUse checks for that null.
            return ReadLines(basePath)
                .Select((line, index) => (line, index))
                .FirstOrDefault(x => x.line.ToLower().StartsWith(DistributionUrlKey));
        }

        public static int EvaluateGradleVersionInUse(string baseDirectory)
        {
            var distributionUrl = GetDistributionUrlEntry(baseDirectory).Item1;
            if (String.IsNullOrWhiteSpace(distributionUrl))
            {
                throw new PrerequisiteException("Cannot find the Gradle wrapper distribution URL inside the directory " + baseDirectory, ResolvingModuleType.Gradle);
            }

            var match = LazyGradleVersionRegex.Value.Match(distributionUrl);

            if (!match.Success || !match.Groups[VersionGroupKey].Success)
            {
                throw new PrerequisiteException("Cannot evaluate the Gradle wrapper version from distribution URL entry: " + distributionUrl, ResolvingModuleType.Gradle);
            }

            return Int32.Parse(match.Groups[VersionGroupKey].Value);
        }

        public static void ReplaceLine(string basePath, string text, int index)
        {
            // The lines are materialised before writing because ReadLines reads lazily from the
            // same file that WriteLines overwrites. An index past the end throws.
            var lines = ReadLines(basePath).ToArray();
            lines[index] = text;
            WriteLines(basePath, lines);
        }

        private static System.Collections.Generic.IEnumerable<string> ReadLines(string basePath)
        {
            return File.ReadLines(Path.Combine(basePath, WrapperPropertiesPath));
        }

        private static void WriteLines(string basePath, System.Collections.Generic.IEnumerable<string> lines)
        {
            File.WriteAllLines(Path.Combine(basePath, WrapperPropertiesPath), lines);
        }
    }
}
