/*
 * Immutable record of one layer: the tar path it is extracted to, its digest without a prefix, and
 * the previous layer's digest, which is empty for the base layer.
 */
namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    public sealed class LayerNode
    {
        public string LayerPath { get; }

        public string LayerId { get; }
        public string ParentLayerId { get; }

        public LayerNode(string layerPath,
            string layerId,
            string parentLayerId)
        {
            LayerPath = layerPath;
            LayerId = layerId;
            ParentLayerId = parentLayerId;
        }
    }
}
