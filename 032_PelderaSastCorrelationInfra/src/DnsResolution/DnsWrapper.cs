/*
 * Puts the static Dns.GetHostEntryAsync behind IDnsWrapper, so callers depend on an interface
 * instead of a static call.
 */
using System.Net;
using System.Threading.Tasks;

namespace Peldera.SastCorrelationInfra.DnsResolution
{
    internal class DnsWrapper : IDnsWrapper
    {
        public async Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress)
        {
            return await Dns.GetHostEntryAsync(hostNameOrAddress);
        }
    }
}
