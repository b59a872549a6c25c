/*
 * Holds the settings that drive one scan as a mutable bag that Json.NET can read and write through
 * its public setters. Dictionaries and patterns start empty and several switches start true, so
 * partly filled input still yields usable defaults. The Gradle scope lists, the archive list and
 * the image list stay null until they are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public sealed class ScanArguments : IScanArguments
    {
        public ScanConfiguration.ScanFilePattern ExcludePatterns { get; set; } = new ScanConfiguration.ScanFilePattern();

        /// <summary>
        /// Each new instance gets a fresh random identifier unless one is assigned afterwards, for
        /// example from a JSON value.
        /// </summary>
        public Guid ScanId { get; set; } = Guid.NewGuid();

        public Uri ProjectDownloadUrl { get; set; }

        public bool ShouldResolveDependenciesLocally { get; set; } = true;

        public bool IgnoreDevDependencies { get; set; }

        public string NpmPartialResultsFallbackScriptPath { get; set; }

        public IDictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();

        public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; } = new Dictionary<DependencyType, string>();

        public IDictionary<ProxyType, Proxy> Proxies { get; set; } = new Dictionary<ProxyType, Proxy>();

        public ICollection<string> ExtractArchives { get; set; }

        /// <summary>
        /// Nullable, so an unset depth can be told apart from an explicit 0.
        /// </summary>
        public int? ExtractDepth { get; set; }

        public bool ShouldUseHoistFlagWhenUseLerna { get; set; } = true;

        public ICollection<string> GradleExcludedScopes { get; set; }

        public ICollection<string> GradleIncludedScopes { get; set; }

        public ICollection<string> GradleDevDependenciesScopes { get; set; }

        public ICollection<string> GradleModulesToIgnore { get; set; }

        public ICollection<string> GradleModulesToInclude { get; set; }

        public bool EnableContainerScan { get; set; } = true;

        public bool ShouldResolvePartialResults { get; set; } = true;

        public ICollection<string> GradlePluginDependenciesScopes { get; set; }

        public bool EnableCache { get; set; } = true;

        /// <summary>
        /// There is no initializer, so this is 0 unless it is set.
        /// </summary>
        public int ScanTimeoutInSeconds { get; set; }

        /// <summary>
        /// Starts as an empty read-only map, so lookups work without a null check; changing it
        /// means assigning a whole new map.
        /// </summary>
        public IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; } = new ReadOnlyDictionary<string, PythonVersion>(new Dictionary<string, PythonVersion>());
        
        /// <summary>
        /// Json.NET neither writes nor reads this flag, so after deserialization it keeps its
        /// default false unless code sets it.
        /// </summary>
        [JsonIgnore]
        public bool ShouldUseNewTreeStructure { get; set; }

        public string InternalExecutionId { get; set; }

        public string TenantId { get; set; }

        public Guid ProjectId { get; set; }

        public ProjectSettings ProjectSettings { get; set; } = new ProjectSettings();

        public bool UseQuickAnalysis { get; set; }

        public bool UsingDeprecatedConfigurationIni { get; set; }

        public bool IgnoreTestDependencies { get; set; }

        public bool OverrideDefaultExcludePattern { get; set; }

        public ICollection<string> ImageScanList { get; set; }
    }
}
