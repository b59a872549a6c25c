/*
 * An image path with its stages and a node id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ResolvedDockerImage
    {
        [JsonConstructor]
        public ResolvedDockerImage(string path, IEnumerable<ContainerStage> stages, Guid nodeId = default)
        {
            // Guid.Empty is replaced by a new Guid, so an image read without a nodeId gets a fresh
            // id each time; null stages become an empty sequence.
            NodeId = nodeId == default ? Guid.NewGuid() : nodeId;
            Path = path; 
            Stages = stages ?? Enumerable.Empty<ContainerStage>();
        }
        
        public Guid NodeId { get; set; }
            
        public string Path { get; set; }

        public IEnumerable<ContainerStage> Stages { get; set; }
    }
}
