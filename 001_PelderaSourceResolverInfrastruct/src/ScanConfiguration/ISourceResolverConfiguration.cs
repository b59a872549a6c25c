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
    }
}
