namespace Peldera.SourceResolver.Composer
{
    /// <summary>
    /// This class serves to mark the Composer resolver assembly.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
