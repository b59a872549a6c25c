namespace Peldera.SourceResolver.FolderAnalysis
{
    /// <summary>
    /// This class serves to mark the Source Resolver assembly.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
