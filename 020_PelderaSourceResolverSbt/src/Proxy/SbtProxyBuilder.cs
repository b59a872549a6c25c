/*
 * Builds the JVM proxy options string for sbt from the scan's configured proxies. It prefers an
 * Https entry over an Http one and returns an empty string when neither exists.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Sbt.Proxy
{
    public sealed class SbtProxyBuilder : ISbtProxyBuilder
    {
        /// <summary>
        /// Both templates set the https.* properties even when the chosen proxy came from the Http
        /// entry, and the options are separated by spaces.
        /// </summary>
        private const string ProxyArgsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
        private const string ProxyArgsAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1} -Dhttps.proxyUser={2} -Dhttps.proxyPassword={3}";

        public string GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
        {
            Infrastructure.HttpRequests.Proxy defaultProxy = GetDefaultProxy(proxies);

            if (defaultProxy == null)
                return string.Empty;

            string proxyArgs = BuildProxyArgs(defaultProxy);

            // string.Format on these templates never yields an empty string, so once a proxy is
            // found its arguments are returned.
            if (!string.IsNullOrEmpty(proxyArgs)) 
                return proxyArgs;
            
            return string.Empty;
        }

        private Infrastructure.HttpRequests.Proxy GetDefaultProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            if (scanArgumentsProxies.ContainsKey(ProxyType.Https))
                return scanArgumentsProxies[ProxyType.Https];
            if (scanArgumentsProxies.ContainsKey(ProxyType.Http))
                return scanArgumentsProxies[ProxyType.Http];
            
            return null;
        }

        private string BuildProxyArgs(Infrastructure.HttpRequests.Proxy proxyData)
        {
            // Credentials are added only when both user and password are non-empty. For example,
            // host h, port 8080 and no password give -Dhttps.proxyHost=h -Dhttps.proxyPort=8080.
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyArgsNoAuth, proxyData.Host, proxyData.Port);
            }
            
            return string.Format(ProxyArgsAuth, proxyData.Host, proxyData.Port, proxyData.User, proxyData.Password);
        }
    }
}
