/*
 * Collects manifest files for a Github package reference under a local base path, and gives the
 * package's release tag.
 */
namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    using System.Collections.Generic;

    using Peldera.SourceResolver.Carthage.DTO;

    public interface ICarthageGithubPackageService
    {
        IEnumerable<CarthageManifestFile> CollectGithubRepositoryInformationFromPackageReference(CarthagePackage package, string localBasePath);
        string GetReleaseTagForPackage(CarthagePackage package);
    }
}
