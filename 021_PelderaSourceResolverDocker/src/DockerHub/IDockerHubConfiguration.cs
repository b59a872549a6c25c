using Peldera.Infra;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    /// <summary>
    /// Registry credentials, both empty by default, and the addresses of the token service and registry.
    /// </summary>
    public interface IDockerHubConfiguration
    {
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string DockerhubUsername { get; set; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string DockerhubToken { get; set; }

        /// <summary>
        /// Address of the token service, without a trailing slash.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "https://auth.docker.io")]
        string DockerhubAuthUrl { get; set; }

        /// <summary>
        /// Address of the registry (its /v2/ API), without a trailing slash.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "https://registry.hub.docker.com")]
        string DockerhubRegistryUrl { get; set; }
    }
}
