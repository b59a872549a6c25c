/*
 * Turns the scanned Gradle build files into one set of resolve options per main build.
 * GenerateResolveOptions repeatedly takes the shortest remaining path as a main build, records
 * builds in its directory tree as ignored sub projects, and gets that build's options from
 * GetGradleResolveConfigurationForSingleFile. That method checks for a wrapper and reads any
 * settings.gradle or settings.gradle.kts beside the build, with comments stripped by the keyed
 * comments pre-processor. It then pulls module names from include lines, applies findProject
 * renames, and filters the names with the scan arguments' include or ignore list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq;

namespace Peldera.SourceResolver.Gradle
{
    public sealed class GradleResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IExtendedLogger _logger;
        private const string GradleBuildFile = "build.gradle";
        private const string GradleBuildKtsFile = "build.gradle.kts";

        private const string SettingsGradleFile = "settings.gradle";
        private const string SettingsGradleKtsFile = "settings.gradle.kts";
        /// <summary>
        /// The greedy .* runs from the first quote to the last one, so "include 'a', 'b'" gives the
        /// single match "'a', 'b'", which is split on commas later.
        /// </summary>
        private const string RegexModuleExtractor = @"(\'(.*)\')";
        /// <summary>
        /// Same as the single-quote pattern, but for double-quoted module lists.
        /// </summary>
        private const string RegexModuleExtractorQuotes = "(\\\"(.*)\\\")";
        /// <summary>
        /// Group 1 is the parent path between the leading colons and the last colon, and group 2 is
        /// the new name. A one-segment path such as "findProject(':api')" has no second colon, so
        /// it does not match and the module is not renamed.
        /// </summary>
        private const string RegexModuleAliasExtractor = @"findProject\(':*(.*):.*'\).name\s*=\s*'(.*)'";
        private readonly IPreProcessor _commentsPreProcessor;
        private readonly Regex _regexModuleExtractor;
        private readonly Regex _regexModuleExtractorQuotes;

        public GradleResolveOptionsAnalyzer(IIndex<string, IPreProcessor> preProcessors, IExtendedLogger logger)
        {
            _logger = logger;
            _commentsPreProcessor = preProcessors["CommentsPreProcessor"];
            _regexModuleExtractor = new Regex(RegexModuleExtractor, RegexOptions.Singleline);
            _regexModuleExtractorQuotes = new Regex(RegexModuleExtractorQuotes, RegexOptions.Singleline);
        }

        /// <summary>
        /// The result collects sub-project paths in IgnoreFiles and one GradleResolveOptions per
        /// main build in FileResolveConfigurations, keyed by the build's relative path.
        /// </summary>
        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory,
            IScanArguments scanArguments)
        {
            var analyzeResult = new DependencyResolutionConfiguration();

            // File names are compared in lower case, so "Build.Gradle" is picked up too.
            var gradleBuilds = relativeFilePaths.Where(c =>
                Path.GetFileName(c).ToLower().Equals(GradleBuildFile) ||
                Path.GetFileName(c).ToLower().Equals(GradleBuildKtsFile)).ToList();

            // Each pass removes at least the main build, in both the success path and the catch,
            // so the loop always ends.
            while (gradleBuilds.Any())
            {
                // Taking the shortest path first makes a parent directory's build the main build
                // before anything nested below it. Example: "build.gradle" (12 characters) is
                // taken before "app/build.gradle".
                var mainBuildGradle = gradleBuilds.OrderBy(c => c.Length).First();
                try
                {
                    _logger.Debug($"Found main gradle: {mainBuildGradle}");
                    // Builds whose directory is the main build's directory or lies beneath it are
                    // its sub projects and are skipped. A sibling such as "app2" does not count
                    // under "app". A main build at the root has an empty directory and so claims
                    // every remaining build.
                    var mainDir = Path.GetDirectoryName(mainBuildGradle) ?? string.Empty;
                    var subProjects = gradleBuilds.Where(c => c != mainBuildGradle)
                        .Where(c =>
                        {
                            var dir = Path.GetDirectoryName(c) ?? string.Empty;
                            return dir.StartsWith(mainDir) && (mainDir.Length == 0 || dir.Length == mainDir.Length
                                || dir[mainDir.Length] == Path.DirectorySeparatorChar || dir[mainDir.Length] == Path.AltDirectorySeparatorChar);
                        }).ToList();

                    if (subProjects.Any())
                        _logger.Debug($"Found sub projects: {string.Join(", ", subProjects)}");

                    // Sub projects get no entry of their own in FileResolveConfigurations; they
                    // are only listed here.
                    analyzeResult.IgnoreFiles.AddRange(subProjects);

                    var configForMainBuildGradle =
                        GetGradleResolveConfigurationForSingleFile(mainBuildGradle, relativeFilePaths, baseDirectory, scanArguments);
                    // A path is removed once it has been handled, so it can only come up again if
                    // the input lists it twice; in that case the later options replace the earlier
                    // ones.
                    if (!analyzeResult.FileResolveConfigurations.ContainsKey(mainBuildGradle))
                        analyzeResult.FileResolveConfigurations.Add(mainBuildGradle, configForMainBuildGradle);
                    else
                    {
                        analyzeResult.FileResolveConfigurations[mainBuildGradle] = configForMainBuildGradle;
                        _logger.Debug($"Replaced resolveOptions for {mainBuildGradle}");
                    }
          
                    // Sub projects are removed along with the main build, so they never become
                    // main builds themselves.
                    gradleBuilds.Remove(mainBuildGradle);
                    foreach (var s in subProjects)
                        gradleBuilds.Remove(s);
                }
                catch (Exception e)
                {
                    // On failure only the main build is removed, so its sub projects stay in the
                    // list as candidates for later passes.
                    gradleBuilds.Remove(mainBuildGradle);
                    _logger.Error($"Fail to add {mainBuildGradle} to resolution", e);
                }
            }

            return analyzeResult.ToTask();
        }

        private GradleResolveOptions GetGradleResolveConfigurationForSingleFile(string gradleBuild, IEnumerable<string> files,
            string baseDirectory, IScanArguments scanArguments)
        {
            // The wrapper check uses the build file's absolute directory.
            var gradleWrapperInstalled = GradleWrapperUtil.IsWrapperInstalled(Path.GetDirectoryName(Path.Combine(baseDirectory, gradleBuild)));
            var basePath = Path.GetDirectoryName(gradleBuild) ?? string.Empty;
            // Only settings files directly beside the build count, compared as exact relative
            // paths. For "app/build.gradle" that is "app/settings.gradle"; for a root build it is
            // plain "settings.gradle".
            var settingsGradleFiles = files.Where(c =>
                c == Path.Combine(basePath, SettingsGradleFile)
                || c == Path.Combine(basePath, SettingsGradleKtsFile));

            var gradleModules = new List<string>();
            if (settingsGradleFiles.Any())
            {
                // Settings files that don't exist on disk are skipped. .Result blocks until every
                // read finishes, then each comment-stripped content is split into trimmed lines,
                // all joined into one array.
                var settingsFiles =
                    settingsGradleFiles.Select(settingsGradleFile => Path.Combine(baseDirectory, settingsGradleFile)).Where(File.Exists)
                        .Select(async path =>
                        {
                            using var reader = new StreamReader(path);
                            var fileContent = await reader.ReadToEndAsync(); 
                            var result =  _commentsPreProcessor.PreProcess(fileContent);
                            if (!string.IsNullOrEmpty(result))
                            {
                                _logger.Info($"Found settings file: {path}");
                            }
                            return result;
                        })
                        .WhenAllAsync().Result
                        .SelectMany(content => EnumerateContent(content)).ToArray();

                if (settingsFiles.Any())
                {
                    // Any line starting with "include" counts, so "includeBuild" lines are taken
                    // as well.
                    var includeIndexes = settingsFiles.Select((value, index) => new
                    {
                        value,
                        index
                    }).Where(elem => elem.value.StartsWith("include")).Select(c => c.index);
                    var findProjectLines = settingsFiles.Where(line => line.StartsWith("findProject"));
                    foreach (var index in includeIndexes)
                    {
                        var goNext = false;
                        var nextIndexOffset = 0;
                        // One include statement can span several lines; the loop walks forward
                        // while the next line continues the list.
                        do
                        {
                            var line = settingsFiles[index + nextIndexOffset].Replace("\r", string.Empty);
                            // Single-quote matches come first in the concatenation, so on a line
                            // with both quote styles only the single-quoted span is used.
                            var matches = _regexModuleExtractor.Matches(line)
                                .Concat(_regexModuleExtractorQuotes.Matches(line)).Where(m => m.Success);
                            if (matches.Any())
                            {
                                // Example: "include ':core', ':app'" matches "':core', ':app'".
                                // Trimming the outer quotes and the leading colon leaves "core',
                                // ':app", which splits into "core'" and " ':app". Trimming spaces,
                                // quotes and colons then gives "core" and "app". Inner colons are
                                // kept, so ':core:api' becomes "core:api".
                                var names = matches.First().Value.Replace("\"", string.Empty).Trim('\'')
                                    .TrimStart(':').Trim(' ').Split(',')
                                    .Select(c => c.Trim(" ':'".ToCharArray())).ToList();
                                for (int i = 0; i < names.Count; i++)
                                {
                                    var name = names[i];
                                    // A findProject line whose project path is exactly the name
                                    // may rename the module. Example:
                                    // "findProject(':core:api').name = 'api2'" makes it
                                    // "core:api2".
                                    var findProject = findProjectLines.FirstOrDefault(line => line.Contains("(':" + name + "')") || line.Contains("('" + name + "')"));
                                    if (!string.IsNullOrEmpty(findProject))
                                    {
                                        var renameMatch = Regex.Match(findProject, RegexModuleAliasExtractor);
                                        if (renameMatch.Groups[2].Success)
                                            names[i] = renameMatch.Groups[1].Value.Trim(' ', '\'') + ":" + renameMatch.Groups[2].Value.Trim(' ', '\'');
                                    }
                                }

                                gradleModules.AddRange(names);
                            }

                            // Stops at the last line so the look-ahead below never reads past the
                            // end of the array.
                            if (settingsFiles.Length - 1 == index + nextIndexOffset)
                            {
                                break;
                            }
                            // On an empty line FirstOrDefault yields '\0', which is not in the
                            // continuation set, so a blank line ends the statement.
                            var nextIndexFirstChar = settingsFiles[index + nextIndexOffset + 1].Replace("\r", string.Empty).TrimStart(" \r\n\t".ToCharArray()).FirstOrDefault();
                            // A next line that starts with a quote or a comma continues the list.
                            // For example, "include 'a'," followed by "'b'" reads both names.
                            if ("\"',".ToCharArray().Contains(nextIndexFirstChar))
                            {
                                goNext = true;
                                nextIndexOffset++;
                            }
                            else
                            {
                                goNext = false;
                            }
                            
                        } while (goNext);
                    }
                }
            }

            // When no modules are found, the include and ignore lists are not applied.
            if (!gradleModules.Any())
                return new GradleResolveOptions(gradleWrapperInstalled, gradleModules);

            _logger.Info($"Modules found: {string.Join(", ", gradleModules)}");
            // A non-empty include list takes precedence, and the ignore list is then not
            // consulted.
            if (scanArguments.GradleModulesToInclude.IsNullOrEmpty())
            {
                RemoveUnwantedModules(scanArguments, gradleModules);
            }
            else
            {
                gradleModules = IncludeWantedModules(scanArguments, gradleModules);
            }
            
            gradleModules.ForEach(mod => _logger.Info($"Module {mod} included!"));
            return new GradleResolveOptions(gradleWrapperInstalled, gradleModules);            
        }

        private static List<string> IncludeWantedModules(IScanArguments scanArguments, ICollection<string> modules)
        {
            // The result follows the include list's order and keeps only names that exactly match
            // a found module; duplicates in the include list stay. Example: including "app" and
            // "x" with modules "app" and "lib" gives just "app".
            return scanArguments.GradleModulesToInclude.Where(included => modules.Any(mod => mod == included)).ToList();
        }

        private static void RemoveUnwantedModules(IScanArguments scanArguments, ICollection<string> modules)
        {
            if (scanArguments.GradleModulesToIgnore.IsNullOrEmpty())
                return;

            // Edits the caller's list in place; each ignored name removes only its first
            // occurrence.
            scanArguments.GradleModulesToIgnore.ForEach(moduleToIgnore => modules.Remove(moduleToIgnore));
        }
        
        /// <summary>
        /// Re-reads the text through a StreamReader so that any line ending splits lines, and trims
        /// each line so the StartsWith checks above ignore indentation.
        /// </summary>
        static IEnumerable<string> EnumerateContent(string content)
        {
            using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(content)));
            while (!reader.EndOfStream)
                yield return reader.ReadLine()?.Trim();
        }
    }
}
