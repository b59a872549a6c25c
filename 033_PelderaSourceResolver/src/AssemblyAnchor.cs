/*
 * An empty internal sealed class with no members and no behavior.
 */
namespace Peldera.SourceResolver;

internal sealed class AssemblyAnchor
{
}
