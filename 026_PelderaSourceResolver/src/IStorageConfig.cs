using Peldera.Infra;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Configuration to enable or disable storage of resolver results.
    /// </summary>
    public interface IStorageConfig
    {
        /// <summary>
        /// Off unless configured; the default is false.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool EnableCommandOutputStorage { get; set; }
    }
}
