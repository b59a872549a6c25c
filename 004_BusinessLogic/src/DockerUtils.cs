namespace BusinessLogic;

/// <summary>
/// The docker command and the arguments that the CLI runs it with.
/// </summary>
public static class DockerUtils
{
    public const string DockerExecutable = "docker";

    public const string DockerVersionArg = "version";

    private const string DockerSaveArgs = "save -o \"{0}\" {1}";

    /// <summary>
    /// Arguments that save one image (name:tag) to a docker-save archive at archivePath.
    /// </summary>
    public static string GetDockerSaveArgs(string archivePath, string image) => string.Format(DockerSaveArgs, archivePath, image);
}
