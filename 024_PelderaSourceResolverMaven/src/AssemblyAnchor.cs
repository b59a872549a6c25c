/*
 * Empty marker type whose assembly the Maven registrar module scans for registrations.
 */
namespace Peldera.SourceResolver.Maven;

public sealed class AssemblyAnchor
{
}
