using System.Text.RegularExpressions;
using Peldera.SourceResolver.Docker.AuthorizationToken;
using Peldera.SourceResolver.Docker.BuildArguments;
using Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor;

/// <summary>
/// Docker image extractor implementation
/// </summary>
public sealed class ImageExtractor : IImageExtractor
{
    private const string ImageNameKey = "image";
    private const string VersionKey = "version";
    private const string AliasKey = "alias";

    /// <summary>
    /// Skips leading options and captures the image (with a registry port, if any) before an
    /// optional ':tag' and an optional 'AS alias'. "#{0}" matches nothing, so with Multiline the
    /// pattern is anchored at the start of each line.
    /// </summary>
    private static readonly Regex ImageCommandRegex =
        new(@"^#{0}FROM\s+(--\S+\s+)*(?<image>[^\s:]+(:\d+/[^\s:]+)?)(:(?<version>[^\s]+))?(\s+AS\s+(?<alias>(.*)))?",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private readonly IFileSystem _fileSystem;
    private readonly IBuildArgumentReplacementService _buildArgumentReplacementService;
    private readonly IEnumerable<IRepositoryExtractor> _repositoryExtractors;

    /// <summary>
    /// ImageExtractor constructor
    /// </summary>
    public ImageExtractor(IFileSystem fileSystem, IBuildArgumentReplacementService buildArgumentReplacementService,
        IDockerResolveOptionsProvider dockerResolveOptionsProvider, IEnumerable<IRepositoryExtractor> repositoryExtractors)
    {
        _fileSystem = fileSystem;
        _buildArgumentReplacementService = buildArgumentReplacementService;
        // Higher priority is tried first, so the specific ECR (2) and MCR (1) matchers run before
        // the Docker Hub catch-all (0).
        _repositoryExtractors = repositoryExtractors.OrderByDescending(x => x.Priority);
        _buildArgumentReplacementService.CollectScanArguments(dockerResolveOptionsProvider.GetDockerResolveOptions());
    }

    /// <inheritdoc />
    public ResolvedDockerImage ResolveDockerFile(string projectDirectory, string dockerFile)
    {
        var dockerFilePath = Path.Combine(projectDirectory, dockerFile);
        var dockerFileRaw = _fileSystem.ReadFile(dockerFilePath);

        var imageStages = new List<ContainerStage>();
        foreach (Match match in ImageCommandRegex.Matches(dockerFileRaw))
        {
            var imageName = match.Groups[ImageNameKey].Value.Trim();
            // A FROM line without a tag defaults to "latest".
            var version = match.Groups[VersionKey].Success ? match.Groups[VersionKey].Value.Trim() : "latest";
            var alias = match.Groups[AliasKey].Success ? match.Groups[AliasKey].Value.Trim() : string.Empty;

            imageName = _buildArgumentReplacementService.ReplaceImageName(imageName, dockerFile);
            ContainerRegistryInfoDto? registry = null;
            foreach (var extractor in _repositoryExtractors)
            {
                registry = extractor.GetContainerRegistry(imageName);
                if (registry is not null)
                {
                    break;
                }
            }

            // Only possible if no catch-all extractor is registered, since DockerExtractor never
            // returns null.
            if (registry is null)
            {
                throw new NotSupportedException("Could not match a supported docker container registry");
            }

            // Build-argument substitution runs before registry detection on the name, and again here
            // on the registry's image name and on the version.
            imageName = _buildArgumentReplacementService.ReplaceImageName(registry.Image, dockerFile);
            version = _buildArgumentReplacementService.ReplaceImageName(version, dockerFile);

            var containerStage = new ContainerStage(registry.ContainerRegistry, registry.Host, imageName, version, alias);
            imageStages.Add(containerStage);
        }

        imageStages = FilterResults(imageStages).ToList();
        return new ResolvedDockerImage(dockerFile, imageStages);
    }

    private static IEnumerable<ContainerStage> FilterResults(IEnumerable<ContainerStage> stages)
    {
        // this will remove duplicates and filter stages with 'FROM base_image as base_image' commands
        return stages.Distinct()
            .Where(r => stages.All(x => r.ImageName != x.Name))
            .Select(x => new ContainerStage(x.ContainerRegistry, x.ContainerRegistryHost, x.ImageName, x.ImageTag, x.Name));
    }
}
