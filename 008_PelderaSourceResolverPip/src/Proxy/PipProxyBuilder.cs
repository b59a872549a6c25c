using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Pip.Proxy
{
    /// <summary>
    /// Turns the scan proxy settings into the http_proxy and https_proxy variables that pip reads.
    /// </summary>
    public sealed class PipProxyBuilder : IPipProxyBuilder
    {
        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            var pipProxy = new Dictionary<string, string>();
            foreach (var (proxyType, value) in scanArgumentsProxies)
            {
                var key = proxyType switch
                {
                    ProxyType.Http => "http_proxy",
                    ProxyType.Https => "https_proxy",
                    _ => null
                };
                if (key == null)
                {
                    continue;
                }

                pipProxy[key] = value.User == null || value.Password == null
                    ? $"http://{value.Host}:{value.Port}"
                    : $"http://{Uri.EscapeDataString(value.User)}:{Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}";
            }

            return pipProxy;
        }
    }
}
