/*
 * Proxy settings kept as strings and turned into a System.Net.WebProxy on demand.
 */
namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public sealed class Proxy
    {
        public string? Host
        {
            get;
            set;
        }

        public string? Port
        {
            get;
            set;
        }

        public string? User
        {
            get;
            set;
        }

        public string? Password
        {
            get;
            set;
        }

        /// <summary>
        /// The proxy as a WebProxy, on http:// when the host names no scheme.
        /// </summary>
        public System.Net.WebProxy ToWebProxy()
        {
            var webProxy = new System.Net.WebProxy(
                new System.Uri(
                    (this.Host.StartsWith("http") ? this.Host : $"http://{this.Host}") +
                    ":" + this.Port));

            // Credentials are attached only when both user and password are non-empty; otherwise
            // the proxy is used without authentication.
            if (!string.IsNullOrEmpty(this.User) &&
                !string.IsNullOrEmpty(this.Password))
                webProxy.Credentials =
                    new System.Net.NetworkCredential(this.User, this.Password);

            return webProxy;
        }
    }
}
