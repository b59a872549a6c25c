/*
 * Routes a Carthage package to the service that collects manifest files for it. Git URLs that
 * point at GitHub are rewritten into GitHub packages, other Git URLs go to the Git service, and
 * binary or unknown packages yield no files. Release tags are always requested from the GitHub
 * service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthagePackageDownloaderService : ICarthagePackageDownloaderService
    {
        private readonly ICarthageGithubPackageService _githubService;
        private readonly ICarthageGitPackageService _gitService;

        private static readonly Regex GithubSourceRecognizer = new Regex(
            @"^(https://(www\.)?github\.com/|git@)(?<path>[\w\-_\.]+/(\w|-|_|(?!\.git$)\.)+)(\.git)?$",
            RegexOptions.Compiled);

        public CarthagePackageDownloaderService(ICarthageGithubPackageService githubService, ICarthageGitPackageService gitService)
        {
            _githubService = githubService;
            _gitService = gitService;
        }

        public IEnumerable<CarthageManifestFile> CollectInformationFromPackageReference(CarthagePackage package, string localBasePath)
        {
            switch (package.RepositoryType)
            {
                case PackageRepositoryType.Git:
                    if (IsGithubUrl(package, out var newGithubPath))
                    {
                        // Rebuilds the package with the same origin and constraint, but with the
                        // GitHub type and the owner/repo path.
                        var (origin, _, _, constraint) = package;
                        package = new CarthagePackage(origin, PackageRepositoryType.Github, newGithubPath, constraint);
                        return _githubService.CollectGithubRepositoryInformationFromPackageReference(package, localBasePath);
                    }

                    return _gitService.CollectGitRepositoryInformationFromPackageReference(package, localBasePath);
                
                case PackageRepositoryType.Github:
                    return _githubService.CollectGithubRepositoryInformationFromPackageReference(package, localBasePath);

                case PackageRepositoryType.Binary:
                    return Enumerable.Empty<CarthageManifestFile>();
                default:
                    return Enumerable.Empty<CarthageManifestFile>();
            }
        }

        public static bool IsGithubUrl(
            CarthagePackage package,
            out string newGithubPath)
        {
            var originPath = package.Url.Trim('"');
            // If the pattern does not match, Replace returns the trimmed URL unchanged; the
            // returned flag comes only from the prefix checks, not from whether the pattern
            // matched.
            newGithubPath = GithubSourceRecognizer.Replace(originPath, "${path}");
            return originPath.StartsWith("https://github.com") || originPath.StartsWith("https://www.github.com") || originPath.StartsWith("git@github.com");
        }

        public string GetReleaseVersion(CarthagePackage package) => _githubService.GetReleaseTagForPackage(package);
    }
}
