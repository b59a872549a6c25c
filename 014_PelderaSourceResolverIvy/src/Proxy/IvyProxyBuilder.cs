/*
 * Turns the scan's proxy settings into an ANT_OPTS environment entry that holds Java system
 * properties for the Ant run. GetProxy picks the HTTPS proxy if present, else the HTTP one, and
 * returns an empty map when neither exists.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Ivy.Proxy
{
    public sealed class IvyProxyBuilder : IIvyProxyBuilder
    {
        private const string ProxyArgsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
        private const string ProxyArgsAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1} -Dhttps.proxyUser={2} -Dhttps.proxyPassword={3}";
        private const string AntOptsEnvVar = "ANT_OPTS";

        /// <summary>
        /// Get the proxy environment variable
        /// </summary>
        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
        {
            var antEnv = new Dictionary<string, string>();

            var proxyData = GetDefaultProxy(proxies);
            if (proxyData == null)
            {
                return antEnv;
            }
            
            // Only https.proxy properties are written, even when the HTTP proxy is the one chosen.
            var antOpts = BuildProxyArgs(proxyData);
            if (string.IsNullOrEmpty(antOpts))
            {
                return antEnv;
            }

            // ANT_OPTS is the only key set, so the map holds at most one entry.
            antEnv[AntOptsEnvVar] = antOpts;

            return antEnv;
        }

        /// <summary>
        /// Get the default (HTTPS or HTTP) proxy from the proxies provided
        /// </summary>
        /// <param name="scanArgumentsProxies">The proxies provided</param>
        /// <returns>The default proxy, use HTTPS if defined otherwise HTTP</returns>
        private Infrastructure.HttpRequests.Proxy GetDefaultProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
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
            // Credentials are added only when both user and password are non-empty. For example,
            // host h, port 8080 and no password give -Dhttps.proxyHost=h -Dhttps.proxyPort=8080.
            return string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password) 
                ? string.Format(ProxyArgsNoAuth, proxyData.Host, proxyData.Port) 
                : string.Format(ProxyArgsAuth, proxyData.Host, proxyData.Port, proxyData.User, proxyData.Password);
        }
    }
}
