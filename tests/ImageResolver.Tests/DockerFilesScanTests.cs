/*
 * Runs the docker-files-scan resolver from the container the CLI builds on two Dockerfiles copied
 * into a fresh folder, with both registry URLs pointed at a local registry replacement that serves
 * the test images. The stages of both files are flattened and checked for image, tag, alias and
 * distribution. Each stage's packages are then gathered by walking its layer chain through the
 * result's layer map.
 */
using Autofac;
using BusinessLogic;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Xunit;

namespace ImageResolver.Tests;

/// <summary>
/// The docker-files-scan job through the CLI's container, against the registry replacement.
/// </summary>
public class DockerFilesScanTests : IDisposable
{
    private readonly string _basePath = TestEnvironment.NewTempFolder();

    public void Dispose()
    {
        // These variables are process-wide, so they are cleared here for the tests that run after
        // this one.
        Environment.SetEnvironmentVariable("DockerhubAuthUrl", null);
        Environment.SetEnvironmentVariable("DockerhubRegistryUrl", null);
        Directory.Delete(_basePath, true);
    }

    [Fact]
    public async Task ResolvesTheImageTagDistributionAndPackagesOfEachStage()
    {
        using var registry = new RegistryReplacement(TestEnvironment.Images);
        Environment.SetEnvironmentVariable("DockerhubAuthUrl", registry.Url);
        Environment.SetEnvironmentVariable("DockerhubRegistryUrl", registry.Url);
        TestEnvironment.CopyFolder(Path.Combine(TestEnvironment.TestData, "dockerfiles"), _basePath);
        using var container = TestEnvironment.BuildContainer();

        var result = await container.Resolve<IImageResolver>().ResolveDockerFilesAsync(_basePath,
            new[] { "app/Dockerfile", "web/Dockerfile" }, new[] { "build-args.env" }, null);

        var stages = result.ImagePaths.SelectMany(image => image.Stages).ToList();
        // The alpine and centos stages have no alias, so their strings hold two spaces;
        // app/Dockerfile gives the debian and alpine stages and web/Dockerfile gives the centos
        // one.
        Assert.Equal(
            new[] { "debian:12 build debian:12", "alpine:3.18  alpine:3.18.4", "centos:7  centos:7" },
            stages.Select(stage => $"{stage.ImageName}:{stage.ImageTag} {stage.Name} {stage.Distribution}"));
        Assert.Equal(new[] { "app/Dockerfile", "app/Dockerfile", "web/Dockerfile" },
            result.ImagePaths.SelectMany(image => image.Stages.Select(_ => image.Path)));
        Assert.Contains("curl 7.88.1-10+deb12u5", PackagesOf(result, stages[0]));
        // The stage points at its top layer, which the manifest lists first, chained to the base layer.
        var debianTop = result.Layers[stages[0].LayerId];
        Assert.Contains(debianTop.Packages, package => package.Name == "curl");
        // An empty parent id marks the base layer, so the debian chain is exactly two layers long.
        Assert.Equal("", result.Layers[debianTop.ParentLayerId].ParentLayerId);
        Assert.Contains("libc6 2.36-9+deb12u4", PackagesOf(result, stages[0]));
        Assert.Equal(new[] { "busybox 1.36.1-r5", "musl 1.2.4-r2", "zlib 1.2.13-r1" }, PackagesOf(result, stages[1]));
        Assert.Equal(new[] { "openssl-libs 1:3.0.7-16.el9", "tzdata 2023c-1.el9", "zlib 1.2.11-40.el9" },
            PackagesOf(result, stages[2]));
    }

    /// <summary>
    /// The packages of the stage's layer and of the layers it is chained to.
    /// </summary>
    private static IEnumerable<string> PackagesOf(ContainerResolutionResult result, ContainerStage stage)
    {
        // A sorted set makes the order independent of the layer walk and drops a package that more
        // than one layer lists.
        var packages = new SortedSet<string>();
        // Follows ParentLayerId from the stage's top layer until the id is null or empty; for
        // debian this visits the top layer, then the base layer whose parent is "".
        for (var layerId = stage.LayerId; !string.IsNullOrEmpty(layerId); layerId = result.Layers[layerId].ParentLayerId)
        {
            packages.UnionWith(result.Layers[layerId].Packages.Select(package => $"{package.Name} {package.Version}"));
        }

        return packages;
    }
}
