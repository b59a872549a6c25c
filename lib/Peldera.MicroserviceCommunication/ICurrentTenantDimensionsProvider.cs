namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Tenant, user and origin of the current request as metric dimensions.
/// </summary>
public interface ICurrentTenantDimensionsProvider
{
    IDictionary<string, string> GetDimensions();
}
