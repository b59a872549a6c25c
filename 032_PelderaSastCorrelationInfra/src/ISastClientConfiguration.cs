/*
 * Declares the settings the SAST correlation code reads, with defaults supplied through
 * ConfigurationOptions, plus a nested set of environment-variable key names. SastProxyApiVersion
 * carries no attribute and so declares no default, unlike every other member.
 */
using Peldera.Infra;

namespace Peldera.SastCorrelationInfra
{
    public interface ISastClientConfiguration
    {
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string SastProxyHost { get; }

        string SastProxyApiVersion { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 1)]
        int Retries { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 30)]
        int StatusCheckIntervalInSeconds { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 1)]
        int ParallelScans { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 60)]
        int ScanTimeoutInMinutes { get; }

        /// <summary>
        /// The default of 1440 minutes equals 24 hours.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 1440)]
        int OldResultsThresholdMinutes { get; }

        /// <summary>
        /// This nested interface carries its own defaults, one per key name.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        ISastEnvironmentVariableNames SastEnvironmentVariableNames { get; }

        /// <summary>
        /// Unlike the other members this one is settable; GetLanguagesArray splits it on
        /// semicolons, so several languages are given as a semicolon-separated list.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "PHP")]
        string SastUnSupportedLanguagesString { get; set; }
    }

    public interface ISastEnvironmentVariableNames
    {
        /// <summary>
        /// Each default here is a key name to look up, not the value itself.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "project.handler.url")]
        string SastServerUrlKeyName { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "project.handler.username")]
        string SastServerUserKeyName { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "project.id")]
        string SastProjectIdKeyName { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "sastprojectName")]
        string SastProjectNameKeyName { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "project.handler.credentials.type")]
        string SastCredentialsTypeKeyName { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "project.handler.credentials.value")]
        string SastCredentialsValueKeyName { get; }
    }
}
