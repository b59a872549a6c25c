namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// Request of ISastProxyProvider.RunSastProxyScanAsync. Nothing in this library reads its members, so it
    /// holds none.
    /// </summary>
    public sealed class SastProxyScanRequest
    {
    }
}
