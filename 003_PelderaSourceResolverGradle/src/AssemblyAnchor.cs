namespace Peldera.SourceResolver.Gradle
{
    /// <summary>
    /// Empty marker type; its assembly is what GradleRegistrarModule scans for implementations to
    /// register.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
