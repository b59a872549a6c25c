/*
 * Turns scan proxy settings into environment variables for composer, one entry per proxy, keyed
 * http_proxy or https_proxy.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Composer.Proxy
{
	public sealed class ComposerProxyBuilder : IComposerProxyBuilder
	{
		public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
		{
			var composerProxy = new Dictionary<string, string>();
			foreach (var (proxyType, value) in scanArgumentsProxies)
			{
				var (key, proxyValue) = this.BuildProxy(proxyType, value);
				// Add throws on a repeated key, e.g. two proxy types outside Http and Https both
				// become _proxy.
				composerProxy.Add(key, proxyValue);
			}

			return composerProxy;
		}

		private (string key, string value) BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
		{
			var key = proxyType switch
			{
				ProxyType.Http => "http",
				ProxyType.Https => "https",
				_ => string.Empty
			};
			// User and password are URL-escaped and included only when both are non-null; every
			// value uses the http scheme with host and port.
			var proxyValue = value.User == null || value.Password == null ? $"http://{value.Host}:{value.Port}" : $"http://{Uri.EscapeDataString(value.User)}:{Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}";
			return ($"{key}_proxy", proxyValue.Trim());
		}
	}
}
