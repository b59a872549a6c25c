namespace Peldera.SourceResolver.Npm
{
    /// <summary>
    /// Empty marker type; its assembly is what NpmRegistrarModule scans for implementations to
    /// register.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
