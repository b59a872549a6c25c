using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution.Decorators;

public interface IWriteToS3Configuration
{
    /// <summary>
    /// The bucket that keeps the commands' output and the tools' logs.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    string BucketName { get; }
}
