namespace Peldera.SourceResolver.SwiftPm
{
    /// <summary>
    /// Marks the SwiftPm resolver assembly for the registrar module.
    /// </summary>
    public sealed class AssemblyAnchor
    {
    }
}
