/*
 * Implements the Git package service contract with an iterator that yields nothing, so every call
 * returns an empty sequence of manifest files whatever package and base path it is given.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;
using Microsoft.Extensions.Caching.Memory;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthageGitPackageService : ICarthageGitPackageService
    {
        public IEnumerable<CarthageManifestFile> CollectGitRepositoryInformationFromPackageReference(CarthagePackage package, string localBasePath)
        {
            yield break;
        }
    }
}
