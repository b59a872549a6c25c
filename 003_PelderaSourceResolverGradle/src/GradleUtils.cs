/*
 * Picks the Gradle command to run and reads the Java major version from a command's error output.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Gradle
{
    public static class GradleUtils
    {
        public static string GetGradleExecutionModule(bool useWrapper)
        {
            // With the wrapper this is "gradlew.bat" on Windows and "./gradlew" elsewhere; without
            // it, plain "gradle".
            return useWrapper
                ? Infrastructure.Utils.OperatingSystem.IsWindows() ? "gradlew.bat" : "./gradlew"
                : "gradle";
        }

        /// <summary>
        /// Needs text before " version" and a quoted value with at least major.minor followed by
        /// more characters, for example openjdk version "17.0.2".
        /// </summary>
        private static readonly Lazy<Regex> LazyJavaVersionRegex = new Lazy<Regex>(() => new Regex(".+ version \"(?<Version>\\d+)\\.(?<SecondaryVersion>\\d+)\\..+\""));

        public static int ParseJavaVersion(CommandResult result)
        {
            // Only the first line that matches is used.
            var versionMatch = result.Error.Split(Environment.NewLine)
                .Select(line => LazyJavaVersionRegex.Value.Match(line)).FirstOrDefault(item => item.Success);

            if (versionMatch?.Success != true || !versionMatch.Groups[Constants.VersionGroupKey].Success || !versionMatch.Groups[Constants.SecondaryVersionGroupKey].Success)
                throw new PrerequisiteException($"Could not evaluate the Java version from output: {result.Error}",
                    ResolvingModuleType.Gradle);

            var version = int.Parse(versionMatch.Groups[Constants.VersionGroupKey].Value);
            // Old-style versions start with 1, so the second part is the real major version.
            // Example: "1.8.0_292" gives 8, while "17.0.2" gives 17.
            if (version == 1)
            {
                version = int.Parse(versionMatch.Groups[Constants.SecondaryVersionGroupKey].Value);
            }

            return version;
        }
    }
}
