/*
 * Rewrites the root build.gradle and each listed module's build file from an embedded Android
 * template. The root is generated from the content passed in. Each module's build file is located
 * on disk, read and sent through the same generation. Generation strips braces from ${...}
 * references and parses the text into a GradleNode tree. It then sorts the top-level entries into
 * dependencies, ext and def variables, apply plugin lines and plugins blocks, drops dependencies
 * that use undefined variables, fills the template placeholders and overwrites the file.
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
    public sealed class AndroidTemplate : IFallbackTemplate
    {
        private const string DefaultTab = "    ";
        private readonly IGradleParserService _parserService;
        private readonly IDependenciesCleaner _dependenciesCleaner;
        private readonly IGradleSettingsFileReader _settingsFileReader;

        public AndroidTemplate(IGradleParserService parserService, IDependenciesCleaner dependenciesCleaner, IGradleSettingsFileReader settingsFileReader)
        {
            _parserService = parserService;
            _dependenciesCleaner = dependenciesCleaner;
            _settingsFileReader = settingsFileReader;
        }

        public void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules)
        {
            // The root file is generated from the content argument, not from what is on disk, and
            // that file is then overwritten.
            var buildFile = Path.Combine(workingDirectory, Constants.ManifestFileName);
            GenerateFallbackTemplate(buildFile, fileContent);

            foreach (var module in modules)
            {
                var filePaths = new List<string> { workingDirectory };
                // A colon-separated module path becomes nested folders; for "app:core" the file is
                // workingDirectory/app/core/build.gradle.
                filePaths.AddRange(module.Split(':'));
                filePaths.Add(Constants.ManifestFileName);
                buildFile = Path.Combine(filePaths.ToArray());

                // When no build.gradle exists in the module folder, the build file name that
                // settings.gradle gives for the module is used in the same folder.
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
            var lines = File.ReadAllLines(buildFile);
            // ReadAllLines removes the line endings, so joining with '\n' hands the parser text
            // with LF endings only.
            return string.Join('\n', lines);
        }

        private string ReadAndroidFallbackTemplate()
        {
            // The template is an embedded resource located through NamespaceProvider, and it is
            // read fresh for every generated file.
            using var stream = new EmbeddedResourceKey<NamespaceProvider>("Resources.AndroidTemplate.gradle").OpenResourceStream();
            using var reader = new StreamReader(stream);

            return reader.ReadToEnd();
        }

        private void GenerateFallbackTemplate(string buildFile, string fileContent)
        {
            // Braces are removed from ${...} references first; otherwise the parser would treat
            // "${x}" as opening and closing a block.
            fileContent = _dependenciesCleaner.CleanBrackets(fileContent);
            var gradleRootNode = _parserService.Parse(fileContent);

            var dependencies = new List<string>();
            var extVars = new List<string>();
            var defVars = new List<string>();
            var applyPlugins = new List<string>();
            var plugins = new List<string>();

            // Each file starts from its own copy of the template, so placeholders filled for one
            // file never carry over into the next.
            var newFileContent = ReadAndroidFallbackTemplate();

            // A top-level child whose name contains "ext", other than an apply plugin line, is
            // taken as variables before the "def" check runs, so a name containing both goes to
            // the ext list.
            foreach (var child in gradleRootNode.Children)
            {
                // A buildscript block fills the inner placeholders at once. A later buildscript
                // block finds none left, so only the first one reaches the output.
                switch (child.Name)
                {
                    case "buildscript":
                        newFileContent = ExtractBuildScript(child, newFileContent);
                        continue;
                    case "dependencies":
                        ExtractDependencies(child, dependencies);
                        continue;
                    default:
                        if (child.Name.Contains("ext") && !child.Name.Contains("apply plugin:"))
                        {
                            ExtractExtVariables(child, extVars);
                            continue;
                        }

                        break;
                }

                // These checks run in this order, so an apply plugin line that also contains "def"
                // goes to the definitions list. A top-level entry that matches no check is left
                // out of the output.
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
                    ExtractPlugins(child, plugins);
                }
            }

            // Keys come from both lists; for a duplicate key the later value is kept.
            var innerVariables = GenerateVariablesPairs(extVars, defVars);
            // Dependency lines that use a variable survive only if that variable is defined by
            // this file's own top-level ext or def entries.
            var innerDependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(dependencies, innerVariables);
            newFileContent = ReplaceRootPlaceholders(plugins, applyPlugins, innerDependencies, defVars, extVars, newFileContent);
            // If the file had no buildscript block, the inner placeholders are still present and
            // are cleared here so they do not reach the output.
            newFileContent = RemoveInnerPlaceHolders(newFileContent);

            File.WriteAllText(buildFile, newFileContent);
        }

        private string ExtractBuildScript(GradleNode node, string newFileContent)
        {
            // Buildscript dependencies and ext variables are indented eight spaces because they
            // sit one block deeper in the template.
            const string tab = "        ";
            var innerDependencies = new List<string>();
            var innerExtVars = new List<string>();
            var innerDefVars = new List<string>();

            foreach (var child in node.Children)
            {
                if (child.Name == "dependencies")
                {
                    // The name must equal "dependencies" exactly, and that test comes first, so
                    // such a block is never read as ext or def.
                    ExtractDependencies(child, innerDependencies, tab);
                }
                else if (child.Name.Contains("ext"))
                {
                    ExtractExtVariables(child, innerExtVars, tab);
                }
                else if (child.Name.Contains("def"))
                {
                    // Def lines inside buildscript are indented four spaces, not the eight used
                    // for dependencies and ext variables.
                    innerDefVars.Add(DefaultTab + child.Name);
                }
            }

            var innerVariables = GenerateVariablesPairs(innerExtVars, innerDefVars);
            var innerDependenciesCleaned = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(innerDependencies, innerVariables);
            return ReplaceInnerPlaceholders(innerDependenciesCleaned, innerDefVars, innerExtVars, newFileContent);
        }

        /// <summary>
        /// Nested blocks are written back with braces on their own lines, one tab deeper. Example:
        /// "implementation x" with child "exclude y" gives "    implementation x", "    {", "
        /// exclude y", "    }".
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
        /// A leaf such as "ext.x = 1" loses every "ext." and becomes "x = 1". For a block such as
        /// "ext { x = 1 }", its children are written instead, and nested blocks get braces as
        /// dependencies do.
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
        /// Copies each entry of a plugins block line by line, with braces around nested blocks in
        /// the same way.
        /// </summary>
        private void ExtractPlugins(GradleNode node, ICollection<string> plugins, string prefix = DefaultTab)
        {
            foreach (var child in node.Children)
            {
                plugins.Add(prefix + child.Name);

                if (child.Children.Any())
                {
                    plugins.Add(prefix + "{");
                    ExtractPlugins(child, plugins, DefaultTab + prefix);
                    plugins.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// Only lines with exactly one '=' make a pair, and both key and value are trimmed, so "
        /// x = 1" gives key "x" and value "1". Brace lines and lines without '=' are skipped. A def
        /// line keeps "def " in its key: "def x = 1" gives key "def x".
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
                    keyValueVariables[keyValuePair[0].Trim()] = keyValuePair[1].Trim();
                }
            }

            return keyValueVariables;
        }

        private string Replace(string content, string oldValue, IEnumerable<string> stringsList)
        {
            // Every occurrence of the placeholder is replaced with the lines joined by '\n'; an
            // empty list simply removes the placeholder.
            return content.Replace(oldValue, string.Join('\n', stringsList));
        }

        private string ReplaceRootPlaceholders(IEnumerable<string> plugins, IEnumerable<string> applyPlugins, IEnumerable<string> dependencies, IEnumerable<string> defVars, IEnumerable<string> extVars, string newFileContent)
        {
            // No placeholder name here is contained in another name or in an inner placeholder
            // name, so the order of these replacements does not change the result.
            newFileContent = Replace(newFileContent, "@plugins", plugins);
            newFileContent = Replace(newFileContent, "@applyPlugin", applyPlugins);
            newFileContent = Replace(newFileContent, "@dependencies", dependencies);
            newFileContent = Replace(newFileContent, "@definitions", defVars);
            return Replace(newFileContent, "@variables", extVars);
        }

        private string ReplaceInnerPlaceholders(IEnumerable<string> innerDependencies, IEnumerable<string> innerDefVars, IEnumerable<string> innerExtVars, string newFileContent)
        {
            // This runs while the top-level entries are still being read, before any root
            // placeholder is filled.
            newFileContent = Replace(newFileContent, "@innerDependencies", innerDependencies);
            newFileContent = Replace(newFileContent, "@innerDefinitions", innerDefVars);
            return Replace(newFileContent, "@innerVariables", innerExtVars);
        }

        private string RemoveInnerPlaceHolders(string newFileContent)
        {
            newFileContent = newFileContent.Replace("@innerDependencies", string.Empty);
            newFileContent = newFileContent.Replace("@innerDefinitions", string.Empty);
            return newFileContent.Replace("@innerVariables", string.Empty);
        }
    }
}
