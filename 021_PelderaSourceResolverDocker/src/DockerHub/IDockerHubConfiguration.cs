using Peldera.Infra;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    /// <summary>
    /// Registry credentials. Both default to an empty string.
    /// </summary>
    public interface IDockerHubConfiguration
    {
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string DockerhubUsername { get; set; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string DockerhubToken { get; set; }
    }
}
