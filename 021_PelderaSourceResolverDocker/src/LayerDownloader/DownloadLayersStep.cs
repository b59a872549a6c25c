/*
 * Drives layer work across all resolved Dockerfiles. For each file, an "images" folder is created
 * next to the Dockerfile under the base directory, and each stage's layers are listed through the
 * layer downloader. GetLayersFromImages only collects layer ids, while DownloadLayers records
 * every layer node per stage key and fetches blobs only for ids that are not in the given cache
 * list. Files and stages are processed one after another, never in parallel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using static Peldera.Logging.Apm.Extensions.ApmExtensions;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    public sealed class DownloadLayersStep : IDownloadLayersStep
    {
        private readonly ILayerDownloader _layerDownloader;
        private readonly IExtendedLogger _logger;

        private const string ImagesFolder = "images";

        public DownloadLayersStep(ILayerDownloader layerDownloader,
            IExtendedLogger logger)
        {
            _layerDownloader = layerDownloader;
            _logger = logger;
        }

        public async Task<IEnumerable<string>> GetLayersFromImages(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            string baseDirectory)
        {
            var allLayers = new List<string>();
            foreach (var resolvedDockerImage in resolvedDockerImages)
            {
                // GetDirectoryName returns an empty string for a bare file name and null for a
                // root path. The fallback keeps Path.Combine from receiving null. For example,
                // "api/Dockerfile" under "/repo" gives "/repo/api/images".
                var directoryName = Path.GetDirectoryName(resolvedDockerImage.Path) ?? string.Empty;
                var path = Path.Combine(baseDirectory, directoryName, ImagesFolder);
                var imagesPath = new DisposableFolder(path, _logger).Create();

                // All stages of one Dockerfile share the same images folder.
                await GetLayersPerStage(resolvedDockerImage, imagesPath, allLayers);
            }

            return allLayers;
        }

        private async Task GetLayersPerStage(ResolvedDockerImage resolvedDockerImage,
            DisposableFolder imagesPath,
            ICollection<string> allLayers)
        {
            foreach (var stage in resolvedDockerImage.Stages)
            {
                // Listing layers also downloads and saves each stage's manifest, so this method
                // touches the registry even though it downloads no blobs.
                var allLayersPerImage = await _layerDownloader.GetAllLayersFromStage(stage, imagesPath.Path);
                foreach (var (_, layer) in allLayersPerImage)
                {
                    // Ids are appended without deduplication, so a layer shared by two stages
                    // appears twice.
                    allLayers.Add(layer.LayerId);
                }
            }
        }

        public Task<IDictionary<string, IEnumerable<LayerNode>>>
            DownloadLayers(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
                ICollection<string> layersFromCache,
                string baseDirectory)
        {
            // The work runs inside an APM span named "DownloadLayersStep", and the returned task
            // is awaited through CaptureSpanAsync.
            return _logger.CaptureSpanAsync("DownloadLayersStep",
                () => { return Download(resolvedDockerImages, layersFromCache, baseDirectory); });
        }

        private async Task<IDictionary<string, IEnumerable<LayerNode>>> Download(
            IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            ICollection<string> layersFromCache,
            string baseDirectory)
        {
            IDictionary<string, IEnumerable<LayerNode>> downloadedLayers =
                new Dictionary<string, IEnumerable<LayerNode>>();
            foreach (var resolvedDockerImage in resolvedDockerImages)
            {
                var path = Path.GetDirectoryName(resolvedDockerImage.Path) ?? string.Empty;
                var imagesPath = new DisposableFolder(Path.Combine(baseDirectory, path, ImagesFolder), _logger)
                    .Create();

                await DownloadLayersPerStage(layersFromCache, resolvedDockerImage, imagesPath, downloadedLayers);
            }

            return downloadedLayers;
        }

        private async Task DownloadLayersPerStage(ICollection<string> layersFromCache,
            ResolvedDockerImage resolvedDockerImage,
            DisposableFolder imagesPath,
            IDictionary<string, IEnumerable<LayerNode>> downloadedLayers)
        {
            foreach (var stage in resolvedDockerImage.Stages)
            {
                // If listing fails, the downloader returns an empty dictionary, and this stage is
                // recorded with an empty node list.
                var allLayers = await _layerDownloader.GetAllLayersFromStage(stage, imagesPath.Path);
                var allLayerNodes = new List<LayerNode>();

                await DownloadLayer(layersFromCache, allLayers, allLayerNodes, stage);

                // If two stages produce the same key, the first stage's list is kept and later
                // ones are dropped.
                downloadedLayers.TryAdd(stage.GetKey(), allLayerNodes);
            }
        }

        private async Task DownloadLayer(ICollection<string> layersFromCache,
            IDictionary<string, LayerNode> allLayers,
            ICollection<LayerNode> allLayerNodes,
            ContainerStage stage)
        {
            foreach (var (layerBlobSum, layerNode) in allLayers)
            {
                // Cached layers are still recorded, so each stage's list describes its full layer
                // chain whether or not anything was fetched.
                allLayerNodes.Add(layerNode);

                // The cache is checked by the prefix-free digest, while the download itself is
                // given the full blob sum.
                if (!layersFromCache.Contains(layerNode.LayerId))
                {
                    await _layerDownloader.DownloadLayer(stage, layerBlobSum, layerNode);
                }
            }
        }
    }
}
