namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    /// <summary>
    /// Proxy settings as plain strings; Port is concatenated into a URI and is never parsed as a
    /// number.
    /// </summary>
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
    }
}
