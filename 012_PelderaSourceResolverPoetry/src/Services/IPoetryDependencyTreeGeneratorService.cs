/*
 * Produces the versioned Poetry tree rows for a project folder.
 */
using Peldera.SourceResolver.Poetry.Models;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryDependencyTreeGeneratorService
{
    Task<IReadOnlyCollection<PoetryTextTreeRow>> GenerateDependencyTree(string workingDirectory);
}
