namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

public interface IDeploymentOwnershipConfigurator
{
    /// <summary>
    /// Makes the deployment owned by the deployment of the current pod, so that it is removed with it.
    /// </summary>
    Task SetOwnedByCurrentDeployment(string deploymentName, CancellationToken cancellationToken = default);
}
