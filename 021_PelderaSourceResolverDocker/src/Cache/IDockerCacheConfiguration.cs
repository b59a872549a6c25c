/*
 * Settings for the layer cache: how long each entry lives and the prefix that starts each key.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.Docker.Cache
{
    public interface IDockerCacheConfiguration
    {
        /// <summary>
        /// Read as milliseconds, so the default 604,800,000 is seven days.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 604_800_000)]
        int DockerCacheExpirationTime { get; set; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "DOCKER_LAYER_DATA_")]
        string DockerCacheKeyPrefix { get; set; }
    }
}
