using System;
using System.IO;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    /// <summary>
    /// Represents a stage in a container.
    /// <br />
    /// For example, the Dockerfile below represents 3 stages:
    /// <br />
    /// <pre>
    /// FROM eclipse-temurin:8-jre AS a
    /// FROM eclipse-temurin:17-jre AS b
    /// FROM eclipse-temurin:11-jre AS c
    /// COPY --from=a / /
    /// COPY --from=c / /
    /// COPY --from=b / /
    /// </pre>
    /// </summary>
    /// <remarks>
    /// This class is similar to the ResolvedDependency class, since it will have identity and equality
    /// semantics.
    /// </remarks>
    public sealed class ContainerStage : IEquatable<ContainerStage>
    {
        /// <summary>
        /// Equality uses registry, image name and tag; host, Name, LayerId and Distribution are
        /// ignored.
        /// </summary>
        public ContainerRegistry ContainerRegistry { get; }
        public string ContainerRegistryHost { get; }

        /// <summary>
        /// The image name for this stage, i.e. node.
        /// </summary>
        public string ImageName { get; }
        public string ImageTag { get; }

        /// <summary>This is the "tlarge" part of "tag-name@sha256:b4bc8f7797aa400796f1cc328b92b9e9e5245ff874137af3ac7ce804300645c3-tlarge".</summary>
        public string Name { get; }
        public string LayerId { get; set; }
        public string Distribution { get; set; }

        /// <summary>
        /// Leaves every property null; GetFolderName would then throw.
        /// </summary>
        public ContainerStage()
        {}

        /// <summary>
        /// Stage of an image whose registry is not known.
        /// </summary>
        public ContainerStage(string imageName, string imageTag, string name)
            : this(ContainerRegistry.Unknown, string.Empty, imageName, imageTag, name)
        {}

        /// <summary>
        /// Stage without a name; GetKey then adds no suffix.
        /// </summary>
        public ContainerStage(
            ContainerRegistry containerRegistry,
            string containerRegistryHost,
            string imageName,
            string imageTag)
            : this(containerRegistry, containerRegistryHost, imageName, imageTag, string.Empty)
        {}

        public ContainerStage(
            ContainerRegistry containerRegistry,
            string containerRegistryHost,
            string imageName,
            string imageTag,
            string name)
            : this(
                  containerRegistry,
                  containerRegistryHost,
                  imageName,
                  imageTag,
                  name,
                  string.Empty,
                  string.Empty)
        {}

        [JsonConstructor]
        public ContainerStage(
            ContainerRegistry containerRegistry,
            string containerRegistryHost,
            string imageName,
            string imageTag,
            string name,
            string layerId,
            string distribution)
        {
            ContainerRegistry = containerRegistry;
            ContainerRegistryHost = containerRegistryHost;
            ImageName = imageName;
            ImageTag = imageTag;
            Name = name;
            LayerId = layerId;
            Distribution = distribution;
        }

        /// <summary>
        /// Identity is registry plus image and tag, so the same image from two registries gives two
        /// distinct stages.
        /// </summary>
        public bool Equals(ContainerStage other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return
                ContainerRegistry == other.ContainerRegistry &&
                ImageName == other.ImageName &&
                ImageTag == other.ImageTag;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type check; since the class is sealed this equals a plain type test.
            return obj.GetType() == GetType() && Equals((ContainerStage)obj);
        }

        /// <summary>
        /// Leaves out ContainerRegistry, which is still valid because equal stages have equal name
        /// and tag.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(ImageName, ImageTag);

        /// <summary>This formats the stage name as a folder name.</summary>
        public string GetFolderName()
        {
            // Example: image "library/node", tag "18" gives "library-node/18" with the platform
            // path separator.
            return Path.Combine(ImageName.Replace('/', '-'), ImageTag);
        }

        public string GetKey()
        {
            // Example: "node@18", or "node@18-build" when Name is "build"; the registry is not
            // part of the key.
            return $"{ImageName}@{ImageTag}" + (string.IsNullOrEmpty(Name) ? "" : "-" + Name);
        }
    }
}
