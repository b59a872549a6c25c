using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    /// <summary>
    /// Client of the service that keeps each project's registry settings.
    /// </summary>
    public interface IRegistriesConfiguration
    {
        Task<RegistriesConfiguration.ListOfConfigurationModels> GetConfigurationsForProject_Grpc(string projectId);
    }
}
