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

        /// <summary>
        /// The folder that the container and settings files are relative to.
        /// </summary>
        public string BaseDirectory { get; }

        /// <summary>
        /// Files of build argument values (NAME=VALUE lines).
        /// </summary>
        public IEnumerable<string> SettingsFiles { get; }

        public DockerResolveOptions(IEnumerable<string> containerFiles, string baseDirectory = null,
            IEnumerable<string> settingsFiles = null) : base(DependencyType.Container, nameof(DockerDependencyResolver))
        {
            ContainerFiles = containerFiles;
            BaseDirectory = baseDirectory;
            SettingsFiles = settingsFiles ?? new List<string>();
        }
    }
}
