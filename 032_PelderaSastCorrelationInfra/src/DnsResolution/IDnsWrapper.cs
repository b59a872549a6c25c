/*
 * Puts host-name resolution behind an interface so it can be replaced.
 */
using System.Net;
using System.Threading.Tasks;

namespace Peldera.SastCorrelationInfra.DnsResolution
{
    public interface IDnsWrapper
    {
        Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress);
    }
}
