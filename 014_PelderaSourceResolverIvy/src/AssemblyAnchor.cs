/*
 * Empty marker type; IvyRegistrarModule scans its assembly for types to register.
 */
namespace Peldera.SourceResolver.Ivy
{
    public sealed class AssemblyAnchor
    {
    }
}
