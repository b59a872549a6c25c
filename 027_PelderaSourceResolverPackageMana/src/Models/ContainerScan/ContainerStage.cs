/*
 * An image stage named by image name and tag, with an optional stage name, layer id and
 * distribution. Two stages are equal, and hash alike, on image name and tag alone. GetKey and
 * GetFolderName derive a key string and a slash-free name from the same fields.
 */
using Newtonsoft.Json;
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerStage : IEquatable<ContainerStage>
    {
        public string ImageName { get; }

        public string ImageTag { get; }

        public string Name { get; }

        public string LayerId { get; set; }

        public string Distribution { get; set; }

        /// <summary>
        /// Leaves every field null, so ImageName must be set before GetFolderName is called.
        /// </summary>
        public ContainerStage() : this(null, null, null, null, null)
        {

        }
        public ContainerStage(string imageName, string imageTag)
            : this(imageName, imageTag, string.Empty)
        {
        }

        public ContainerStage(string imageName, string imageTag, string name)
            : this(imageName, imageTag, name, string.Empty, string.Empty)
        {
        }

        [JsonConstructor]
        public ContainerStage(string imageName, string imageTag, string name, string layerId, string distribution)
        {
            ImageName = imageName;
            ImageTag = imageTag;
            Name = name;
            LayerId = layerId;
            Distribution = distribution;
        }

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

            // Name, LayerId and Distribution are ignored: two node:alpine stages named build and
            // test are equal.
            return ImageName == other.ImageName && ImageTag == other.ImageTag;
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

            return obj.GetType() == GetType() && Equals((ContainerStage)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares, so equal stages share a hash.
            return HashCode.Combine(ImageName, ImageTag);
        }

        public string GetFolderName()
        {
            // Slashes become dashes: library/node gives library-node.
            return ImageName.Replace('/', '-');
        }
        /// <summary>
        /// node, alpine and build give node@alpine-build; an empty or null Name drops the suffix
        /// and gives node@alpine.
        /// </summary>
        public string GetKey(){ return $"{ImageName}@{ImageTag}{(string.IsNullOrEmpty(Name)? "":$"-{Name}")}"; }
    }
}
