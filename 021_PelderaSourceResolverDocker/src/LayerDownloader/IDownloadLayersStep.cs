/*
 * Contract for the layer step. GetLayersFromImages lists the layers of the resolved images, and
 * DownloadLayers fetches the layers not in the cached set, returning layer nodes grouped by stage.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    public interface IDownloadLayersStep
    {
        Task<IEnumerable<string>> GetLayersFromImages(
            IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            string baseDirectory);

        Task<IDictionary<string, IEnumerable<LayerNode>>> DownloadLayers(
            IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            ICollection<string> layersFromCache,
            string baseDirectory);
    }
}
