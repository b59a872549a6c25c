using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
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
    /// Reads the XML reports that ivy:report wrote into a folder into the dependency tree.
    /// </summary>
    public interface IIvyReportFileParser
    {
        void ResolveReportFileNewTree(IDependencyResolutionService dependencyResolutionService, string reportFilesDir);
    }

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

        /// <summary>
        /// The configuration this report file was written for.
        /// </summary>
        [XmlAttribute("conf")]
        public string Conf { get; set; }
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

    /// <summary>
    /// One revision of a module; an evicted revision names the revisions that evicted it.
    /// </summary>
    public sealed class RevisionIvyReport
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("evicted")]
        public string Evicted { get; set; }

        [XmlElement("evicted-by")]
        public EvictedByIvyReport[] EvictedBy { get; set; }

        [XmlElement("caller")]
        public CallerIvyReport[] Callers { get; set; }
    }

    public sealed class EvictedByIvyReport
    {
        [XmlAttribute("rev")]
        public string Revision { get; set; }
    }

    /// <summary>
    /// A module that asked for the revision; callerrev is the caller's own resolved revision.
    /// </summary>
    public sealed class CallerIvyReport
    {
        [XmlAttribute("organisation")]
        public string Organisation { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("callerrev")]
        public string CallerRevision { get; set; }
    }
}
