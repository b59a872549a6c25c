namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// Empty marker type; its assembly is what NugetRegistrarModule scans for implementations to
/// register.
/// </summary>
public sealed class AssemblyAnchor
{
}
