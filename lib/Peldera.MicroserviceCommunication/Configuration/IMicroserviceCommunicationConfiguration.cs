using Peldera.Infra;

namespace Peldera.MicroserviceCommunication.Configuration;

/// <summary>
/// Read from environment variables by ConfigurationProvider.
/// </summary>
public interface IMicroserviceCommunicationConfiguration
{
    /// <summary>
    /// Sent as Cx-Caller-Name on outgoing calls.
    /// </summary>
    [ConfigurationOptions(Alias = "SERVICENAME", AllowDefault = true)]
    string ServiceName { get; }

    /// <summary>
    /// Whether service-to-service calls say Cx-Authentication-Type: service.
    /// </summary>
    [ConfigurationOptions(DefaultValue = true)]
    bool EnableServiceAuthentication { get; }
}
