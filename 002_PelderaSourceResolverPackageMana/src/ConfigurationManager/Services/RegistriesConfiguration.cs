using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Messages = Peldera.SourceResolver.PackageManagersDomain.Services.RegistriesConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Services
{
    /// <summary>
    /// Reads a project's configurations from the registries-configuration service at the address in
    /// the environment variable RegistriesConfigurationUrl, as JSON from
    /// {address}/projects/{projectId}/configurations. Without an address there are none.
    /// </summary>
    public sealed class RegistriesConfiguration : IRegistriesConfiguration
    {
        private static readonly HttpClient HttpClient = new();

        public async Task<Messages.ListOfConfigurationModels> GetConfigurationsForProject_Grpc(string projectId)
        {
            var address = Environment.GetEnvironmentVariable("RegistriesConfigurationUrl");
            if (string.IsNullOrEmpty(address))
            {
                return new Messages.ListOfConfigurationModels();
            }

            var json = await HttpClient.GetStringAsync($"{address.TrimEnd('/')}/projects/{Uri.EscapeDataString(projectId)}/configurations");
            return JsonConvert.DeserializeObject<Messages.ListOfConfigurationModels>(json) ?? new Messages.ListOfConfigurationModels();
        }
    }
}
