/*
 * Keeps only the fsLayers array of a downloaded manifest. Json.NET ignores the other manifest
 * fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    internal sealed class ManifestDto
    {
        [JsonProperty("fsLayers")]
        public IEnumerable<LayerDto> Layers { get; set; }
    }
}
