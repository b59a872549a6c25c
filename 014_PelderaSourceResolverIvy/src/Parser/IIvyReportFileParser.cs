using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Exceptions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Ivy.Parser
{
    /// <summary>
    /// XmlSerializer mapping for the ivy-report XML that Ivy writes; element and attribute names
    /// must match the report exactly.
    /// </summary>
    [XmlRoot("ivy-report")]
    public sealed class IvyReportFile
    {
        [XmlElement("info")]
        public InfoIvyReport Info { get; set; }

        [XmlElement("dependencies")] 
        public DependenciesIvyReport Dependencies { get; set; }
    }

    public sealed class InfoIvyReport
    {
        /// <summary>
        /// Spelled "organisation" as in Ivy's report format; the attribute name must not be
        /// changed.
        /// </summary>
        [XmlAttribute("organisation")]
        public string Organisation { get; set; }
        
        [XmlAttribute("module")]
        public string Module { get; set; }
        
        [XmlAttribute("revision")]
        public string Revision { get; set; }
    }

    public sealed class DependenciesIvyReport
    {
        /// <summary>
        /// Repeated module elements map into this array; it stays null when there are none.
        /// </summary>
        [XmlElement("module")]
        public ModuleIvyReport[] Modules { get; set; }
    }

    public sealed class ModuleIvyReport
    {
        [XmlAttribute("organisation")]
        public string Organisation { get; set; }
        
        [XmlAttribute("name")]
        public string Name { get; set; }
        
        /// <summary>
        /// Each module may list several revision elements.
        /// </summary>
        [XmlElement("revision")]
        public RevisionIvyReport[] Revisions { get; set; }
    }
}
