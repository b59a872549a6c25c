/*
 * Parses the columns of poetry show output into a name-to-version map, skipping a leading
 * virtualenv-creation line.
 */
using CleanArchitecture.Attributes;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Poetry.Services;

[UseCase]
public sealed class PoetryDependenciesVersionsParserService : IPoetryDependenciesVersionsParserService
{
    private const string PoetryVirtualEnvCreationMessage = "Creating virtualenv ";

    public IDictionary<string, string> ParseDependenciesVersions(string dependencies)
    {
        var dependenciesDictionary = new Dictionary<string, string>();

        var outputLines = dependencies.Split(new[]{"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
        if (outputLines.Length > 0 && outputLines[0].StartsWith(PoetryVirtualEnvCreationMessage))
        {
            outputLines = outputLines[1..];
        }

        foreach (var outputLine in outputLines)
        {
            // Runs of whitespace are collapsed so column padding splits cleanly: "requests
            // 2.28.1  Python HTTP" becomes the tokens requests, 2.28.1, Python and HTTP.
            var clearOutput = Regex.Replace(outputLine, @"\s+", " ");
            var splittedDependency = clearOutput.Split(' ');
            // Lines with fewer than two tokens are skipped.
            if (splittedDependency.Length >= 2)
            {
                var dependencyName = splittedDependency[0];
                var dependencyVersion = splittedDependency[1];
                // When the second column is the (!) marker, the version is taken from the third
                // token, e.g. "foo (!) 1.0.0" gives 1.0.0.
                if (dependencyVersion == "(!)")
                { 
                    dependencyVersion = splittedDependency[2];
                }
                // The dictionary uses the default case-sensitive comparer, and Add throws if the
                // same name appears twice.
                dependenciesDictionary.Add(dependencyName, dependencyVersion);
            }
        }

        return dependenciesDictionary;
    }
}
