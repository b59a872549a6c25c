/*
 * Resolves a Carthage package hosted on GitHub to a git reference and fetches the Cartfile
 * manifests stored at that reference. GetReleaseTagForPackage picks the reference by testing the
 * package's version constraint against the repository's releases, branches and tags in a fixed
 * order. CollectGithubRepositoryInformationFromPackageReference uses that reference to list
 * repository contents, keep the manifest names, and wrap each one with lazily read lines. Every
 * GitHub call takes a client from the balancer, reports the use time back to it, blocks on the
 * Octokit task and stores the result in a per-instance memory cache. The balancer's clients are
 * created in the constructor, before any request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;
using Peldera.SourceResolver.GitHubClientBalancer;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Microsoft.Extensions.Caching.Memory;
using Octokit;
using Octokit.Internal;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthageGithubPackageService : ICarthageGithubPackageService
    {
        private readonly IClientProxyService _clientProxy;
        private readonly IClientBalancer<GithubServiceClient> _clientBalancer;
        /// <summary>
        /// Exact names, compared case-sensitively by the default string comparer, of the content
        /// entries that are kept as manifests.
        /// </summary>
        private static readonly ISet<string> ManifestFileNames = new HashSet<string>
        {
            "Cartfile.private",
            "Cartfile.resolved",
            "Cartfile"
        };
        /// <summary>
        /// Anchored only at the start, so any string beginning with 32 or more hex digits matches,
        /// including a 40-character SHA-1; abbreviated 7-character hashes and "v1.2" do not.
        /// </summary>
        private static readonly Regex IsHashChecker = new(@"^[a-fA-F0-9]{32,256}", RegexOptions.Compiled);
        /// <summary>
        /// Accepts "3", "1.2", "1.2.3" and a suffix of one letter plus optional digits, such as
        /// "2.5.1-b3", whose "version" group is "2.5.1"; "1.2.3-beta" does not match because only
        /// one letter may follow the dash.
        /// </summary>
        private static readonly Regex IsVersionNumberChecker = new(@"^(?<version>(?<major>\d+)(\.(?<minor>\d+(?<build>\.\d+)?)?)?)([-+][a-zA-Z](\d+(\.\d+)?)?)?$", RegexOptions.Compiled);
        
        /// <summary>
        /// No expiration options are set, so entries stay for the life of the instance; this cache
        /// holds whole Repository objects keyed "owner/name".
        /// </summary>
        private readonly MemoryCache _repositoryIds = new(new MemoryCacheOptions());
        private readonly MemoryCache _releasesCache = new(new MemoryCacheOptions());
        private readonly MemoryCache _branchesCache = new(new MemoryCacheOptions());
        /// <summary>
        /// Shared by content listings and raw file bytes; their keys take different forms ("id@ref"
        /// against "user/repo/path@ref").
        /// </summary>
        private readonly MemoryCache _contentCache = new(new MemoryCacheOptions());
        private readonly MemoryCache _tagsCache = new(new MemoryCacheOptions());

        public CarthageGithubPackageService(IClientProxyService clientProxy, IClientBalancer<GithubServiceClient> clientBalancer)
        {
            _clientProxy = clientProxy;
            _clientBalancer = clientBalancer;
            // Every client receives the connection built here, so all of them use the same proxy.
            _clientBalancer.CreateClients(GetConnection());
        }

        /// <summary>
        /// The factory lambda returns the same handler instance on each call.
        /// </summary>
        private IHttpClient GetConnection()
        {
            var clientHandler = new HttpClientHandler { Proxy = _clientProxy.GetClientProxy() };
            return new HttpClientAdapter(() => clientHandler);
        }

        private CarthageManifestFile ToGithubManifestFile(RepositoryContent repositoryContent, IAsyncEnumerable<string> contentLines) =>
            new(repositoryContent.Name.ToCarthagePackageOrigin(), ManifestOrigin.Github, repositoryContent.Path, contentLines);

        private long GetGithubRepositoryId(string owner, string name) => GetGithubRepository(owner, name).Id;

        private Repository GetGithubRepository(string owner, string name)
        {
            var key = owner + "/" + name;

            // Only successful lookups are cached, because a failing request throws at .Result
            // before Set runs.
            if (_repositoryIds.TryGetValue(key, out Repository cachedRepository))
            {
                return cachedRepository;
            }

            var client = _clientBalancer.GetClient();
            var repository = client.Client.Repository.Get(owner, name);
            // The client's use is recorded with local time before the task is awaited, so it
            // counts even when the request fails.
            _clientBalancer.UpdateClient(client.Id, DateTime.Now);
            var result = repository.Result;
            _repositoryIds.Set(key, result);
            return result;
        }

        public static bool IsHash(string maybeHash) => IsHashChecker.IsMatch(maybeHash);

        private static bool IsNumericVersion(string maybeNumeric) => IsVersionNumberChecker.IsMatch(maybeNumeric);

        /// <summary>
        /// Returns null for any package not marked as GitHub, so callers must check the repository
        /// type first.
        /// </summary>
        private Repository? GetRepository(CarthagePackage package)
        {
            if (package.RepositoryType != PackageRepositoryType.Github)
            {
                return null;
            }

            var (user, repoName) = GetRepositoryNameParts(package.Url);

            return GetGithubRepository(user, repoName);
        }

        /// <summary>
        /// Expects "owner/repo", optionally wrapped in quotes: "\"Alamofire/Alamofire\"" gives
        /// ("Alamofire", "Alamofire"); a value without a slash throws on parts[1].
        /// </summary>
        private static (string owner, string repoName) GetRepositoryNameParts(string url)
        {
            var parts = url.Trim('"').Split('/');
            var user = parts[0];
            var repo = parts[1];

            return (user, repo);
        }

        /// <summary>
        /// A hash is returned unchanged as the reference, because GitHub accepts a commit SHA
        /// wherever a ref is expected.
        /// </summary>
        private bool TryGetReleaseTagFromHash(string commitHash, out string? releaseTagForPackage)
        {
            if (IsHash(commitHash))
            {
                releaseTagForPackage = commitHash;
                return true;
            }

            releaseTagForPackage = null;
            return false;
        }

        /// <summary>
        /// Finds the lowest release at or above the requested version by walking the list until a
        /// tag is lower or unparsable. With "1.4" and releases v2.0, v1.5, v1.3, TakeWhile keeps
        /// v2.0 and v1.5 and stops at v1.3, so v1.5 is returned. The result depends on the list's
        /// order.
        /// </summary>
        private static bool TryGetReleaseTagInBetweenExistingVersions(string originalCommitHash, IReadOnlyList<Release> allReleasesDescendingOrdered, out string tagName)
        {
            var releaseVersionMaybeWithVField = originalCommitHash.TrimStart('v');
            var match = IsVersionNumberChecker.Match(releaseVersionMaybeWithVField);
            if (match.Success)
            {
                var version = match.Groups["version"].Value;

                // A bare major such as "3" has no minor part, which the Version constructor needs,
                // so it is read as "3.0".
                var versionNumber = new Version(match.Groups["minor"].Success ? version : version + ".0");

                var nextTag = allReleasesDescendingOrdered.TakeWhile(
                        tag => Version.TryParse(tag.TagName.TrimStart('v'), out var tagVersion) &&
                               tagVersion >= versionNumber
                    )
                    .LastOrDefault();

                if (nextTag is not null)
                {
                    tagName = nextTag.TagName;
                    return true;
                }
            }

            tagName = null;

            return false;
        }

        /// <summary>
        /// The URL is split here as in GetRepositoryNameParts, and the same user, repo and
        /// reference are captured by GetContentRaw below.
        /// </summary>
        public IEnumerable<CarthageManifestFile> CollectGithubRepositoryInformationFromPackageReference(CarthagePackage package, string localBasePath)
        {
            // This is the package repo, in order to download the url, I need
            // to get the releases first and get the tag that the version wants
            var parts = package.Url.Trim('"').Split('/');
            var user = parts[0];
            var repo = parts[1];

            var reference = GetReleaseTagForPackage(package);

            var githubRepositoryId = GetGithubRepositoryId(user, repo);

            // Content is listed only at the resolved reference; each manifest's lines are not
            // downloaded until its async sequence is enumerated.
            return GetAllReferencesByRefFromRepository(githubRepositoryId, reference)
                .Where(repositoryContent => ManifestFileNames.Contains(repositoryContent.Name))
                .ToList() // will enumerate the content to make it round for later
                .Select(content => ToGithubManifestFile(content, GetContentRaw(content)))
                .ToList(); // will enumerate the content to make it round for later

            // Blank and whitespace-only lines are dropped. The raw bytes are cached, so
            // enumerating the same manifest again does not repeat the request.
            async IAsyncEnumerable<string> GetContentRaw(RepositoryContent content)
            {
                var rawManifest = GetRawContentByRefFromRepository(user, repo, content, reference);
                await using var memoryStream = new MemoryStream(rawManifest);
                string? manifestLine;
                using var streamReader = new StreamReader(memoryStream);

                while (!streamReader.EndOfStream)
                {
                    manifestLine = await streamReader.ReadLineAsync();
                    if (string.IsNullOrWhiteSpace(manifestLine))
                    {
                        continue;
                    }

                    yield return manifestLine;
                }
            }
        }

        /// <summary>
        /// Tries, in order: non-GitHub passthrough, newest release for an empty constraint, commit
        /// hash, exact release tag, next higher release, branch, tag prefix, then a fallback. A
        /// numeric constraint "1.2" is first rewritten to "v1.2" so it can match v-prefixed tags.
        /// </summary>
        public string GetReleaseTagForPackage(CarthagePackage package)
        {
            var (_, originalCommitHash) = package.VersionConstraint;
            var commitHash = originalCommitHash.Trim('"');

            if (package.RepositoryType != PackageRepositoryType.Github)
            {
                return commitHash;
            }

            if (IsNumericVersion(commitHash))
            {
                commitHash = "v" + commitHash;
            }

            var repository = GetRepository(package);
            // Releases are ordered newest first by publish date. Tags are ordered by name with the
            // default string comparer, so "v9" sorts ahead of "v10".
            var allReleases = GetAllReleasesFromRepository(repository.Id).OrderByDescending(release => release.PublishedAt).ToImmutableList();
            var allTags = GetAllTagsFromRepository(repository.Id).OrderByDescending(tag => tag.Name).ToImmutableList();

            if (string.IsNullOrEmpty(originalCommitHash) && !allReleases.IsEmpty)
            {
                return allReleases[0].TagName;
            }

            if (TryGetReleaseTagFromHash(commitHash, out var releaseTagForPackage))
            {
                return releaseTagForPackage!;
            }

            // Either spelling is accepted, so the constraint "1.2" matches a release tagged "v1.2"
            // or "1.2".
            var release = allReleases.FirstOrDefault(release =>
                release.TagName == commitHash ||
                release.TagName == originalCommitHash.Trim('"')
            );

            if (release is not null)
            {
                return release.TagName;
            }

            if (TryGetReleaseTagInBetweenExistingVersions(originalCommitHash, allReleases, out var releaseTagInBetween))
            {
                return releaseTagInBetween;
            }

            // Branches are fetched only when no release resolved the constraint.
            var branch = GetAllBranchesFromRepository(repository.Id).FirstOrDefault(currentBranch => currentBranch.Name == commitHash.Trim('"'));

            if (branch is not null)
            {
                // If the reference matches a commit (sha1), the carthage does something weird to transform it to tags
                // we should account for that
                if (allReleases.Count > 0 && TryGetReleaseTagFromHash(branch.Commit.Sha, out var releaseTag))
                {
                    return releaseTag!; // found the tag from here
                }

                if (allReleases.IsEmpty)
                {
                    return branch.Name;
                }
            }

            // A prefix match lets "v2" select the first of "v2.1.0" and "v2.0.0" in descending
            // name order, that is "v2.1.0".
            var tag = allTags.FirstOrDefault(tag => tag.Name.StartsWith(commitHash) || tag.Name.StartsWith(originalCommitHash.Trim('"')));

            // With no matching tag: no releases but some tags gives the first tag by name; neither
            // gives the default branch, or "master" if it is blank; otherwise the newest release.
            return tag?.Name ?? allReleases.Count switch
            {
                <= 0 when allTags.Count > 0 => allTags[0].Name,
                <= 0 => string.IsNullOrWhiteSpace(repository.DefaultBranch) ? "master" : repository.DefaultBranch,
                _ => allReleases[0].TagName
            };
        }

        /// <summary>
        /// Tags, branches and releases each follow the same pattern: look up the repository id as a
        /// string, else fetch with a balanced client and cache the list.
        /// </summary>
        private IReadOnlyList<RepositoryTag> GetAllTagsFromRepository(long repositoryId)
        {
            if (_tagsCache.TryGetValue(repositoryId.ToString(), out IReadOnlyList<RepositoryTag> tags))
            {
                return tags;
            }

            var client = _clientBalancer.GetClient();
            var result = client.Client.Repository.GetAllTags(repositoryId).Result;
            _clientBalancer.UpdateClient(client.Id, DateTime.Now);
            _tagsCache.Set(repositoryId.ToString(), result);
            return result;
        }

        private IReadOnlyList<Branch> GetAllBranchesFromRepository(long repositoryId)
        {
            if (_branchesCache.TryGetValue(repositoryId.ToString(), out IReadOnlyList<Branch> branches))
            {
                return branches;
            }

            var client = _clientBalancer.GetClient();
            var result = client.Client.Repository.Branch.GetAll(repositoryId).Result;
            _clientBalancer.UpdateClient(client.Id, DateTime.Now);
            _branchesCache.Set(repositoryId.ToString(), result);
            return result;
        }

        private IReadOnlyList<Release> GetAllReleasesFromRepository(long repositoryId)
        {
            if (_releasesCache.TryGetValue(repositoryId.ToString(), out IReadOnlyList<Release> releases))
            {
                return releases;
            }

            var client = _clientBalancer.GetClient();
            var result = client.Client.Repository.Release.GetAll(repositoryId).Result;
            _clientBalancer.UpdateClient(client.Id, DateTime.Now);
            _releasesCache.Set(repositoryId.ToString(), result);
            return result;
        }

        private IReadOnlyList<RepositoryContent> GetAllReferencesByRefFromRepository(long repositoryId, string reference)
        {
            var key = $"{repositoryId}@{reference}";
            if (_contentCache.TryGetValue(key, out IReadOnlyList<RepositoryContent> contents))
            {
                return contents;
            }

            var client = _clientBalancer.GetClient();
            var result = client.Client.Repository.Content.GetAllContentsByRef(repositoryId, reference).Result;
            _clientBalancer.UpdateClient(client.Id, DateTime.Now);
            _contentCache.Set(key, result);
            return result;
        }

        private byte[] GetRawContentByRefFromRepository(string user, string repo, RepositoryContentInfo content, string reference)
        {
            var key = $"{user}/{repo}/{content.Path}@{reference}";
            if (_contentCache.TryGetValue(key, out byte[] contents))
            {
                return contents;
            }

            var client = _clientBalancer.GetClient();
            var result = client.Client.Repository.Content.GetRawContentByRef(user, repo, content.Path, reference).Result;
            _clientBalancer.UpdateClient(client.Id, DateTime.Now);
            _contentCache.Set(key, result);
            return result;
        }
    }
}
