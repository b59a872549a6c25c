/*
 * Has no instances; the templates use it as the type argument of EmbeddedResourceKey.
 */
namespace Peldera.SourceResolver.Gradle.Fallback.Templates
{
    public sealed class NamespaceProvider
    {
        private NamespaceProvider()
        {
        }
    }
}
