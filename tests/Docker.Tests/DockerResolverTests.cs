/*
 * Runs the Docker container resolver against a registry replacement. The registry is created for
 * each test instance and disposed in Dispose before the base class. StartScan puts the registry's
 * address, and any extra variables, in the scan's environment. Resolve then follows the scan's own
 * path: the analyzer over every file in the project, then the container resolver that the
 * resulting options name. The remaining tests call the image resolver client or the analyzer
 * directly, or check which log handler is registered depending on the BucketName variable.
 */
using Autofac;
using ImageResolver.Tests;
using Peldera.SourceResolver.Docker;
using Peldera.SourceResolver.Docker.ImageResolver;
using Peldera.SourceResolver.Docker.ImageResolver.LogHandler;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Docker.Tests;

/// <summary>
/// Samples/Dockerfiles: app/Dockerfile builds on debian (tag from an ARG default) and runs on alpine;
/// web/Dockerfile runs on rockylinux. The scan joins the Docker part as DockerRegistrarModule on top of
/// the foundation registrars; the container resolver runs ImageResolverCli (copied beside the test
/// host), which fetches the layers from the registry replacement of stubs/registry serving the test
/// images of tests/ImageResolver.Tests.
/// </summary>
public sealed class DockerResolverTests : ResolverTestBase<DockerRegistrarModule>
{
    /// <summary>
    /// A new registry for each test, since xUnit builds the class once per test; it is disposed in
    /// Dispose.
    /// </summary>
    private readonly RegistryReplacement _registry = new(TestEnvironment.Images);

