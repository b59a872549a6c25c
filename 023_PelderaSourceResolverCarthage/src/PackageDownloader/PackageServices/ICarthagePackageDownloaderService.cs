/*
 * Collects manifest files for any package reference under a local base path, and gives the
 * package's release version.
 */
namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    using System.Collections.Generic;

    using Peldera.SourceResolver.Carthage.DTO;


    public interface ICarthagePackageDownloaderService
    {
        IEnumerable<CarthageManifestFile> CollectInformationFromPackageReference(CarthagePackage package, string localBasePath);
        string GetReleaseVersion(CarthagePackage package);
    }
}
