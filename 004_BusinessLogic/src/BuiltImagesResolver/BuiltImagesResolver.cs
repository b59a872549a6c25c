/*
 * Saves each named image with docker into its own folder under the cache directory, then uses the
 * archive's manifest.json to write each layer tar out as a separate file, chaining the layers so
 * each names the one before it as parent. The layer ids of all images are then looked up in the
 * Docker cache. The layer lists per stage, the cache data and the image list go to the layers
 * package extractor, and its result is written as JSON to the output path. A failed save or a
 * missing manifest or layer stops the whole run with an ImageResolutionException.
 */
using BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;
using BusinessLogic.Exceptions;
using BusinessLogic.LayersPackageExtractor;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace BusinessLogic.BuiltImagesResolver;

/// <summary>
/// The images-scan job: each image is saved by docker, its layer tars are taken out of the saved
/// archive in the order of its manifest (base layer first), and the layers package extractor reads
/// them.
/// </summary>
public sealed class BuiltImagesResolver : IBuiltImagesResolver
{
    private const string SavedImageFileName = "image.tar";
    private const string SavedManifestFileName = "manifest.json";
    private const string SavedLayerFileName = "layer.tar";

    private readonly IDockerCommandExecutor _dockerCommandExecutor;
    private readonly IFileSystem _fileSystem;
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly ILayersPackageExtractor _layersPackageExtractor;
    private readonly IExtendedLogger _logger;

    public BuiltImagesResolver(IDockerCommandExecutor dockerCommandExecutor, IFileSystem fileSystem,
        IDockerCacheHandler dockerCacheHandler, ILayersPackageExtractor layersPackageExtractor, IExtendedLogger logger)
    {
        _dockerCommandExecutor = dockerCommandExecutor;
        _fileSystem = fileSystem;
        _dockerCacheHandler = dockerCacheHandler;
        _layersPackageExtractor = layersPackageExtractor;
        _logger = logger;
    }

    public async Task GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir, string scanId,
        string tenantId, string outputFilePath)
    {
        _logger.Info($"Scanning built images {string.Join(" ", images)} (scan {scanId}, tenant {tenantId})");
        var resolvedDockerImages = new List<ResolvedDockerImage>();
        // Keyed by the stage key; when two images give the same key, TryAdd keeps the first
        // image's layers, while resolvedDockerImages still gets an entry for each image.
        var layersPerStage = new Dictionary<string, IEnumerable<LayerNode>>();

        foreach (var image in images)
        {
            var stage = CreateStage(image);
            var imageFolder = Path.Combine(cacheDir, stage.GetFolderName());
            _fileSystem.CreateDirectory(imageFolder);
            var archivePath = Path.Combine(imageFolder, SavedImageFileName);

            // throwOnError is true, so a failed save raises ImageResolutionException and no later
            // image is handled.
            _dockerCommandExecutor.ExecuteDockerCommand(cacheDir, DockerUtils.GetDockerSaveArgs(archivePath, image), true);

            // ExtractLayers runs before TryAdd, so even an image whose key is already present has
            // its layers written to disk.
            layersPerStage.TryAdd(stage.GetKey(), ExtractLayers(image, archivePath, imageFolder));
            resolvedDockerImages.Add(new ResolvedDockerImage(image, new[] { stage }));
        }

        // A deferred query over every stored layer, in stage order and then manifest order; it is
        // evaluated when GetData enumerates it.
        var layerIds = layersPerStage.Values.SelectMany(layers => layers).Select(layer => layer.LayerId);
        var dataFromCache = await _dockerCacheHandler.GetData(layerIds);
        var result = await _layersPackageExtractor.GetPackagesByLayers(layersPerStage, dataFromCache, resolvedDockerImages);

        _fileSystem.WriteFile(outputFilePath, JsonConvert.SerializeObject(result));
    }

    /// <summary>
    /// "name:tag", where the name may hold a registry host with a port; no tag means "latest".
    /// </summary>
    private static ContainerStage CreateStage(string image)
    {
        // A colon only counts as the tag separator when it comes after the last slash: "app:1.2"
        // gives ("app", "1.2"), while "registry:5000/app" has its colon at 8 and its slash at 13,
        // so it gives ("registry:5000/app", "latest").
        var tagSeparator = image.LastIndexOf(':');
        if (tagSeparator <= image.LastIndexOf('/'))
        {
            return new ContainerStage(image, "latest", string.Empty);
        }

        return new ContainerStage(image[..tagSeparator], image[(tagSeparator + 1)..], string.Empty);
    }

    private IEnumerable<LayerNode> ExtractLayers(string image, string archivePath, string imageFolder)
    {
        var manifestContent = _fileSystem.GetFileFromTar(archivePath, SavedManifestFileName);
        // Only the first manifest entry is read, which covers the single image that the save was
        // given.
        var manifest = string.IsNullOrEmpty(manifestContent)
            ? null
            : JsonConvert.DeserializeObject<List<SavedImageManifestDto>>(manifestContent)?.FirstOrDefault();
        // Empty text, a null deserialization, an empty list or an entry without Layers all end
        // here.
        if (manifest?.Layers is null)
        {
            throw new ImageResolutionException($"The saved archive of {image} holds no {SavedManifestFileName}");
        }

        var layerNodes = new List<LayerNode>();
        // The first layer, the base, gets an empty parent id; each later layer's parent is the one
        // listed just before it.
        var parentLayerId = string.Empty;
        foreach (var layer in manifest.Layers)
        {
            // "<id>/layer.tar" in the classic form, "blobs/sha256/<id>" in the OCI form.
            var layerId = Path.GetFileName(layer) == SavedLayerFileName
                ? Path.GetFileName(Path.GetDirectoryName(layer))
                : Path.GetFileName(layer);
            // For example "abc123/layer.tar" gives the id abc123 and the file abc123.tar in the
            // image folder, and "blobs/sha256/def456" gives def456.tar.
            var layerPath = Path.Combine(imageFolder, layerId + ".tar");
            // The entry is looked up by the path exactly as the manifest lists it.
            var layerContent = _fileSystem.GetBinaryFileFromTar(archivePath, layer)
                               ?? throw new ImageResolutionException($"The saved archive of {image} lacks its layer {layer}");
            _fileSystem.WriteFile(layerPath, layerContent);

            layerNodes.Add(new LayerNode(layerPath, layerId, parentLayerId));
            parentLayerId = layerId;
        }

        return layerNodes;
    }

    /// <summary>
    /// One entry of a docker-save archive's manifest.json.
    /// </summary>
    private sealed class SavedImageManifestDto
    {
        public List<string> Layers { get; set; }
    }
}
