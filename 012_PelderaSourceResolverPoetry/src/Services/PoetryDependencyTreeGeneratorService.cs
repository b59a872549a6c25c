/*
 * Combines three Poetry commands into versioned tree rows: the full tree, the full version list,
 * and the version list without development packages. Any nonzero exit aborts with an exception.
 * Tree rows are matched by exact name against the full version list; a matched row takes that
 * version and is marked as development when its name is missing from the production list. Rows
 * with no version match are dropped.
 */
using System.Collections.ObjectModel;
using Autofac.Core;
using CleanArchitecture.Attributes;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Poetry.Models;

namespace Peldera.SourceResolver.Poetry.Services;

[UseCase]
public sealed class PoetryDependencyTreeGeneratorService : IPoetryDependencyTreeGeneratorService
{
    private readonly IPoetryCommandExecutorService _poetryCommandExecutor;
    private readonly IPoetryDependenciesVersionsParserService _poetryDependenciesVersionsParser;

    public PoetryDependencyTreeGeneratorService(
        IPoetryCommandExecutorService poetryCommandExecutor,
        IPoetryDependenciesVersionsParserService poetryDependenciesVersionsParser)
    {
        _poetryCommandExecutor = poetryCommandExecutor;
        _poetryDependenciesVersionsParser = poetryDependenciesVersionsParser;
    }

    public async Task<IReadOnlyCollection<PoetryTextTreeRow>> GenerateDependencyTree(string workingDirectory)
    {
        // The three commands run one after another, and all of them finish before any exit code is
        // checked.
        var commandResultAllDependenciesTree = 
            await _poetryCommandExecutor.GenerateDependencyTree(workingDirectory);
        var commandResultAllDependenciesVersions =
            await _poetryCommandExecutor.GenerateDependenciesVersions(workingDirectory);
        var commandResultProdDependenciesVersions =
            await _poetryCommandExecutor.GenerateDependenciesVersions(workingDirectory, dev: false);

        if (commandResultAllDependenciesTree.ExitCode != 0 || 
            commandResultAllDependenciesVersions.ExitCode != 0 ||
            commandResultProdDependenciesVersions.ExitCode != 0)
        {
            throw new DependencyResolutionException("Poetry dependency tree generator fail to execute command to show dependencies");
        }

        var allDependenciesWithVersions = _poetryDependenciesVersionsParser.ParseDependenciesVersions(commandResultAllDependenciesVersions.Output);
        var prodDependenciesWithVersions = _poetryDependenciesVersionsParser.ParseDependenciesVersions(commandResultProdDependenciesVersions.Output);

        var outputLines = commandResultAllDependenciesTree.Output;

        var dependencies = PoetryTextTreeRow.Parse(outputLines);

        var processedDependencies = new List<PoetryTextTreeRow>();
        
        foreach (var dependency in dependencies)
        {
            // A package that appears at several depths gets the same version on every row, since
            // the lookup uses the name alone.
            if (allDependenciesWithVersions.ContainsKey(dependency.Name))
            {
                dependency.Version = allDependenciesWithVersions[dependency.Name];
                // Example: with all versions {requests: 2.28.1, pytest: 7.0} and production
                // {requests: 2.28.1}, a pytest row gets 7.0 and Development true, and a requests
                // row gets 2.28.1 and false.
                dependency.Development = prodDependenciesWithVersions.ContainsKey(dependency.Name) is false;
                processedDependencies.Add(dependency);
            }
        }

        return new ReadOnlyCollection<PoetryTextTreeRow>(processedDependencies);
    }
}
