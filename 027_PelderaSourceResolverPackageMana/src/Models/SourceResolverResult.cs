/*
 * Top-level outcome of a source resolution: scan metadata, the analyzed files, dependency results
 * and container results. AnalyzedFiles starts as an empty list, so it is only null if a caller
 * sets it so.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public sealed class SourceResolverResult
    {
        public ScanMetadata ScanMetadata { get; set; }

        public IReadOnlyCollection<FileMetadata> AnalyzedFiles { get; set; } = new List<FileMetadata>();
        
        public IReadOnlyCollection<DependencyResolutionResult> DependencyResolutionResults { get; set; }

        /// <summary>
        /// Serialized through ContainerResolutionResultConverter instead of the default
        /// Newtonsoft.Json handling.
        /// </summary>
        [JsonConverter(typeof(ContainerResolutionResultConverter))]
        public ContainerResolutionResult ContainerResolutionResults { get; set; }
    }
}
