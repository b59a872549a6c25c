/*
 * Adapts Carthage packages to the rest of the resolver. It parses one entry line through
 * PackageFactory and splits manifest text into lines for a CarthageManifestFile. It also derives a
 * folder name and builds a ResolvedDependencyV2 whose URL and version follow the repository type
 * and constraint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.Carthage.PackageDownloader;
using Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Carthage.Extensions
{
    public static class CarthagePackageExtensions
    {
        public static CarthagePackage ToCarthagePackage(this string packageEntry, PackageOrigin origin)
            => PackageFactory.LoadPackage(origin, packageEntry);

        /// <summary>
        /// Lines are yielded lazily, so the reader is created only when the sequence is enumerated
        /// and is disposed when enumeration finishes; ReadLine accepts \n, \r\n and \r endings.
        /// </summary>
        static IEnumerable<string> GetLines(this string content)
        {
            using var memory = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
            using var reader = new StreamReader(memory);

            while (!reader.EndOfStream)
                yield return reader.ReadLine();
        }

        public static CarthageManifestFile ToCarthagePackageManifestFile(this string content, PackageOrigin origin, ManifestOrigin manifestOrigin, string filename)
        {
            return new CarthageManifestFile(origin, manifestOrigin, filename, content.GetLines());
        }

        public static string ToResolvedUrl(this CarthagePackage package, IRestClient httpClient)
        {
            var (_, version) = package.VersionConstraint;

            return package.RepositoryType switch
            {
                PackageRepositoryType.Binary => new CarthageBinaryPackageService(httpClient)
                    .GetUrlForVersion(package.Url, version),
                PackageRepositoryType.Github => package.Url,
                PackageRepositoryType.Git => package.Url,
                PackageRepositoryType.Unknown => package.Url,
                _ => package.Url
            };
        }

        static string ResolvedVersionTag(this CarthagePackage package)
        {
            var (constraint, version) = package.VersionConstraint;

            return constraint switch
            {
                PackageVersionConstraint.Any => "latest",
                _ => version
            };
        }

        public static string FolderPath(this CarthagePackage package)
        {
            var splitted = package.Url.Trim('"').Split('/', StringSplitOptions.None);

            var lastElement = splitted[splitted.Length - 1];
            var index = lastElement.LastIndexOf('.');

            return index <= 0 ? lastElement : lastElement.Substring(0, index);
        }

        public static ResolvedDependencyV2 ToResolvedDependencyV2(
            this CarthagePackage package,
            IRestClient httpClient,
            bool isDirect,
            bool isDevelopment)
        {
            var (_, version) = package.VersionConstraint;
            // An unconstrained package carries no version of its own, so ResolvedVersionTag
            // supplies "latest" for the Any kind.
            if (package.VersionConstraint is AnyVersion)
                version = package.ResolvedVersionTag();
            
            version = version.Trim('"');

            var url = package.ToResolvedUrl(httpClient).Trim('"');

            if (!string.IsNullOrWhiteSpace(url) && package.RepositoryType == PackageRepositoryType.Github)
            {
                // For GitHub packages every slash becomes a colon, so "owner/repo" becomes
                // "owner:repo".
                url = url.Replace('/', ':');
            }

            // Falls back to the manifest URL when the resolved URL is empty after its quotes are
            // trimmed.
            if (string.IsNullOrEmpty(url))
                url = package.Url.Trim('"');
            
            // Each call creates a new Guid, so converting the same package twice gives
            // dependencies with different ids.
            return ResolvedDependencyCreatorV2.CreateCarthage(Guid.NewGuid(), url, version, isDirect, isDevelopment);
        }
    }
}
