/*
 * Per-file options that the analyzer builds for Poetry: the manifest path, the sibling lock file
 * when one exists, and whether the entry is skipped.
 */
using System.Diagnostics.CodeAnalysis;
using CleanArchitecture.Attributes;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
[ConfigurationBinding]
public sealed class PoetryResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    
    /// <summary>
    /// Null means no poetry.lock was found next to the manifest, which makes PoetryService run
    /// poetry install before reading the tree.
    /// </summary>
    public string? LockFile { get; }

    public bool FileShouldNotBeResolved { get; }
    
    public PoetryResolveOptions(string manifestFile, string? lockFile = null, bool fileShouldNotBeResolved = false) 
        : base(DependencyType.Poetry, nameof(PoetryDependencyResolver))
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        FileShouldNotBeResolved = fileShouldNotBeResolved;
    }
}
