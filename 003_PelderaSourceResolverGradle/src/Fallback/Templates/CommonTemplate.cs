/*
 * Regenerates the root and each module's Gradle build file from the embedded common template.
 * ApplyTemplate writes the root from the given content. It then locates, reads and regenerates
 * each module's build file, falling back to the name settings.gradle gives when build.gradle is
 * missing. For each file, references are unbraced and the text is parsed. Top-level ext and def
 * variables, dependencies, apply plugin lines and core plugins are gathered, unresolvable
 * dependency lines are dropped, and the template's placeholders are filled before the file is
 * overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Gradle.Fallback.Models;
using Peldera.SourceResolver.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates
{
    public sealed class CommonTemplate : IFallbackTemplate
    {
        private const string DefaultTab = "    ";
        private readonly IGradleParserService _parserService;
        private readonly IDependenciesCleaner _dependenciesCleaner;
        private readonly IGradleSettingsFileReader _settingsFileReader;

        public CommonTemplate(IGradleParserService parserService, IDependenciesCleaner dependenciesCleaner, IGradleSettingsFileReader settingsFileReader)
        {
            _parserService = parserService;
            _dependenciesCleaner = dependenciesCleaner;
            _settingsFileReader = settingsFileReader;
        }

        /// <summary>
        /// The first call writes the root build file from the supplied text; module files are read
        /// from disk in the loop below.
        /// </summary>
        public void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules)
        {
            var buildFile = Path.Combine(workingDirectory, Constants.ManifestFileName);
            GenerateFallbackTemplate(buildFile, fileContent);

            foreach (var module in modules)
            {
                var filePaths = new List<string> { workingDirectory };
                // Each colon-separated segment of the module name becomes one folder level under
                // the working directory.
                filePaths.AddRange(module.Split(':'));
                filePaths.Add(Constants.ManifestFileName);
                buildFile = Path.Combine(filePaths.ToArray());

                // If the module folder has no build.gradle, the name settings.gradle maps to this
                // module is used in the same folder.
                if (!File.Exists(buildFile))
                {
                    var settingsFile = Path.Combine(workingDirectory, Constants.SettingsFileName);
                    var settingsFileContent = _settingsFileReader.ReadSettingsFileContent(settingsFile);
                    var moduleBuildFileName = _settingsFileReader.GetModuleBuildFileName(settingsFileContent, module);

                    var alternatePaths = new List<string> { workingDirectory };
                    alternatePaths.AddRange(module.Split(':'));
                    alternatePaths.Add(moduleBuildFileName);
                    buildFile = Path.Combine(alternatePaths.ToArray());
                }

                fileContent = GetFileContent(buildFile);
                GenerateFallbackTemplate(buildFile, fileContent);
            }
        }

        private string GetFileContent(string buildFile)
        {
            // Lines are rejoined with '\n' so the parser receives text with LF endings only,
            // whatever the file used.
            var lines = File.ReadAllLines(buildFile);
            return string.Join('\n', lines);
        }

        private string ReadCommonFallbackTemplate()
        {
            // Reads the common template from the embedded resources that NamespaceProvider
            // locates; each call returns a fresh copy.
            using var stream = new EmbeddedResourceKey<NamespaceProvider>("Resources.CommonTemplate.gradle").OpenResourceStream();
            using var reader = new StreamReader(stream);

            return reader.ReadToEnd();
        }

        private void GenerateFallbackTemplate(string buildFile, string fileContent)
        {
            // Unbracing "${x}" to "$x" comes before parsing, because any brace left in the text
            // would open or close a parser block.
            fileContent = _dependenciesCleaner.CleanBrackets(fileContent);
            var gradleRootNode = _parserService.Parse(fileContent);

            var dependencies = new List<string>();
            var extVars = new List<string>();
            var defVars = new List<string>();
            var applyPlugins = new List<string>();
            var corePlugins = new List<string>();

            // Placeholders are filled in this copy only, so each generated file starts from an
            // unfilled template.
            var newFileContent = ReadCommonFallbackTemplate();

            foreach (var child in gradleRootNode.Children)
            {
                // Only the first buildscript block reaches the output, because it uses up the
                // inner placeholders.
                switch (child.Name)
                {
                    case "buildscript":
                        newFileContent = ExtractBuildScript(child, newFileContent);
                        continue;
                    case "dependencies":
                        ExtractDependencies(child, dependencies);
                        continue;
                    default:
                        // Unlike the Android template, an apply plugin line containing "ext" is
                        // taken as a variable here and never reaches the apply plugin list.
                        if (child.Name.Contains("ext"))
                        {
                            ExtractExtVariables(child, extVars);
                            continue;
                        }

                        break;
                }

                // Def lines are kept as written at the top level, without the four-space prefix
                // used inside buildscript.
                if (child.Name.Contains("def"))
                {
                    defVars.Add(child.Name);
                }
                else if (child.Name.Contains("apply plugin:"))
                {
                    applyPlugins.Add(child.Name);
                }
                else if (child.Name.Contains("plugins"))
                {
                    // Any other top-level name containing "plugins" is treated as a plugins block
                    // and filled into the core plugins placeholder.
                    ExtractCorePlugins(child, corePlugins);
                }
            }

            // For a duplicate variable name across ext and def the later value is kept.
            var innerVariables = GenerateVariablesPairs(extVars, defVars);
            // A dependency line with "$" is kept only when its variable name is a key collected
            // from this file's top-level ext or def entries.
            var innerDependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(dependencies, innerVariables);
            // The apply plugin and core plugin lists are passed in the order of this method's
            // parameters, which differs from the Android template.
            newFileContent = ReplaceRootPlaceholders(applyPlugins, corePlugins, innerDependencies, defVars, extVars, newFileContent);
            // Clears inner placeholders that are still there because no buildscript block filled
            // them.
            newFileContent = RemoveInnerPlaceHolders(newFileContent);

            // The generated text replaces the build file in place.
            File.WriteAllText(buildFile, newFileContent);
        }

        private string ExtractBuildScript(GradleNode node, string newFileContent)
        {
            // Eight spaces place buildscript dependencies and ext lines one block deeper than the
            // four-space top level.
            const string tab = "        ";
            var innerDependencies = new List<string>();
            var innerExtVars = new List<string>();
            var innerDefVars = new List<string>();

            foreach (var child in node.Children)
            {
                if (child.Name == "dependencies")
                {
                    ExtractDependencies(child, innerDependencies, tab);
                }
                else if (child.Name.Contains("ext"))
                {
                    ExtractExtVariables(child, innerExtVars, tab);
                }
                else if (child.Name.Contains("def"))
                {
                    // Only four spaces are added here, and GenerateVariablesPairs trims them away
                    // before it builds keys.
                    innerDefVars.Add(DefaultTab + child.Name);
                }
            }

            var innerVariables = GenerateVariablesPairs(innerExtVars, innerDefVars);
            var innerDependenciesCleaned = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(innerDependencies, innerVariables);
            return ReplaceInnerPlaceholders(innerDependenciesCleaned, innerDefVars, innerExtVars, newFileContent);
        }

        /// <summary>
        /// Writes each child line at the current indent. A child with its own children is followed
        /// by "{", its deeper lines, and "}", each on its own line.
        /// </summary>
        private void ExtractDependencies(GradleNode node, ICollection<string> dependencies, string prefix = DefaultTab)
        {
            foreach (var child in node.Children)
            {
                dependencies.Add(prefix + child.Name);

                if (child.Children.Any())
                {
                    dependencies.Add(prefix + "{");
                    ExtractDependencies(child, dependencies, DefaultTab + prefix);
                    dependencies.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// A leaf "ext.x = 1" becomes "x = 1". An ext block writes its children instead, with
        /// braces around any nested block.
        /// </summary>
        private void ExtractExtVariables(GradleNode node, ICollection<string> extVars, string prefix = DefaultTab)
        {
            if (node.Children.Count == 0)
            {
                var name = node.Name.Replace("ext.", string.Empty);
                extVars.Add(prefix + name);
                return;
            }

            foreach (var child in node.Children)
            {
                extVars.Add(prefix + child.Name);

                if (child.Children.Any())
                {
                    extVars.Add(prefix + "{");
                    ExtractExtVariables(child, extVars, DefaultTab + prefix);
                    extVars.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// Writes each plugins entry the same way dependencies are written, so nested blocks keep
        /// their braces and indent.
        /// </summary>
        private void ExtractCorePlugins(GradleNode node, ICollection<string> plugins, string prefix = DefaultTab)
        {
            foreach (var child in node.Children)
            {
                plugins.Add(prefix + child.Name);

                if (child.Children.Any())
                {
                    plugins.Add(prefix + "{");
                    ExtractCorePlugins(child, plugins, DefaultTab + prefix);
                    plugins.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// Pairs are made only from lines with exactly one '='; for a duplicate key the later
        /// value is kept.
        /// </summary>
        private IDictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars, IEnumerable<string> defVars)
        {
            var keyValueVariables = new Dictionary<string, string>();
            const char equalitySign = '=';
            var vars = new List<string>();
            vars.AddRange(extVars);
            vars.AddRange(defVars);

            foreach (var variable in vars)
            {
                var keyValuePair = variable.Split(equalitySign);

                if (keyValuePair.Length == 2)
                {
                    // "def " is removed from the key, so "    def x = 1" gives key "x". This lets
                    // a dependency that uses $x match a def variable.
                    if (keyValuePair[0].Trim().Contains("def "))
                    {
                        keyValuePair[0] = keyValuePair[0].Replace("def ", string.Empty);
                    }

                    keyValueVariables[keyValuePair[0].Trim()] = keyValuePair[1].Trim();
                }
            }

            return keyValueVariables;
        }

        private string Replace(string content, string oldValue, IEnumerable<string> stringsList)
        {
            // All copies of the placeholder are replaced; with no lines the placeholder becomes
            // empty text.
            return content.Replace(oldValue, string.Join('\n', stringsList));
        }

        private string ReplaceRootPlaceholders(IEnumerable<string> applyPlugins, IEnumerable<string> corePlugins, IEnumerable<string> dependencies, IEnumerable<string> defVars, IEnumerable<string> extVars, string newFileContent)
        {
            // These replacements do not interfere with one another, because no placeholder name
            // here is part of another.
            newFileContent = Replace(newFileContent, "@applyPlugin", applyPlugins);
            newFileContent = Replace(newFileContent, "@corePlugins", corePlugins);
            newFileContent = Replace(newFileContent, "@dependencies", dependencies);
            newFileContent = Replace(newFileContent, "@definitions", defVars);
            return Replace(newFileContent, "@variables", extVars);
        }

        private string ReplaceInnerPlaceholders(IEnumerable<string> innerDependencies, IEnumerable<string> innerDefVars, IEnumerable<string> innerExtVars, string newFileContent)
        {
            // Runs as soon as a buildscript block is read, before the root placeholders are
            // filled.
            newFileContent = Replace(newFileContent, "@innerDependencies", innerDependencies);
            newFileContent = Replace(newFileContent, "@innerDefinitions", innerDefVars);
            return Replace(newFileContent, "@innerVariables", innerExtVars);
        }

        private string RemoveInnerPlaceHolders(string newFileContent)
        {
            // Removing each remaining inner placeholder leaves only the surrounding template text.
            newFileContent = newFileContent.Replace("@innerDependencies", string.Empty);
            newFileContent = newFileContent.Replace("@innerDefinitions", string.Empty);
            return newFileContent.Replace("@innerVariables", string.Empty);
        }
    }
}
