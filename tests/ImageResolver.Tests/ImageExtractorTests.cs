/*
 * Writes each case's Dockerfile and settings file into a fresh folder and builds an ImageExtractor
 * over the real file system and the build-argument replacer. It also gets fixed options that name
 * that settings file, and the Docker Hub, Microsoft and ECR extractors. The stages from one
 * ResolveDockerFile call are joined into a single string and compared.
 */
using Peldera.SourceResolver.Docker;
using Peldera.SourceResolver.Docker.BuildArguments;
using Peldera.SourceResolver.Docker.ImageExtractor;
using Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using ImageResolverCli;
using Xunit;

namespace ImageResolver.Tests;

/// <summary>
/// The FROM lines of a Dockerfile as stages: registry, image, tag and alias, with build arguments
/// replaced from the Dockerfile's ARG defaults and the settings file.
/// </summary>
public class ImageExtractorTests : IDisposable
{
    private readonly string _folder = TestEnvironment.NewTempFolder();

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The cases show the rules: no tag gives latest, and a FROM of an earlier alias or a repeated
    /// image adds no stage. An ARG declared after a FROM is not substituted, and the settings
    /// file's TAG=11 overrides the ARG default of 12 while its # line is skipped. Without a
    /// recognised registry the Docker Hub host is used, even with localhost:5000 in front, and
    /// --platform is ignored.
    /// </summary>
    [Theory]
    [InlineData("FROM debian", "", "registry.hub.docker.com debian:latest")]
    [InlineData("from debian:12 as build\nFROM build AS final\nFROM alpine:3.18\nFROM debian:12",
        "", "registry.hub.docker.com debian:12 build|registry.hub.docker.com alpine:3.18")]
    [InlineData("ARG TAG=12\nFROM debian:${TAG}", "", "registry.hub.docker.com debian:12")]
    [InlineData("ARG TAG=12\nFROM debian:$TAG", "# override\nTAG=11\n", "registry.hub.docker.com debian:11")]
    [InlineData("FROM debian:12\nARG TAG=13\nFROM alpine:${TAG}", "",
        "registry.hub.docker.com debian:12|registry.hub.docker.com alpine:${TAG}")]
    [InlineData("FROM 123456789012.dkr.ecr.us-east-1.amazonaws.com/app/api:1.0", "",
        "123456789012.dkr.ecr.us-east-1.amazonaws.com app/api:1.0")]
    [InlineData("FROM mcr.microsoft.com/dotnet/sdk:8.0 AS sdk", "", "mcr.microsoft.com dotnet/sdk:8.0 sdk")]
    [InlineData("ARG REG=mcr.microsoft.com\nFROM ${REG}/dotnet/sdk:8.0", "", "mcr.microsoft.com dotnet/sdk:8.0")]
    [InlineData("FROM --platform=linux/amd64 localhost:5000/app:1.0 AS build\nFROM build", "", "registry.hub.docker.com localhost:5000/app:1.0 build")]
    public void ParsesTheStagesOfTheFromLines(string dockerFile, string settings, string expectedStages)
    {
        File.WriteAllText(Path.Combine(_folder, "Dockerfile"), dockerFile);
        File.WriteAllText(Path.Combine(_folder, "build.env"), settings);
        var fileSystem = new FileSystem(LoggerInitializer.InitLogger());
        var imageExtractor = new ImageExtractor(fileSystem, new BuildArgumentReplacementService(fileSystem),
            new OptionsProvider(new DockerResolveOptions(new[] { "Dockerfile" }, _folder, new[] { "build.env" })),
            new IRepositoryExtractor[] { new DockerExtractor(), new MicrosoftExtractor(), new EcrExtractor() });

        var image = imageExtractor.ResolveDockerFile(_folder, "Dockerfile");

        Assert.Equal("Dockerfile", image.Path);
        // TrimEnd drops the trailing space that an unaliased stage leaves, so such stages compare
        // as "host name:tag".
        Assert.Equal(expectedStages, string.Join("|", image.Stages.Select(stage =>
            $"{stage.ContainerRegistryHost} {stage.ImageName}:{stage.ImageTag} {stage.Name}".TrimEnd())));
    }

    /// <summary>
    /// Returns the one options object it was given on every call, so the extractor reads the test's
    /// folder and settings file.
    /// </summary>
    private sealed class OptionsProvider : IDockerResolveOptionsProvider
    {
        private readonly DockerResolveOptions _options;

        public OptionsProvider(DockerResolveOptions options) => _options = options;

        public DockerResolveOptions GetDockerResolveOptions() => _options;
    }
}
