/*
 * Turns the scan's proxy settings into environment variables for the restore commands, one
 * http_proxy or https_proxy entry per configured proxy type, merged into a single dictionary.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget.Proxy
{
    public sealed class NugetProxyBuilder : INugetProxyBuilder
    {

        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            var proxyArgument = new Dictionary<string, string>();

            foreach (var (key, value) in scanArgumentsProxies)
            {
                var proxyDictionary =  BuildProxy(key,value);
                
                proxyArgument.AddRange(proxyDictionary);
            }

            return proxyArgument;
        }
        
        private static IDictionary<string, string> BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
        {
            var proxyArgument = new Dictionary<string, string>();
            // Proxy types other than Http and Https get an empty protocol, which gives the key
            // '_proxy'.
            var protocol = proxyType switch
            {
                ProxyType.Http => "http",
                ProxyType.Https => "https",
                _ => string.Empty
            };

            // Credentials are embedded only when both user and password are non-empty; they are
            // percent-escaped, so a user 'a b' appears as 'a%20b'. The URL scheme is http for both
            // keys.
            if (value.User.IsNullOrEmpty() || value.Password.IsNullOrEmpty())
            {
                proxyArgument.Add($"{protocol}_proxy", $"http://{value.Host}:{value.Port}");
            }
            else
            {
                proxyArgument.Add($"{protocol}_proxy", $"http://{Uri.EscapeDataString(value.User)}:{Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}");
            }

            return proxyArgument;
        }
        
       
    }
}
