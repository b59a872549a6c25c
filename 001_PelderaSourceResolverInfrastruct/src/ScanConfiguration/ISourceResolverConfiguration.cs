using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public interface ISourceResolverConfiguration
    {
        /// <summary>
        /// Defaults to an empty string when not configured.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string ExtractArchives { get; set; }

        /// <summary>
        /// Defaults to 1 when not configured.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 1)]
        int ExtractDepth { get; set; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool DisablePackageManagersProxy { get; }

        /// <summary>
        /// Defaults to 10.0 when not configured.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 10.0)]
        double Heartbeat { get; set; }

        /// <summary>
        /// The scan runs in the cloud service, where the system temp folder is used.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        bool IsCloud { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool IsCxOne { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = true)]
        bool IsDependencyResolutionEnabled { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool IsFedrampEnvironment { get; }

        /// <summary>
        /// Days a delta-scan reference is kept when the feature flag gives none.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        int DeltaScanTtlInDays { get; }

        [ConfigurationOptions(AllowDefault = true)]
        int SandboxShutdownDelayInSeconds { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string CodeArtifactDomain { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string CodeArtifactAccount { get; }
    }
}
