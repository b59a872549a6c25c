namespace Peldera.SourceResolver.Yarn
{
    /// <summary>
    /// Empty marker type; its assembly is what YarnRegistrarModule scans for implementations to
    /// register.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
