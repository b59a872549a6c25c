using System.Net;
using BusinessLogic.LayersPackageExtractor;
using Peldera.SourceResolver.Docker;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.ImageExtractor;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace BusinessLogic;

/// <summary>
/// The docker-files-scan job: the Docker part's steps (images from the Dockerfiles, layers from the
/// registry, cache) followed by the layers package extractor. It is also where the classes it runs
/// through read the request's Docker options and proxy, so those steps are made only once the request
/// has set them.
/// </summary>
public sealed class ImageResolver : IImageResolver, IDockerResolveOptionsProvider, IClientProxyService
{
    private readonly Lazy<IImageExtractorStep> _imageExtractorStep;
    private readonly Lazy<IDownloadLayersStep> _downloadLayersStep;
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly ILayersPackageExtractor _layersPackageExtractor;
    private DockerResolveOptions? _dockerResolveOptions;
    private Proxy? _proxySettings;

    public ImageResolver(Lazy<IImageExtractorStep> imageExtractorStep,
        Lazy<IDownloadLayersStep> downloadLayersStep,
        IDockerCacheHandler dockerCacheHandler,
        ILayersPackageExtractor layersPackageExtractor)
    {
        _imageExtractorStep = imageExtractorStep;
        _downloadLayersStep = downloadLayersStep;
        _dockerCacheHandler = dockerCacheHandler;
        _layersPackageExtractor = layersPackageExtractor;
    }

    public async Task<ContainerResolutionResult> ResolveDockerFilesAsync(string basePath,
        IEnumerable<string> dockerFilesRelativePaths,
        IEnumerable<string> settingsFilesRelativePaths,
        Proxy? proxySettings)
    {
        _dockerResolveOptions = new DockerResolveOptions(dockerFilesRelativePaths.ToList(), basePath,
            settingsFilesRelativePaths?.ToList());
        _proxySettings = proxySettings;

        var resolvedDockerImages = _imageExtractorStep.Value
            .ExtractImages(basePath, _dockerResolveOptions.ContainerFiles).ToList();
        var layers = await _downloadLayersStep.Value.GetLayersFromImages(resolvedDockerImages, basePath);
        var dataFromCache = await _dockerCacheHandler.GetData(layers);
        var downloadedLayers =
            await _downloadLayersStep.Value.DownloadLayers(resolvedDockerImages, dataFromCache.Keys, basePath);

        return await _layersPackageExtractor.GetPackagesByLayers(downloadedLayers, dataFromCache, resolvedDockerImages);
    }

    public DockerResolveOptions? GetDockerResolveOptions() => _dockerResolveOptions;

    /// <summary>
    /// The proxy given on the command line, or null for none.
    /// </summary>
    public Proxy GetProxyVariables() => _proxySettings;

    public WebProxy GetClientProxy() => GetProxyVariables()?.ToWebProxy();
}
