/*
 * Helps the fallback templates with variable references in Gradle text. CleanBrackets turns "${x}"
 * into "$x" before parsing. RemoveDependenciesWithUndefinedVariables keeps lines with no "$", adds
 * after them only the lines whose variable is a known key, and removes commas from both ends of
 * the last line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates
{
    public sealed class DependenciesCleaner : IDependenciesCleaner
    {
        /// <summary>
        /// Captures the text after "$" up to the next quote or closing brace; for a line ending in
        /// "a:b:$x\"" it captures "x".
        /// </summary>
        private const string DependencyVariablePattern = @"\$\{?(?<var>(.*?)+)[\'\""\}]";
        private const string DependencyVariableWithBracketsPattern = @"\$\{(?<var>(.*?)+)\}";

        public IEnumerable<string> RemoveDependenciesWithUndefinedVariables(IEnumerable<string> dependencies, IDictionary<string, string> variables)
        {
            // Lines with variables are added after the plain lines, so the kept lines may not keep
            // their original order.
            var dependenciesWithVariables = dependencies.Where(l => l.Contains("$")).ToList();
            var finalDependencies = dependencies.Where(l => !l.Contains("$")).ToList();

            foreach (var dependency in dependenciesWithVariables)
            {
                var group = Regex.Match(dependency, DependencyVariablePattern).Groups["var"];
                var variable = group.Success ? group.Value : string.Empty;

                if (variables.ContainsKey(variable))
                {
                    finalDependencies.Add(dependency);
                }
            }

            // Trim(',') removes commas from both ends of the final line only; other lines keep
            // theirs.
            if (finalDependencies.Count > 0)
            {
                var lastDependenceIndex = finalDependencies.Count - 1;
                finalDependencies[lastDependenceIndex] = finalDependencies[lastDependenceIndex].Trim(',');
            }

            return finalDependencies;
        }

        public string CleanBrackets(string fileContent)
        {
            // Only braces inside a matched ${...} span are removed; every other brace in the file
            // stays.
            return Regex.Replace(fileContent, DependencyVariableWithBracketsPattern, m => RemoveBrackets(m.Value));
        }

        private string RemoveBrackets(string text)
        {
            var brackets = new[] { '{', '}' };

            foreach (var bracket in brackets)
            {
                text = text.Replace(bracket.ToString(), string.Empty);
            }

            return text;
        }
    }
}
