using System.Net;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    /// <summary>
    /// Supplies the proxy the user configured for outgoing requests.
    /// </summary>
    public interface IClientProxyService
    {
        /// <summary>
        /// Gets the client proxy configured by the user.
        /// </summary>
        WebProxy GetClientProxy();

        /// <summary>
        /// The scan's proxy settings: the HTTPS entry, or the HTTP one when there is none.
        /// </summary>
        Proxy GetProxyVariables();
    }

    /// <summary>
    /// Defines what kind of proxy will be used
    /// </summary>
    public enum ProxyType
    {
        HTTP,
        HTTPS,

        /// <summary>
        /// A proxy for every protocol, used in preference to HTTP where a tool takes one proxy.
        /// </summary>
        All,

        /// <summary>
        /// The proxy for the sites the network does not reach directly.
        /// </summary>
        ForbiddenSites,

        // The names the proxy builders use for the types above.
        Http = HTTP,
        Https = HTTPS
    }
}
