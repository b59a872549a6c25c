using Peldera.Infra;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

/// <summary>
/// The cluster settings the Kubernetes templates use; read from environment variables.
/// </summary>
public interface IKubernetesConfiguration
{
    [ConfigurationOptions(AllowDefault = true)]
    string ImagePullSecret { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string SharedVolumeClaimName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    int MinimumNodes { get; }
}
