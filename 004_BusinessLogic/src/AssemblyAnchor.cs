namespace BusinessLogic;

/// <summary>
/// Empty type whose only role is to name this assembly, for the container's assembly scan.
/// </summary>
public sealed class AssemblyAnchor
{
}
