/*
 * Claims names that start with "mcr.microsoft.com" (a case-sensitive prefix test) and strips the
 * host from them; it returns null for all other names.
 */
using Peldera.SourceResolver.Docker.AuthorizationToken;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;

/// <summary>
/// MicrosoftContainerRegistryService
/// </summary>
public sealed class MicrosoftExtractor : IRepositoryExtractor
{
    private const string Repository = "mcr.microsoft.com";

    /// <inheritdoc />
    public int Priority => 01;

    /// <inheritdoc />
    public ContainerRegistryInfoDto? GetContainerRegistry(string image)
    {
        if (!image.StartsWith(Repository))
        {
            return null;
        }

        // Everything after the first '/' is the image: "mcr.microsoft.com/dotnet/aspnet" gives
        // "dotnet/aspnet"; with no '/', IndexOf gives -1, the slice starts at 0 and the whole name
        // is kept.
        var imageName = image[(image.IndexOf('/') + 1)..];
        return new ContainerRegistryInfoDto(ContainerRegistry.MicrosoftContainerRegistry, imageName, Repository);
    }
}
