namespace Peldera.SourceResolver.Docker.ImageResolver.LogHandler;

/// <summary>
/// Handles the log files that a run of the image resolver CLI left.
/// </summary>
public interface IImageResolverLogHandler
{
    void CollectLogFiles(string logsDirectory);
}
