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
    }

    /// <summary>
    /// Defines what kind of proxy will be used
    /// </summary>
    public enum ProxyType
    {
        HTTP,
        HTTPS
    }
}
