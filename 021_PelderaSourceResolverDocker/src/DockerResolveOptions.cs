using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Docker
{
    public sealed class DockerResolveOptions : ResolveOptions
    {
        /// <summary>
        /// Holds every matched container file of the repository, not a single file.
        /// </summary>
        public IEnumerable<string> ContainerFiles { get; }

        public DockerResolveOptions(IEnumerable<string> containerFiles) : base(DependencyType.Container, nameof(DockerDependencyResolver))
        {
            ContainerFiles = containerFiles;
        }
    }
}
