using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    /// <summary>Represents a Docker image, for example the output from an image running `docker build .`</summary>
    public sealed class ResolvedDockerImage
    {
        /// <summary>
        /// Each image always has a non-empty id, made here when none is given.
        /// </summary>
        public Guid NodeId { get; set; }
        public string Path { get; set; }
        public IEnumerable<ContainerStage> Stages { get; set; }

        [JsonConstructor]
        public ResolvedDockerImage(string path, IEnumerable<ContainerStage> stages, Guid nodeId = default)
        {
            // Guid.Empty counts as missing, so a serialized empty id is replaced by a new id on
            // every read.
            NodeId = nodeId == Guid.Empty ? Guid.NewGuid() : nodeId;
            Path = path;
            // A null stage list becomes empty so it can be enumerated without a check.
            Stages = stages ?? Enumerable.Empty<ContainerStage>();
        }
    }
}
