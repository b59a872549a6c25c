namespace Peldera.SourceResolver.Sbt;

/// <summary>
/// Empty marker type; its assembly is what SbtRegistrarModule scans for implementations to
/// register.
/// </summary>
public sealed class AssemblyAnchor
{
}
