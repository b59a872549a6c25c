using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DeltaScan;

/// <summary>
/// One group per package manager (the manifests' dependency type): the analyzed files that lie in
/// the folder of one of its manifests, the manifests and their lock files among them.
/// </summary>
public sealed class PackageManagerFileGroupManager : IPackageManagerFileGroupManager
{
    public IDictionary<string, PackageManagerFileGroup> GenerateFileGroups(
        IReadOnlyCollection<FileMetadata> filesMetadata, IReadOnlyCollection<ManifestResolvingConfiguration> manifestsConfigurations)
    {
        var fileGroups = new Dictionary<string, PackageManagerFileGroup>();
        foreach (var configuration in manifestsConfigurations)
        {
            var packageManager = configuration.ResolveOptions.DependencyType.ToString();
            if (!fileGroups.TryGetValue(packageManager, out var fileGroup))
            {
                fileGroup = new PackageManagerFileGroup { PackageManager = packageManager };
                fileGroups.Add(packageManager, fileGroup);
            }

            var manifestFolder = Path.GetDirectoryName(configuration.ManifestFileRelativePath);
            fileGroup.Files.AddRange(filesMetadata.Where(file =>
                Path.GetDirectoryName(file.RelativePath) == manifestFolder && !fileGroup.Files.Contains(file)));
        }

        return fileGroups;
    }
}
