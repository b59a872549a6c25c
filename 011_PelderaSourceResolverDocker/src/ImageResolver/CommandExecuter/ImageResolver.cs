/*
 * Helpers for the image resolver: a case-insensitive check for the "test" scope, and a uniquely
 * named working folder under the project path.
 */
using static System.StringComparison;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;


namespace Peldera.SourceResolver.Docker.ImageResolver.CommandExecuter;


internal static class ImageResolver
{
    private const string DevelopmentScopeName = "test";

    internal static bool IsDevelopmentScope(this string scope)
    {
        return DevelopmentScopeName.Equals(scope, InvariantCultureIgnoreCase);
    }

    public static DisposableFolder GetLocalRepository(string projectPath, IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        // Path.GetRandomFileName returns a random 8.3 name; dropping its extension leaves an
        // eight-character suffix, e.g. "image-resolver-repository-k3j2x9qa".
        return new DisposableFolder(
            Path.Combine(projectPath, "image-resolver-repository-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName())),
            logger, operatingSystemProvider);
    }
}
