/*
 * Builds a proxy of type T from the scan arguments' proxies, keyed by proxy type.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public interface IProxyBuilder<T>
    {
        T GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies);
    }
}
