namespace Peldera.SourceResolver.Docker.BuildArguments;

/// <summary>
/// Replaces build arguments ($NAME, ${NAME}) in the image names and tags of FROM lines.
/// </summary>
public interface IBuildArgumentReplacementService
{
    /// <summary>
    /// Reads the build argument values of the options' settings files and the ARG defaults that each
    /// of its container files declares before its first FROM. Null options leave nothing collected.
    /// </summary>
    void CollectScanArguments(DockerResolveOptions? dockerResolveOptions);

    /// <summary>
    /// The value with each known build argument replaced: a settings file's value wins over the ARG
    /// default of the container file; an unknown argument stays as written.
    /// </summary>
    string ReplaceImageName(string value, string dockerFile);
}
