/*
 * Builds a proxy of type T from a map of proxies keyed by ProxyType.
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
