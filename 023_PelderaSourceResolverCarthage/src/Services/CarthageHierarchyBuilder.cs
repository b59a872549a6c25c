/*
 * Walks Carthage manifests recursively and records each package as a node, with parent links, in
 * the resolution service passed to HierarchyBuilder. The top level reads the resolved manifest if
 * it has content, else the plain one, then the private one. Each line becomes a package that
 * RecursiveBuildDependenciesTree converts, de-duplicates by repository type and unquoted URL, adds
 * and links to its parent. A package's own manifests then come from a local Carthage/Checkouts
 * folder when present, otherwise from the package downloader, and are walked the same way. A
 * failure on one package marks the status Incomplete instead of stopping the walk.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Carthage.Extensions;
using Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Carthage.Services
{
    public sealed class CarthageHierarchyBuilder: ICarthageHierarchyBuilder
    {
        private readonly IRestClient _httpClient;
        /// <summary>
        /// Replaced at the start of every HierarchyBuilder call and read by all the helpers below.
        /// </summary>
        private IDependencyResolutionService _dependencyResolutionService;
        private readonly ICarthagePackageDownloaderService _packageDownloader;
        private static string CarthageCheckouts => Path.Combine("Carthage", "Checkouts");
        private static string Cartfile => "Cartfile";
        private static string CartfileResolved => "Cartfile.resolved";
        private static string CartfilePrivate => "Cartfile.private";

        /// <summary>
        /// Example: type Github with url "\"owner/repo\"" gives "Github:owner/repo". Trimming the
        /// quotes lets quoted and unquoted spellings share one key.
        /// </summary>
        private static string GetPackageGenericIdentifier(CarthagePackage package)
            => $"{package.RepositoryType}:{package.Url.Trim('\"')}";

        private bool TryGetEquivalentDependency(CarthagePackage package,
            out ResolvedDependencyV2 dependency) =>
            _resolvedDeps.TryGetValue(GetPackageGenericIdentifier(package), out dependency);

        private void AddResolvedDependency(CarthagePackage package, ResolvedDependencyV2 dependency) =>
            _resolvedDeps[GetPackageGenericIdentifier(package)] = dependency;

        /// <summary>
        /// The first dependency stored under an identifier stays for the lifetime of this builder
        /// instance.
        /// </summary>
        private readonly IDictionary<string, ResolvedDependencyV2> _resolvedDeps =
            new System.Collections.Concurrent.ConcurrentDictionary<string, ResolvedDependencyV2>();

        public CarthageHierarchyBuilder(IRestClient httpClient, ICarthagePackageDownloaderService packageDownloader)
        {
            _httpClient = httpClient;
            _packageDownloader = packageDownloader;
        }

        public void HierarchyBuilder(IDependencyResolutionService dependencyResolutionService,
            CarthageProjectFilesContent projectFilesContent)
        {
            _dependencyResolutionService = dependencyResolutionService;

            var projectPath = projectFilesContent.ProjectPath;
            var cartfileContent = projectFilesContent.CartfileContent;
            var cartfilePrivateContent = projectFilesContent.CartfilePrivateContent;
            var cartfileResolvedContent = projectFilesContent.CartfileResolvedContent;

            // When the resolved manifest has content, the plain Cartfile is not read at all. The
            // private manifest is walked afterwards whenever it has content.
            if (!string.IsNullOrWhiteSpace(cartfileResolvedContent))
            {
                ProcessManifestFile(projectPath, cartfileResolvedContent, CartfileResolved);
            }
            else
            {
                ProcessManifestFile(projectPath, cartfileContent, Cartfile);
            }

            if (!string.IsNullOrWhiteSpace(cartfilePrivateContent))
            {
                ProcessManifestFile(projectPath, cartfilePrivateContent, CartfilePrivate);
            }
        }

        private bool PackageAlreadyDownloaded(string projectPath,
            CarthagePackage package,
            out string downloadedPath)
        {
            // downloadedPath is set even when the folder is missing, because
            // GetManifestDependencies then hands it to the downloader.
            downloadedPath = Path.Combine(projectPath, CarthageCheckouts, package.FolderPath());
            return Directory.Exists(downloadedPath);
        }

        private CarthageProjectFilesContent? GetProjectFilesContent(string localPath)
        {
            if (!Directory.Exists(localPath)) return null;

            var cartfilePrivateContent = GetContents(Path.Combine(localPath,CartfilePrivate));
            var cartfileResolvedContent = GetContents(Path.Combine(localPath,CartfileResolved));
            var cartfileContent = GetContents(Path.Combine(localPath,Cartfile));

            return new CarthageProjectFilesContent(localPath,cartfileContent,cartfilePrivateContent,cartfileResolvedContent);
        }

        private static string GetContents(string localPath)
        {
            if (!File.Exists(localPath)) return string.Empty;
            return File.ReadAllText(localPath);
        }

        /// <summary>
        /// Unlike the top level, a checkout contributes every non-empty manifest, so its resolved,
        /// private and plain Cartfiles are all walked. Each is tagged with an origin taken from its
        /// file name.
        /// </summary>
        private static IEnumerable<CarthageManifestFile> GetLocalFilesManifest(
            CarthageProjectFilesContent filesContent)
        {
            var dependencies = new Dictionary<string, string>();
            if(!string.IsNullOrEmpty(filesContent.CartfileResolvedContent))
                dependencies[CartfileResolved] = filesContent.CartfileResolvedContent;

            if (!string.IsNullOrEmpty(filesContent.CartfilePrivateContent))
                dependencies[CartfilePrivate] = filesContent.CartfilePrivateContent;

            if (!string.IsNullOrEmpty(filesContent.CartfileContent))
                dependencies[Cartfile] = filesContent.CartfileContent;

            return dependencies.Select(entry => entry.Value.ToCarthagePackageManifestFile(origin: entry.Key.ToCarthagePackageOrigin(), ManifestOrigin.FileSystem, filename: entry.Key));
        }

        private void ProcessManifestFile(string projectPath,
            string cartfileContent,
            string filename)
        {
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Default);
            // The packages are listed before the loop, and each top-level package gets its own
            // try, so one failure still lets the others be walked. An Unexpected status already
            // set is kept rather than lowered to Incomplete.
            foreach (var package in cartfileContent.ToCarthagePackageManifestFile(
                origin: filename.ToCarthagePackageOrigin(), ManifestOrigin.FileSystem,
                filename: filename).ToList())
            {
                try
                {
                    RecursiveBuildDependenciesTree(package, projectPath);
                }
                catch (Exception)
                {
                    if (_dependencyResolutionService.GetDependencyResolverStatus() != DependencyResolverStatus.Unexpected)
                        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Incomplete);
                }
            }
        }

        private void RecursiveBuildDependenciesTree(CarthagePackage package, string projectPath,
            ResolvedDependencyV2? parent = null)
        {
            var isTopLevelDependency = parent == null;
            var isPrivateDependency = package.Origin == PackageOrigin.Private;
            // Conversion can yield null; in that case the version lookup and the child walk below
            // are skipped.
            var depPackage = package.ToResolvedDependencyV2(_httpClient, isTopLevelDependency, isPrivateDependency);
            

            if (package.RepositoryType == PackageRepositoryType.Github && depPackage is not null)
            {
                depPackage.Id.Version = _packageDownloader.GetReleaseVersion(package);
            }
            //Global dependency caching. This way if there's a dependency nested deeper
            //down the tree, it will pick the top level dependency definition instead of its own
            //cartfile
            var alreadyWalked = TryGetEquivalentDependency(package, out var equivalent);
            if (alreadyWalked)
            {
                //Swithch reference to destination tree depedency
                depPackage = equivalent;
            }
            else
            {
                // Only the first package walked with a given identifier is stored. The walk is
                // depth-first in manifest order, so an earlier entry's nested packages are
                // recorded before later top-level lines.
                AddResolvedDependency(package, depPackage);
            }


            // A cached node is added again and linked to this parent too, so a package reached
            // from several parents gets an edge from each.
            _dependencyResolutionService.AddDependency(depPackage);


            if (!isTopLevelDependency)
            {
                _dependencyResolutionService.AddChildDependency(parent, depPackage);
            }

            // A cached package has already had its own dependencies walked.
            if (alreadyWalked)
            {
                return;
            }

            // A plain Git entry, or the enum's zero value, whose unquoted URL does not start with
            // the GitHub HTTPS prefix marks the result Incomplete. Its manifests are still walked
            // below.
            switch (package.RepositoryType)
            {
                case PackageRepositoryType.Git:
                case default(PackageRepositoryType):
                {
                    if (!package.Url.Trim('"').StartsWith("https://github.com/"))
                    {
                        _dependencyResolutionService.SetDependencyResolverStatus(
                            DependencyResolverStatus.Incomplete);
                    }

                    break;
                }
            }

            foreach (var dependency in GetManifestDependencies(package, projectPath).ToList())
            {
                foreach (var child in dependency)
                {
                    if (depPackage != null)
                        try
                        {
                            // Example: the name "a:b:repo" yields "repo". A name without a colon
                            // gives LastIndexOf -1, so the whole name is kept. Children are then
                            // looked up in projectPath/Carthage/Checkouts/repo.
                            var repositoryName = depPackage.Id.Name
                                [(1 + depPackage.Id.Name.LastIndexOf(':'))..];
                            var childDependencyPath = Path.Combine(projectPath, CarthageCheckouts, repositoryName);

                            RecursiveBuildDependenciesTree(child, childDependencyPath, depPackage);
                        }
                        catch (Exception)
                        {
                            // Unlike the top-level handler, this sets Incomplete without checking
                            // for Unexpected, then moves on to the next child.
                            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus
                                .Incomplete);
                        }
                }
            }
        }

        private IEnumerable<CarthageManifestFile> GetManifestDependencies(CarthagePackage package, string projectPath)
        {
            // A local checkout wins. GetProjectFilesContent cannot return null here, because the
            // folder was just found to exist.
            if (PackageAlreadyDownloaded(projectPath, package, out var downloadedPath))
            {
                return GetLocalFilesManifest(GetProjectFilesContent(downloadedPath));
            }

            return _packageDownloader.CollectInformationFromPackageReference(package, downloadedPath);
        }
    }
}
