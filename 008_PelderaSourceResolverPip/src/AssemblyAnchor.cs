namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// This class serves to mark the Pip resolver assembly.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
