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

        /// <summary>
        /// How long the scan may take; 0 means no limit was given.
        /// </summary>
        int ScanTimeoutInSeconds { get; set; }

        /// <summary>
        /// The id of this run of the scan, which names its sandbox and containers.
        /// </summary>
        string InternalExecutionId { get; set; }

        string TenantId { get; set; }

        Guid ProjectId { get; set; }

        ProjectSettings ProjectSettings { get; set; }

        /// <summary>
        /// Only the analyzers that need no package manager decide how manifests are resolved.
        /// </summary>
        bool UseQuickAnalysis { get; set; }

        bool UsingDeprecatedConfigurationIni { get; set; }

        bool IgnoreTestDependencies { get; set; }

        /// <summary>
        /// Replaces the default exclude patterns of the folder analysis.
        /// </summary>
        bool OverrideDefaultExcludePattern { get; set; }

        /// <summary>
        /// Container images to scan besides the project's files.
        /// </summary>
        ICollection<string> ImageScanList { get; set; }
    }
}
