using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver;

/// <summary>
/// The library's default contexts: commands run as the service's own account, and the project
/// context holds the folder, the scan arguments and the private dependency of the scan.
/// </summary>
public sealed class SourceResolverContextProvider : ISourceResolverContextProvider
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public SourceResolverContextProvider(IOperatingSystemProvider operatingSystemProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
    }

    public IUserContext GetUserContext(IScanArguments scanArguments) =>
        new DefaultUserContext(scanArguments, _operatingSystemProvider);

    public Task<IProjectContext> CreateProjectContext(string projectRootPath, string temporaryFilesPath,
        ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo) =>
        Task.FromResult<IProjectContext>(new ProjectContext(projectRootPath, scanArguments, privateDependencyInfo));
}
