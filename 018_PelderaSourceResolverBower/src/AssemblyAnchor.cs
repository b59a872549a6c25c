namespace Peldera.SourceResolver.Bower
{
    /// <summary>
    /// This class serves to mark the Bower resolver assembly.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
