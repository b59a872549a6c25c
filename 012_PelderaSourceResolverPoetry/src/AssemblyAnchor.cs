namespace Peldera.SourceResolver.Poetry;

/// <summary>
/// This class serves to mark the Poetry resolver assembly.
/// </summary>
public sealed class AssemblyAnchor
{
}
