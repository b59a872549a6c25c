/*
 * Gets a stage image's layer list and layer contents from Docker Hub. GetAllLayersFromStage
 * downloads and saves the manifest, then maps each blob sum to a LayerNode with a tar path under
 * the image folder, its digest without a prefix, and its parent's digest. DownloadLayer then
 * fetches one blob with a fresh token and decompresses it to that node's path. Errors while
 * listing layers are logged and produce an empty or partial result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.DockerHub;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    public sealed class DockerHubLayerDownloader : ILayerDownloader
    {
        private readonly IDockerHubInteractor _dockerHubInteractor;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        private const string ImageManifestFileName = "manifest";
        private const string DockerNamespace = "library";

        public DockerHubLayerDownloader(IDockerHubInteractor dockerHubInteractor,
            IExtendedLogger logger,
            IFileSystem fileSystem)
        {
            _dockerHubInteractor = dockerHubInteractor;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public async Task DownloadLayer(ContainerStage image, string layerBlobSum, LayerNode layerNode)
        {
            // Official images get the "library/" prefix the registry expects, and that prefix is
            // used for both the token scope and the blob URL.
            var imageName = GetImageNameWithNameSpace(image.ImageName);
            // Each layer download requests its own token, separate from the one used to list
            // layers.
            var token = await _dockerHubInteractor.GetBearerToken(imageName);
            var layerStream = await _dockerHubInteractor.DownloadLayer(imageName, layerBlobSum, token);
            await _fileSystem.DecompressStream(layerStream, layerNode.LayerPath);
        }

        public async Task<IDictionary<string, LayerNode>> GetAllLayersFromStage(ContainerStage image,
            string imagesPath)
        {
            var layers = new Dictionary<string, LayerNode>();
            try
            {
                var imageName = GetImageNameWithNameSpace(image.ImageName);

                var token = await _dockerHubInteractor.GetBearerToken(imageName);

                var imagePath = CreateImageFolder(image, imagesPath);
                var manifestPath = Path.Combine(imagePath.Path, ImageManifestFileName);

                var manifest = await _dockerHubInteractor.DownloadManifest(imageName, image.ImageTag, token);
                // The raw manifest is written beside the layers as a file named "manifest" before
                // it is parsed.
                await _fileSystem.WriteFileAsync(manifestPath, manifest);

                // If the manifest has no fsLayers, Reverse throws. The general catch logs that
                // case and the method returns an empty dictionary.
                var manifestImage = JsonConvert.DeserializeObject<ManifestDto>(manifest) ??
                                    new ManifestDto();
                // Duplicate blob sums are dropped so each layer is added once; a schema 1 manifest
                // lists the newest layer first, so the list is reversed to start from the base layer.
                var allLayers = manifestImage.Layers!.Reverse().Distinct().ToList();

                for (var layerIndex = 0; layerIndex < allLayers.Count; layerIndex++)
                {
                    var parentLayer = string.Empty;
                    // Links each layer to the one before it, starting from the base. For blob sums
                    // reversed into [a, b, c], a gets an empty parent, b gets a's digest and c
                    // gets b's digest.
                    if (layerIndex > 0)
                    {
                        parentLayer = GetLayerHash(allLayers[layerIndex - 1].BlobSum);
                    }

                    var layer = allLayers[layerIndex];
                    var layerId = GetLayerHash(layer.BlobSum);
                    var layerNode = new LayerNode(GetLayerFilePath(layerId, imagePath), layerId, parentLayer);
                    // The dictionary is keyed by the full blob sum, which DownloadLayer later
                    // needs to build the blob URL.
                    layers.TryAdd(layer.BlobSum, layerNode);
                }
            }
            catch (WebException exc)
            {
                // Registry failures from the interactor are logged as warnings. Any other
                // exception is logged as an error below, and layers added so far are still
                // returned.
                _logger.Warning(exc.Message);
            }
            catch (Exception exc)
            {
                _logger.Error(exc.Message, exc);
            }

            return layers;
        }

        private static string GetLayerFilePath(string layerHash,
            DisposableFolder imagePath)
        {
            var fileName = layerHash + ".tar";
            // Path.GetFileName drops any directory parts, so a digest containing separators fails
            // the comparison. For example, "../x" gives "../x.tar" versus "x.tar", and the method
            // throws instead of writing outside the image folder.
            if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Invalid layer digest in manifest: {layerHash}");
            }

            return Path.Combine(imagePath.Path, fileName);
        }

        private static string GetLayerHash(string layerBlobSum)
        {
            // Keeps the part after the last colon. For example, "sha256:abc" gives "abc", and a
            // value without a colon is returned unchanged.
            return layerBlobSum
                .Split(':')
                .Last();
        }

        private DisposableFolder CreateImageFolder(ContainerStage image,
            string imagesPath)
        {
            var imagePathWithTag = image.GetFolderName();
            return new DisposableFolder(Path.Combine(imagesPath, imagePathWithTag), _logger);
        }

        private static string GetImageNameWithNameSpace(string imageName)
        {
            // Names without a slash get the "library/" prefix, so "nginx" becomes "library/nginx".
            // "bitnami/redis" and "localhost:5000/app" are returned unchanged.
            return !imageName.Contains("/") ? DockerNamespace + "/" + imageName : imageName;
        }
    }
}
