/*
 * Feeds one fixed list of indented rows to both text-tree resolvers and checks the parent and
 * child links each one builds. The V1 test calls the static resolver directly and keys its
 * dependencies by name. The V2 test builds its own foundation container, sets the manifest name on
 * the resolution service first, and then walks the path tree that comes back. Both trees must
 * leave out the ignored "project" row and must give its level-2 row g no parent.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Xunit;

namespace SourceResolverFoundation.Tests;

/// <summary>
/// The rows of a tree as a package manager prints it:
/// <code>
/// a        (1)
///   b      (2)
///     c    (3)
///   d      (2)
/// e        (1)
/// project  (1, ignored)
///   g      (2)
/// </code>
/// </summary>
public sealed class TextTreeResolverTests
{
    /// <summary>
    /// Every row gets version "1.0" and the Maven module type, so only the name, the level and the
    /// ignore flag differ from row to row.
    /// </summary>
    private sealed class Row : ITextTreeRow
    {
        public string Name { get; init; }
        public bool ShouldBeIgnored { get; set; }
        public int Hierarchy { get; set; }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) =>
            new(Name, "1.0", isDirect, false, ResolvingModuleType.Maven, false, false);

        /// <summary>
        /// Each call draws a new Guid as the node id, so the V2 test maps ids back to names through
        /// result.Dependencies.
        /// </summary>
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            new(Guid.NewGuid(), Name, "1.0", isDirect, false, ResolvingModuleType.Maven, false, false);
    }

    /// <summary>
    /// Order matters: a row's parent is found by reading upward. g comes right after the ignored
    /// project row, so the nearest shallower row above g is a row that is dropped.
    /// </summary>
    private static readonly Row[] Rows =
    {
        new() { Name = "a", Hierarchy = 1 },
        new() { Name = "b", Hierarchy = 2 },
        new() { Name = "c", Hierarchy = 3 },
        new() { Name = "d", Hierarchy = 2 },
        new() { Name = "e", Hierarchy = 1 },
        new() { Name = "project", Hierarchy = 1, ShouldBeIgnored = true },
        new() { Name = "g", Hierarchy = 2 },
    };

    [Fact]
    public void V1LinksEachRowToTheNearestShallowerRowAbove()
    {
        // ToDictionary throws on a repeated name, so this also requires one dependency per kept
        // row.
        var dependencies = TextTreeDependencyResolver<Row>.ResolveTreeDependencies(Rows).ToDictionary(d => d.Id.Name);

        string[] Children(string name) => dependencies[name].Children.Select(c => c.Name).ToArray();
        Assert.Equal(new[] { "a", "b", "c", "d", "e", "g" }, dependencies.Keys);
        // g is resolved but is not direct, even though it has no parent.
        Assert.Equal(new[] { "a", "e" }, dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name));
        Assert.Equal(new[] { "b", "d" }, Children("a"));
        Assert.Equal(new[] { "c" }, Children("b"));
        Assert.Empty(Children("d"));
        Assert.Empty(Children("e"));
        // The child entry is the same Id that c carries as its own dependency.
        Assert.Equal(dependencies["c"].Id, dependencies["b"].Children.Single());
        Assert.DoesNotContain(dependencies.Values, d => d.Children.Any(c => c.Name == "g"));
    }

    [Fact]
    public void V2BuildsTheSamePathsInTheRegisteredTreeBuilder()
    {
        // This container belongs to this test alone and is disposed when the test ends.
        using var container = FoundationContainer.Build();
        var service = container.Resolve<IDependencyResolutionService>();
        // The manifest name set here comes back as the result's PackageManagerFile.
        service.SetPackageManagerFile("pom.xml");

        var result = (DependencyResolutionResultV2)TextTreeDependencyResolverV2<Row>.ResolveTreeDependencies(Rows, service);

        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        Assert.Equal("pom.xml", result.PackageManagerFile);
        // Only a and e are roots of the path tree, so g is not a root here either. The names are
        // sorted because the order of the path keys is not checked.
        Assert.Equal(new[] { "a", "e" }, result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        var a = result.DependenciesPath.Single(p => Name(p.Key) == "a").Value;
        Assert.Equal(new[] { "b", "d" }, a.Children.Keys.Select(Name).OrderBy(n => n));
        var b = a.Children.Single(p => Name(p.Key) == "b").Value;
        Assert.Equal(new[] { "c" }, b.Children.Keys.Select(Name));
        Assert.Empty(result.DependenciesPath.Single(p => Name(p.Key) == "e").Value.Children);
        Assert.DoesNotContain(result.Dependencies, d => d.Id.Name == "project");
    }
}
