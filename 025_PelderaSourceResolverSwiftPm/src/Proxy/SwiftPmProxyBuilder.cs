using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.SwiftPm.Proxy
{
    public sealed class SwiftPmProxyBuilder : ISwiftPmProxyBuilder
    {
        private const string ProxyNoAuth = "http://{0}:{1}";
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

        /// <summary>
        /// Returns an empty map when no usable proxy is set. Otherwise it holds only https_proxy,
        /// which is passed to the command as environment.
        /// </summary>
        public IDictionary<string, string> GetProxy(
            IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
        {
            var commandProxy = new Dictionary<string, string>();
            var proxyData = GetDefaultProxy(proxies);

            if (proxyData == null)
            {
                return commandProxy;
            }

            var proxyUrlCommand = BuildProxyUrl(proxyData);
            if (string.IsNullOrEmpty(proxyUrlCommand))
            {
                return commandProxy;
            }

            commandProxy["https_proxy"] = proxyUrlCommand;

            return commandProxy;
        }

        private Infrastructure.HttpRequests.Proxy GetDefaultProxy(
            IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy>
                scanArgumentsProxies)
        {
            // ProxyType.All takes priority over ProxyType.Http. Other proxy types are never used.
            if (scanArgumentsProxies.ContainsKey(ProxyType.All))
            {
                return scanArgumentsProxies[ProxyType.All];
            }

            if (scanArgumentsProxies.ContainsKey(ProxyType.Http))
            {
                return scanArgumentsProxies[ProxyType.Http];
            }

            return null;
        }

        private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
        {
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }

            return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}
