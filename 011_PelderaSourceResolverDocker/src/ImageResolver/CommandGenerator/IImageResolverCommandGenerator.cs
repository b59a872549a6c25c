using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;

/// <summary>
/// Builds the command lines of the image resolver CLI's two verbs.
/// </summary>
public interface IImageResolverCommandGenerator
{
    string ExecutablePath { get; }

    string BuildDockerFilesResolutionCommand(string baseDirectory, string scanId, string tenantId,
        string outputFilePath, IEnumerable<string> relativeDockerFilePaths,
        IEnumerable<string>? relativeSettingsFilePaths = null, Proxy? proxy = null);

    string BuildImagesResolutionCommand(IEnumerable<string> images, string outputFilePath, string scanId,
        string tenantId, Proxy? proxy = null);

    /// <summary>
    /// The folder the CLI writes its logs to.
    /// </summary>
    string GetLogsDirectory();
}
