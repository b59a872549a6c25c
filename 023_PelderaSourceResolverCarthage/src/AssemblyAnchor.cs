namespace Peldera.SourceResolver.Carthage
{
    /// <summary>
    /// Empty marker type; its assembly is what CarthageRegistrarModule scans for implementations to
    /// register.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
