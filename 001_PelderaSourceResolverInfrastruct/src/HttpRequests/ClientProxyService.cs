/*
 * Builds the HTTP proxy for outgoing clients from the proxies in the scan arguments. An HTTPS
 * entry is preferred over an HTTP one, and when neither exists the result is null.
 */
namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    using System;
    using Peldera.Logging.Abstractions.Interfaces;
    using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

    public sealed class ClientProxyService : IClientProxyService
    {
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;

        public ClientProxyService(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            // Scan arguments are read once at construction, so later changes to the provider are
            // not seen.
            this._scanArguments = scanArgumentsProvider.GetScanArguments();
            this._logger        = logger;
        }

        /// <inheritdoc />
        public System.Net.WebProxy? GetClientProxy()
        {
            // Null means no explicit proxy is set on the client.
            if (this._scanArguments.Proxies == null ||
                !this._scanArguments.Proxies.ContainsKey(ProxyType.HTTP) &&
                !this._scanArguments.Proxies.ContainsKey(ProxyType.HTTPS)) return null;

            try
            {
                return this.GetProxyVariables().ToWebProxy();
            } catch (Exception ex)
            {
                this._logger.Error($"An error occurred while configuring the proxy!", ex);
                // The error is logged and then rethrown, so a bad proxy entry fails the caller.
                throw;
            }
        }

        public Proxy GetProxyVariables()
        {
            // This expects Proxies to hold an HTTP or HTTPS entry, which GetClientProxy checks
            // first. When both exist, the HTTPS one is used.
            if (!this._scanArguments.Proxies!.ContainsKey(ProxyType.HTTPS))
                return this._scanArguments.Proxies![ProxyType.HTTP];

            return this._scanArguments.Proxies![ProxyType.HTTPS];
        }
    }
}
