/*
 * Collects manifest files for a Git package reference, given a local base path to work under.
 */
namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using Peldera.SourceResolver.Carthage.DTO;

    public interface ICarthageGitPackageService
    {
        IEnumerable<CarthageManifestFile> CollectGitRepositoryInformationFromPackageReference(CarthagePackage package, string localBasePath);
    }
}
