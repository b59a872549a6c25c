/*
 * Binary package lookups: listing the versions available at a URL, getting the URL for one version
 * from a package list URL, and getting a package's URL.
 */
namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    using System.Collections.Generic;
    using System.Net.Http;

    using DTO;

    public interface ICarthageBinaryPackageService
    {
        IEnumerable<string> GetBinaryPackageVersions(string url);
        string GetUrlForVersion(string binaryPackageListUrl, string version);
        string GetUrl(CarthagePackage package);
    }
}
