/*
 * Converts the scan's proxy dictionary into Maven settings proxy entries, one per dictionary pair.
 * The sequence is produced lazily, so each enumeration creates new Guid ids.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven.Proxy
{
    public sealed class MavenProxyBuilder: IMavenProxyBuilder
    {
        public IEnumerable<Models.Proxy> GetProxy(IDictionary<ProxyType, global::Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            foreach (var (type, proxy) in (scanArgumentsProxies))
            {
                // Protocol is the lowercased ProxyType member name. Active is always "true", so
                // Maven uses every proxy written.
                yield return new Models.Proxy()
                {
                    Id = Guid.NewGuid().ToString(), Active = "true", Protocol = type.ToString().ToLowerInvariant(), Host = proxy.Host,
                    Port = proxy.Port, Username = proxy.User, Password = proxy.Password
                };
            }
        }
    }
}
