namespace Peldera.SourceResolver.GoModules
{
    /// <summary>
    /// Marks the Go modules resolver assembly for the registrar module.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
