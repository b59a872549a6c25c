namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

/// <summary>
/// The settings handed to the sandbox pod as environment variables, one per property.
/// </summary>
public interface IEnvironmentConfiguration
{
}
