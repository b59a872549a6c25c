namespace Peldera.SourceResolver.Sbt;

/// <summary>
/// Anchor type for resource lookup; the private constructor keeps it from being instantiated.
/// </summary>
public sealed class NamespaceProvider
{
    // Required in order to get base namespace name for embedded resources
    private NamespaceProvider()
    {
    }
}
