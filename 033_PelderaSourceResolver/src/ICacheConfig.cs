using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public interface ICacheConfig
    {
        /// <summary>
        /// Caching stays off when no value is configured.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        public bool EnableCache { get; set; }
    }
}
