/*
 * File names that mark a Poetry project: the manifest and the lock file that sits beside it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
public static class Constants
{
    public const string ManifestFileName = "pyproject.toml";
    public const string LockFileName = "poetry.lock";
}
