/*
 * Turns the configured proxies into a pair of HTTP and HTTPS proxy URLs for Yarn, formatting each
 * entry with BuildProxyUrl and placing it by its proxy type.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Proxy
{
    public sealed class YarnProxyBuilder : IYarnProxyBuilder
    {
        private const string ProxyNoAuth = "http://{0}:{1}";
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

        /// <summary>
        /// Returns (httpUrl, httpsUrl); a type with no entry stays an empty string, a later entry
        /// of the same type overwrites an earlier one, and any other ProxyType value is ignored.
        /// </summary>
        public (string, string) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            string httpProxyUrl = string.Empty, httpsProxyUrl = string.Empty;
            foreach (var (proxyType, proxyData) in scanArgumentsProxies)
            {
                string proxyUrl = BuildProxyUrl(proxyData);
                switch (proxyType)
                {
                    case ProxyType.Http:
                        httpProxyUrl = proxyUrl;
                        break;

                    case ProxyType.Https:
                        httpsProxyUrl = proxyUrl;
                        break;
                }
            }

            return (httpProxyUrl, httpsProxyUrl);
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
