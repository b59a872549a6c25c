/*
 * Turns poetry show output into a map from package name to version.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryDependenciesVersionsParserService
{
	IDictionary<string, string> ParseDependenciesVersions(string dependenciesVersions);
}
