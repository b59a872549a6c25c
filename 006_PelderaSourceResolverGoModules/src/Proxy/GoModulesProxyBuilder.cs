/*
 * Turns the scan's proxy settings into an environment variable map: an https_proxy entry when a
 * proxy is configured, otherwise an empty dictionary. The Http proxy is preferred over the
 * ForbiddenSites one.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.GoModules.Proxy
{
    using Proxy = Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy;

    public sealed class GoModulesProxyBuilder : IGoModulesProxyBuilder, IProxyBuilder<IDictionary<string, string>>
    {
        // $env:HTTPS_PROXY="http://127.0.0.1:8080"
        private const string ProxyNoAuth = "http://{0}:{1}";

        // export HTTPS_PROXY="http://<login>:<password>@192.168.0.30:3128"
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            var environmentVariables = new Dictionary<string, string>();
            var defaultProxy = GetDefaultProxy(scanArgumentsProxies);
            if (defaultProxy == null)
            {
                return environmentVariables;
            }

            var proxyUrl = BuildProxyUrl(defaultProxy);
            if (string.IsNullOrEmpty(proxyUrl))
            {
                return environmentVariables;
            }
            
            environmentVariables["https_proxy"] = proxyUrl;
            
            return environmentVariables;
        }

        /// <summary>
        /// Returns null when neither key is present, which GetProxy turns into an empty dictionary.
        /// </summary>
        private Proxy GetDefaultProxy(IDictionary<ProxyType, Proxy> proxies)
        {
            if (proxies.ContainsKey(ProxyType.Http))
            {
                return proxies[ProxyType.Http];
            }
            if (proxies.ContainsKey(ProxyType.ForbiddenSites))
            {
                return proxies[ProxyType.ForbiddenSites];
            }

            return null;
        }

        private string BuildProxyUrl(Proxy proxyData)
        {
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }
            return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}