    public DockerResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "Docker.Tests", "Samples", "Dockerfiles"))
    {
    }

    public override void Dispose()
    {
        // The registry is disposed before the base class, while the scan it serves still exists.
        _registry.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task ResolvesTheStagesLayersAndPackagesOfEachDockerfile()
    {
        StartScan(new ScanArguments());

        var result = await Resolve();

        // Files are sorted, so app comes before web. The unnamed alpine stage leaves an empty
        // name, hence the two spaces, and Distribution reports the release found in the image
        // (alpine:3.18.4, rocky:9.2) rather than the tag.
        Assert.Equal(new[] { "app/Dockerfile debian:12 build debian:12", "app/Dockerfile alpine:3.18  alpine:3.18.4", "web/Dockerfile rockylinux:9  rocky:9.2" },
            result.ImagePaths.SelectMany(image => image.Stages.Select(stage =>
                $"{image.Path} {stage.ImageName}:{stage.ImageTag} {stage.Name} {stage.Distribution}")));
        var stages = result.ImagePaths.SelectMany(image => image.Stages).ToList();
        // Layers is keyed by layer id, and each stage's LayerId leads to its top layer.
        var debianTop = result.Layers[stages[0].LayerId];
        Assert.Equal(new[] { "base-files 12.4+deb12u5", "curl 7.88.1-10+deb12u5", "libc6 2.36-9+deb12u4", "zlib1g 1:1.2.13.dfsg-1" }, Packages(debianTop));
        // The parent of the debian top layer has an empty parent id, so that image has two layers.
        Assert.Equal("", result.Layers[debianTop.ParentLayerId].ParentLayerId);
        Assert.Equal(new[] { "busybox 1.36.1-r5", "musl 1.2.4-r2", "zlib 1.2.13-r1" }, Packages(result.Layers[stages[1].LayerId]));
        Assert.Equal(new[] { "openssl-libs 1:3.0.7-16.el9", "tzdata 2023c-1.el9", "zlib 1.2.11-40.el9" }, Packages(result.Layers[stages[2].LayerId]));
    }

    [Fact]
    public async Task TheScansImagesReplaceTheDockerfilesResult()
    {
        // With an image list and DockerStandIn placed first on PATH, the result holds just that
        // image, and the Dockerfiles' stages are absent.
        StartScan(new ScanArguments { ImageScanList = new List<string> { "alpine:3.18" } },
            ("PATH", TestEnvironment.DockerStandIn + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")),
            ("DOCKER_STUB_IMAGES", TestEnvironment.Images));

        var result = await Resolve();

        var image = Assert.Single(result.ImagePaths);
        Assert.Equal("alpine:3.18", image.Path);
        Assert.Equal(new[] { "busybox 1.36.1-r5", "musl 1.2.4-r2", "zlib 1.2.13-r1" }, Packages(result.Layers[Assert.Single(image.Stages).LayerId]));
    }

    [Fact]
    public async Task SettingsFilesGiveTheBuildArguments()
    {
        var project = Path.Combine(_project, "with-settings");
        // The test data is copied into a subfolder of the project, so the sample files stay beside
        // it untouched.
        TestEnvironment.CopyFolder(Path.Combine(TestEnvironment.TestData, "dockerfiles"), project);
        StartScan(new ScanArguments());

        // The settings file's values act as build arguments; here they lead the web Dockerfile to
        // centos:7.
        var result = await _scope.Resolve<IImageResolverClient>().ResolveDockerFiles(project,
            "scan-1", "tenant-1", new[] { "web/Dockerfile" }, new[] { "build-args.env" });

        var stage = Assert.Single(Assert.Single(result.ImagePaths).Stages);
        Assert.Equal("centos:7 centos:7", $"{stage.ImageName}:{stage.ImageTag} {stage.Distribution}");
    }

    [Fact]
    public async Task OnlyAContainerScanPicksTheDockerfiles()
    {
        var analyzer = Analyzer<DockerResolveOptionsAnalyzer>();
        var files = new[] { "web/index.html", "web/Dockerfile", "app/Dockerfile.dev" };

        // index.html is ignored, while both Dockerfile and Dockerfile.dev count as container
        // files.
        var configuration = await analyzer.GenerateResolveOptions(files, _project, new ScanArguments());
        var disabled = await analyzer.GenerateResolveOptions(files, _project, new ScanArguments { EnableContainerScan = false });

        // All the container files are gathered under a single entry keyed by web/Dockerfile.
        var (manifest, options) = Assert.Single(configuration.FileResolveConfigurations);
        Assert.Equal("web/Dockerfile", manifest);
        Assert.Equal(new[] { "web/Dockerfile", "app/Dockerfile.dev" }, ((DockerResolveOptions)options).ContainerFiles);
        // With EnableContainerScan false, no file gets options.
        Assert.Empty(disabled.FileResolveConfigurations);
    }

    [Fact]
    public void TheCliLogsGoToS3OnlyWhenABucketIsConfigured()
    {
        Environment.SetEnvironmentVariable("BucketName", "scan-logs");
        try
        {
            // A new scope registers the module again with BucketName set, so the registration
            // reflects the variable.
            using var configured = _container.BeginLifetimeScope(builder => builder.RegisterModule<DockerRegistrarModule>());
            Assert.True(configured.ComponentRegistry.TryGetRegistration(new Autofac.Core.TypedService(typeof(IImageResolverLogHandler)), out var registration));
            // LimitType shows that the registered handler is the S3 decorator.
            Assert.Equal(typeof(ImageResolverS3LogDecorator), registration.Activator.LimitType);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BucketName", null);
        }

        // The shared scope was built without BucketName, so it gives the plain handler.
        Assert.IsType<ImageResolverLogHandler>(_scope.Resolve<IImageResolverLogHandler>());
    }

    /// <summary>
    /// Makes the sample the scan's project. The registry's address reaches the CLI through the scan's
    /// environment variables, as do the given ones.
    /// </summary>
    private void StartScan(ScanArguments scanArguments, params (string Name, string Value)[] environment)
    {
        // A new ScanId each time, since some tests start more than one scan.
        scanArguments.ScanId = Guid.NewGuid();
        scanArguments.TenantId = "tenant-1";
        // The registry's address serves both as the auth URL and as the registry URL.
        scanArguments.EnvironmentVariables = new Dictionary<string, string>
        {
            ["DockerhubAuthUrl"] = _registry.Url, ["DockerhubRegistryUrl"] = _registry.Url,
        };
        // Given pairs are added after the registry addresses and override any with the same name.
        foreach (var (name, value) in environment)
        {
            scanArguments.EnvironmentVariables[name] = value;
        }

        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    /// <summary>
    /// The scan's way: the analyzer's options for the sample's files, then the container resolver
    /// that the options name.
    /// </summary>
    private async Task<ContainerResolutionResult> Resolve()
    {
        // Relative paths are sorted, so the analyzer sees the files, and the stages come out, in
        // the same order on every run.
        var files = Directory.EnumerateFiles(_project, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(_project, file)).Order().ToList();
        var configuration = await Analyzer<DockerResolveOptionsAnalyzer>()
            .GenerateResolveOptions(files, _project, CurrentScanArguments);
        var options = Assert.Single(configuration.FileResolveConfigurations).Value;

        // The resolver is looked up by the name held in options.DependencyResolver.
        return await _scope.ResolveNamed<IContainerResolver>(options.DependencyResolver).ResolveContainers(_project, options);
    }

    /// <summary>
    /// Packages are given as "name version" and sorted, so the comparisons do not depend on the
    /// order in the layer.
    /// </summary>
    private static IEnumerable<string> Packages(ContainerLayer layer) =>
        layer.Packages.Select(package => $"{package.Name} {package.Version}").Order().ToList();
}
