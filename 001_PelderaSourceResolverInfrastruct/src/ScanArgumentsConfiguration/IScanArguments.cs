using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    /// <summary>
    /// Settings for one scan, read by the resolvers and by the cache decorator.
    /// </summary>
    public interface IScanArguments
    {
        Guid ScanId { get; set; }

        ScanFilePattern ExcludePatterns { get; set; }

        bool IgnoreDevDependencies { get; set; }

        bool ShouldResolveDependenciesLocally { get; set; }

        string NpmPartialResultsFallbackScriptPath { get; set; }

        IDictionary<string, string> EnvironmentVariables { get; set; }

        bool ShouldUseHoistFlagWhenUseLerna { get; set; }

        bool ShouldResolvePartialResults { get; set; }

        /// <summary>
        /// Maps project-relative paths to the Python version used for them.
        /// </summary>
        IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; }

        /// <summary>
        /// Extra command-line arguments per package manager.
        /// </summary>
        IDictionary<DependencyType, string> AdditionalScanArguments { get; set; }

        ICollection<string> ExtractArchives { get; set; }

        /// <summary>
        /// Null means no depth was given.
        /// </summary>
        int? ExtractDepth { get; set; }

        ICollection<string> GradleExcludedScopes { get; set; }

        ICollection<string> GradleIncludedScopes { get; set; }

        ICollection<string> GradleDevDependenciesScopes { get; set; }

        ICollection<string> GradleModulesToIgnore { get; set; }

        ICollection<string> GradlePluginDependenciesScopes { get; set; }

        ICollection<string> GradleModulesToInclude { get; set; }

        /// <summary>
        /// At most one proxy per proxy type, since the type is the key.
        /// </summary>
        IDictionary<ProxyType, Proxy> Proxies { get; set; }

        /// <summary>
        /// Excluded from JSON serialization, so it is lost when arguments are serialized and read
        /// back.
        /// </summary>
        [JsonIgnore]
        bool ShouldUseNewTreeStructure { get; set; }

        bool EnableContainerScan { get; set; }

        /// <summary>
        /// Read by DistributedCacheProviderDecorator; when false the cache is bypassed.
        /// </summary>
        bool EnableCache { get; set; }
    }
}
