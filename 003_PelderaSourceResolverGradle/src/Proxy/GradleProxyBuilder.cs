/*
 * Turns the scan's configured proxies into JVM system-property arguments for a Gradle command
 * line. GetProxy takes the HTTPS entry, else the HTTP one, and returns an empty string when
 * neither exists. The chosen proxy is always written as https.* properties, and user and password
 * are added only when both are set.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Gradle.Proxy
{
    public sealed class GradleProxyBuilder : IGradleProxyBuilder, IProxyBuilder<string>
    {
        private const string ProxyArgsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
        private const string ProxyArgsAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1} -Dhttps.proxyUser={2} -Dhttps.proxyPassword={3}";

        public string GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
        {
            Infrastructure.HttpRequests.Proxy defaultProxy = GetDefaultProxy(proxies);
            if (defaultProxy == null)
            {
                return string.Empty;
            }

            string proxyArgs = BuildProxyArgs(defaultProxy);
            if (!string.IsNullOrEmpty(proxyArgs))
            {
                return proxyArgs;
            }

            return string.Empty;
        }
        private Infrastructure.HttpRequests.Proxy GetDefaultProxy(
            IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            // HTTPS wins when both keys exist; an HTTP-only proxy is still emitted under the
            // https.* property names.
            if (scanArgumentsProxies.ContainsKey(ProxyType.Https))
            {
                return scanArgumentsProxies[ProxyType.Https];
            }

            if (scanArgumentsProxies.ContainsKey(ProxyType.Http))
            {
                return scanArgumentsProxies[ProxyType.Http];
            }

            return null;
        }

        private string BuildProxyArgs(Infrastructure.HttpRequests.Proxy proxyData)
        {
            // If either credential is null or empty, both are dropped: host h, port 8080 and no
            // password give "-Dhttps.proxyHost=h -Dhttps.proxyPort=8080".
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyArgsNoAuth, proxyData.Host, proxyData.Port);
            }

            return string.Format(
                ProxyArgsAuth,
                proxyData.Host,
                proxyData.Port,
                proxyData.User,
                proxyData.Password);
        }
    }
}
