using Peldera.Infra;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Interface to configure cache usage. Allows to use cache to resolve manifest files access by local command line.
    /// </summary>
    public interface ICacheConfig
    {
        /// <summary>
        /// Off unless configured, since the default is false.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool EnableCache { get; set; }
    }
}
