/*
 * Turns the text of a Poetry dependency tree listing into flat rows, each holding a package name
 * and a depth, and converts a filled row into the shared resolved-dependency models. Parse drops a
 * leading virtualenv-creation line, then treats each remaining line as root or child depending on
 * where a branch marker appears. Version and Development are not set here; the tree generator
 * service fills them in afterwards.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Poetry.Models;

public sealed class PoetryTextTreeRow : ITextTreeRow
{
    private const string PoetryDependencyTreeDependencyPrefix = "|-- ";
    /// <summary>
    /// Both markers are four characters long, and GetChildDependency relies on that when it skips
    /// past either one using the first marker's length.
    /// </summary>
    private const string PoetryDependencyTreeLastDependencyPrefix = "`-- ";
    private const string PoetryVirtualEnvCreationMessage = "Creating virtualenv ";


    public bool ShouldBeIgnored { get; set; }
    public int Hierarchy { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public bool Development { get; set; }
    
    public ResolvedDependencyV1 ToResolvedDependency(bool isDirect)
    {
        return new ResolvedDependencyV1(Name, Version, isDirect, Development, ResolvingModuleType.PoetryDependencyResolver);
    }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
    {
        // A new Guid is drawn on each call, so converting the same row twice yields two different
        // identifiers.
        return new ResolvedDependencyV2(Guid.NewGuid(), Name, Version, isDirect, Development, ResolvingModuleType.PoetryDependencyResolver);
    }

    public static IReadOnlyCollection<PoetryTextTreeRow> Parse(string rawOutput)
    {
        var lines = rawOutput.Split(new[]{"\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length > 0 && lines[0].StartsWith(PoetryVirtualEnvCreationMessage))
        {
            lines = lines[1..];
        }

        return lines
            .Select(ParseLine)
            .ToList();
    }

    private static PoetryTextTreeRow ParseLine(string outputLine)
    {
        var hierarchyLevel = GetHierarchyLevel(outputLine);   
        if (hierarchyLevel != -1)
        {
            return GetChildDependency(outputLine, hierarchyLevel);
        }
        return GetRootDependency(outputLine);
    }

    private static int GetHierarchyLevel(string outputLine)
    {
        // Returns the column of whichever marker is found, or -1 when neither occurs, which
        // ParseLine takes to mean a top-level package.
        return Math.Max(
             outputLine.IndexOf(PoetryDependencyTreeDependencyPrefix, StringComparison.Ordinal),
            outputLine.IndexOf(PoetryDependencyTreeLastDependencyPrefix, StringComparison.Ordinal));
    }

    private static PoetryTextTreeRow GetRootDependency(string outputLine)
    {
        var dependency = outputLine.Split(" ");
        return new PoetryTextTreeRow { Name = dependency[0], Hierarchy = 0};
    }

    private static PoetryTextTreeRow GetChildDependency(string outputLine, int hierarchy)
    {
        // The name is the first space-separated token after the marker, e.g. "|-- requests 2.28.1"
        // gives "requests".
        var dependency = outputLine[(hierarchy + PoetryDependencyTreeDependencyPrefix.Length)..].Split(" ");
        return new PoetryTextTreeRow
        {
            Name = dependency[0],
            Hierarchy = hierarchy == 1 ? hierarchy : hierarchy / 4 + 1
        }; 
    }
}
