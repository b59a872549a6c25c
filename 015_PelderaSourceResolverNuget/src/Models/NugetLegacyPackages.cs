/*
 * XML model for a document whose root 'packages' element holds one 'package' element per
 * dependency, each with id, version, targetFramework and developmentDependency attributes; the
 * list starts empty, so a root without children gives no entries rather than null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Nuget.Models
{
    [XmlRoot(ElementName = "packages")]
    public sealed class NugetLegacyPackages
    {
        [XmlElement(ElementName = "package")]
        public List<NugetLegacyPackage> Packages { get; set; } = new ();
    }

    public sealed class NugetLegacyPackage
    {
        [XmlAttribute(AttributeName = "id")]
        public string Name { get; init; }

        [XmlAttribute(AttributeName = "version")]
        public string Version { get; init; }

        [XmlAttribute(AttributeName = "targetFramework")]
        public string TargetFramework { get; set; }

        [XmlAttribute(AttributeName = "developmentDependency")]
        public bool IsDevelopment { get; set; }
    }
}
