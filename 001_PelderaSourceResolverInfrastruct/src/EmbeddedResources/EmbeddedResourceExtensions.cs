/*
 * Opens a manifest resource stream for an EmbeddedResourceKey and throws InvalidOperationException
 * instead of returning null when no resource matches. The caller owns the returned stream and must
 * dispose it.
 */
namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    using System;
    using System.IO;

    /// <summary>
    /// Provides extension points for working with embedded resources
    /// </summary>
    public static class EmbeddedResourceExtensions
    {
        public static Stream OpenResourceStream(this EmbeddedResourceKey @this)
        {
            // The name is resolved against the type's namespace, so MyApp.Models.MyModel with
            // "table.sql" looks up "MyApp.Models.table.sql".
            Stream? stream = @this.ResourceAssembly.GetManifestResourceStream(
                @this.ResourceNamespaceType,
                @this.ResourceName);

            if (stream == null)
            {
                throw new InvalidOperationException(
                    $"Cannot extract embedded resource {@this.ResourceName} from {@this.ResourceAssembly} assembly");
            }

            return stream;
        }
    }
}
