namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

/// <summary>
/// A CA certificate file that an environment's tools read: where it is mounted and its name.
/// </summary>
public sealed record Certificate(string MountPath, string CertName)
{
    public static readonly Certificate Empty = new(string.Empty, string.Empty);
}
