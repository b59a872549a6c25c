/*
 * Recognises Amazon ECR image references and splits them into registry host and repository path;
 * for any other name it returns null, so the next extractor by priority is tried.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Docker.AuthorizationToken;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;

/// <summary>
/// ECRContainerRegistryService
/// </summary>
public sealed class EcrExtractor : IRepositoryExtractor
{
    // Matches https://docs.aws.amazon.com/AmazonECR/latest/userguide/docker-pull-ecr-image.html
    private static readonly Regex AwsEcrRepositoryRegex =
        new(@"^[0-9]{12}\.dkr\.ecr\.[a-z]{2}\-[a-z]{4,9}\-[0-9]{1}\.amazonaws\.com(((\/){1}(.*))?)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <inheritdoc />
    public int Priority => 02;

    /// <inheritdoc />
    public ContainerRegistryInfoDto? GetContainerRegistry(string image)
    {
        if (!AwsEcrRepositoryRegex.IsMatch(image))
        {
            return null;
        }

        // The host is the text before the first '/', the image the rest:
        // "123456789012.dkr.ecr.eu-west-1.amazonaws.com/team/app" gives host
        // "123456789012.dkr.ecr.eu-west-1.amazonaws.com" and image "team/app".
        var host = image[..image.IndexOf('/')];
        var imageName = image[(image.IndexOf('/') + 1)..];

        return new ContainerRegistryInfoDto(ContainerRegistry.EcrContainerRegistry, imageName, host);
    }
}
