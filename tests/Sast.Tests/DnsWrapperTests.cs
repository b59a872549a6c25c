/*
 * Loads the SAST client configuration from environment variables, resolves its proxy host through
 * DnsWrapper and expects at least one loopback address for localhost. The finally block clears
 * both variables again so later tests start with them unset.
 */
using System.Net;
using Peldera.Infra;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.DnsResolution;
using Xunit;

namespace Sast.Tests;

public class DnsWrapperTests
{
    [Fact]
    public async Task ResolvesTheConfiguredProxyHost()
    {
        Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastProxyApiVersion), "v1");
        Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastProxyHost), "localhost");
        try
        {
            var host = ConfigurationProvider.LoadFromEnvironmentVariables<ISastClientConfiguration>().SastProxyHost;

            var entry = await new DnsWrapper().GetHostEntryAsync(host);

            Assert.Contains(entry.AddressList, IPAddress.IsLoopback);
        }
        finally
        {
            Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastProxyApiVersion), null);
            Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastProxyHost), null);
        }
    }
}
