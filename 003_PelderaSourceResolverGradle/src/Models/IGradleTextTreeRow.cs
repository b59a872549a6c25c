using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Gradle.Models
{
    /// <summary>
    /// A row of the Gradle dependencies report; Parse turns the whole report into rows.
    /// </summary>
    public interface IGradleTextTreeRow : ITextTreeRow
    {
        DependencyServiceResolutionResult<IGradleTextTreeRow> Parse(string rawOutput, bool ignoreFailedDependencies,
            ICollection<string> excludedScopes = null, ICollection<string> includedScopes = null, ICollection<string> devDependenciesScopes = null,
            ICollection<string> pluginDependenciesScopes = null);
    }
}
