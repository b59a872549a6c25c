namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

/// <summary>
/// The deployment the service runs in, from the environment variables of the same names
/// (empty when unset).
/// </summary>
public static class ContainerInitializer
{
    public static string ReleaseName => Read(nameof(ReleaseName));

    public static string Namespace => Read(nameof(Namespace));

    public static string Image => Read(nameof(Image));

    public static string ServiceAccount => Read(nameof(ServiceAccount));

    public static string ServiceAccountName => Read(nameof(ServiceAccountName));

    public static string OwnerDeploymentName => Read(nameof(OwnerDeploymentName));

    private static string Read(string name) => Environment.GetEnvironmentVariable(name) ?? string.Empty;
}
