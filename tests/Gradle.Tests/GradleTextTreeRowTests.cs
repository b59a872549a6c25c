using Autofac;
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Gradle.Tests;

/// <summary>
/// The dependencies report as GradleTextTreeRow (from the container) reads it.
/// </summary>
public sealed class GradleTextTreeRowTests : IDisposable
{
    /// <summary>
    /// The raw literal drops the indentation of its closing quotes, so every tree row starts at
    /// column 0. The legend lines at the end are part of the text and must produce no rows.
    /// </summary>
    private const string Report = """

        > Task :dependencies

        ------------------------------------------------------------
        Root project 'shop'
        ------------------------------------------------------------

        annotationProcessor - Annotation processors and their dependencies for source set 'main'.
        \--- org.projectlombok:lombok:1.18.30

        compileClasspath - Compile classpath for source set 'main'.
        +--- com.google.guava:guava:31.1-jre
        |    +--- com.google.guava:failureaccess:1.0.1
        |    \--- com.google.code.findbugs:jsr305:3.0.1 -> 3.0.2
        +--- org.example:ranged:1.+
        +--- org.example:gone:2.0 FAILED
        +--- project :lib
        |    \--- com.google.guava:guava:31.1-jre (*)
        \--- org.example:constrained:1.5 (c)

        implementation - Implementation dependencies for the 'main' feature. (n)
        \--- com.google.guava:guava:31.1-jre (n)

        runtimeOnly - Runtime-only dependencies for the 'main' feature. (n)
        No dependencies

        testCompileClasspath - Compile classpath for source set 'test'.
        \--- junit:junit:4.13.2

        (c) - A dependency constraint, not a dependency. The dependency affected by the constraint occurs elsewhere in the tree.
        (*) - Indicates repeated occurrences of a transitive dependency subtree. Gradle expands transitive dependency subtrees only once per project; repeat occurrences only display the root of the subtree, followed by this annotation.

        (n) - A dependency or dependency configuration that cannot be resolved.
        """;

    private readonly IContainer _container;
    private readonly IGradleTextTreeRow _parser;

    public GradleTextTreeRowTests()
    {
        // xUnit builds a new instance for each test, so each test resolves the parser from its own
        // container, which Dispose releases.
        var builder = new ContainerBuilder();
        builder.RegisterModule<GradleRegistrarModule>();
        _container = builder.Build();
        _parser = _container.Resolve<IGradleTextTreeRow>();
    }

    public void Dispose() => _container.Dispose();

    [Fact]
    public void RowsTakeTheResolvedVersionWithoutMarkersAndSkipRangesAndProjects()
    {
        // True lets the FAILED row through without throwing. Only annotationProcessor is named as
        // a development scope.
        var result = _parser.Parse(Report, true, devDependenciesScopes: new[] { "annotationProcessor" });

        var rows = result.Dependencies.Select(r => (row: r, dependency: r.ToResolvedDependency(false))).ToList();
        var kept = rows.Where(r => !r.row.ShouldBeIgnored).ToList();
        // guava appears three times: as the top row, as the (*) repeat under the project, and as
        // the (n) row of implementation. jsr305 takes 3.0.2, the version on the right of "->".
        Assert.Equal(new[]
        {
            "org.projectlombok:lombok:1.18.30", "com.google.guava:guava:31.1-jre", "com.google.guava:failureaccess:1.0.1",
            "com.google.code.findbugs:jsr305:3.0.2", "org.example:gone:2.0", "com.google.guava:guava:31.1-jre",
            "org.example:constrained:1.5", "com.google.guava:guava:31.1-jre", "junit:junit:4.13.2"
        }, kept.Select(r => r.dependency.Id.Name + ":" + r.dependency.Id.Version));
        // Hierarchy follows the indentation: 4 for a top-level row, 9 for a row one level down.
        Assert.Equal(new[] { 4, 4, 9, 9, 4, 9, 4, 4, 4 }, kept.Select(r => r.row.Hierarchy));
        // The project row stays in the tree, ignored, as the parent of the row below it.
        var project = Assert.Single(rows, r => r.row.ShouldBeIgnored);
        // Index 5 comes after lombok, guava, failureaccess, jsr305 and gone. So the ranged 1.+ row
        // is left out of the rows altogether rather than kept as ignored.
        Assert.Equal((4, 5), (project.row.Hierarchy, rows.IndexOf(project)));
        // The FAILED row is kept and makes the result partial.
        Assert.True(result.IsPartialResult);
        // junit counts as development although only annotationProcessor was named.
        Assert.Equal(new[] { "org.projectlombok:lombok", "junit:junit" },
            kept.Where(r => r.dependency.IsDevelopment).Select(r => r.dependency.Id.Name));
    }

    [Fact]
    public void ScopesChooseTheConfigurationsReadAndFlagPlugins()
    {
        // Excluded comes before included. The names are made distinct, so the repeated guava rows
        // count once.
        string[] Configurations(IGradleTextTreeRow parser, string[] excluded, string[] included) =>
            parser.Parse(Report, true, excluded, included).Dependencies.Select(r => r.ToResolvedDependency(false).Id.Name).Distinct().ToArray();

        Assert.Equal(new[] { "junit:junit" }, Configurations(_parser, null, new[] { "testCompileClasspath" }));
        // An included list wins over the excluded one.
        Assert.Equal(new[] { "junit:junit" }, Configurations(_parser, new[] { "testCompileClasspath" }, new[] { "testCompileClasspath" }));
        Assert.DoesNotContain("junit:junit", Configurations(_parser, new[] { "testCompileClasspath" }, null));

        // ToResolvedDependency gets true here, and only rows of the named plugin scope come out
        // flagged.
        var plugins = _parser.Parse(Report, true, pluginDependenciesScopes: new[] { "annotationProcessor" }).Dependencies
            .Select(r => r.ToResolvedDependency(true)).Where(d => d.IsPluginDependency).Select(d => d.Id.Name);
        Assert.Equal(new[] { "org.projectlombok:lombok" }, plugins);
    }

    [Fact]
    public void AFailedRowThrowsWhenFailuresAreNotTolerated()
    {
        // The message joins group, name and version with spaces.
        var exception = Assert.Throws<PrivateArtifactoryInaccessibleException>(() => _parser.Parse(Report, false));

        Assert.Equal("Gradle failed to resolve org.example gone 2.0", exception.Message);
        // With " FAILED" removed, the same text parses under false without throwing, and the
        // result is whole.
        Assert.False(_parser.Parse(Report.Replace(" FAILED", string.Empty), false).IsPartialResult);
    }
}
