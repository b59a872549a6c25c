using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    /// <summary>
    /// The files whose content decides the dependencies one package manager resolves.
    /// </summary>
    public sealed class PackageManagerFileGroup
    {
        public string PackageManager { get; set; }

        public List<FileMetadata> Files { get; set; } = new List<FileMetadata>();
    }
}
