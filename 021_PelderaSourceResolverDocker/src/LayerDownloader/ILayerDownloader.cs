/*
 * Contract for fetching one layer blob of a stage into a layer node, and for listing every layer
 * of a stage under a local images path, keyed by string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    public interface ILayerDownloader
    {
        Task DownloadLayer(
            ContainerStage image,
            string layerBlobSum,
            LayerNode layerNode);

        Task<IDictionary<string, LayerNode>> GetAllLayersFromStage(
            ContainerStage image,
            string imagesPath);
    }
}
