/*
 * Maps parts of a Maven settings XML document for XmlSerializer. Each property binds to the child
 * element named in its attribute, and a missing element leaves it null. Profiles, repositories and
 * plugin repositories nest in the same shape as the settings file.
 */
namespace Peldera.SourceResolver.Maven.Models
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public sealed class Repository
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }

        [XmlElement("layout")]
        public string Layout { get; set; }

        [XmlElement("snapshotPolicy")]
        public string SnapshotPolicy { get; set; }

        /// <summary>
        /// Enabled stays the raw element text, such as "true", rather than a parsed boolean.
        /// </summary>
        [XmlElement("snapshots")]
        public Snapshots Snapshots { get; set; }
    }

    public sealed class Repositories
    {
        /// <summary>
        /// XmlElement on a list binds repeated elements with no extra wrapper. So
        /// &lt;repositories&gt; with two &lt;repository&gt; children fills this list with two
        /// items.
        /// </summary>
        [XmlElement("repository")] public List<Repository> Repository { get; set; }
    }

    public sealed class Profile
    {
        [XmlElement("id")] public string Id { get; set; }

        [XmlElement("activation")] public Activation Activation { get; set; }

        [XmlElement("repositories")] public Repositories Repositories { get; set; }

        [XmlElement("properties")] public Properties Properties { get; set; }

        [XmlElement("pluginRepositories")] public PluginRepositories PluginRepositories { get; set; }
    }

    public sealed class Property
    {
        [XmlElement("name")] public string Name { get; set; }

        [XmlElement("value")] public string Value { get; set; }
    }
    
    public sealed class Properties
    {
        /// <summary>
        /// Only tomcatPath is mapped. Any other property elements are skipped during
        /// deserialization.
        /// </summary>
        [XmlElement("tomcatPath")] public string TomcatPath { get; set; }
    }

    public sealed class Snapshots
    {
        [XmlElement("enabled")] public string Enabled { get; set; }
    }

    public sealed class PluginRepository
    {
        [XmlElement("id")] public string Id { get; set; }

        [XmlElement("url")] public string Url { get; set; }

        [XmlElement("snapshots")] public Snapshots Snapshots { get; set; }
    }

    public sealed class PluginRepositories
    {
        [XmlElement("pluginRepository")] public List<PluginRepository> PluginRepository { get; set; }
    }

    public sealed class Profiles
    {
        [XmlElement("profile")] public List<Profile> Profile { get; set; }
    }

    public sealed class ActiveProfiles
    {
        /// <summary>
        /// Each &lt;activeProfile&gt; element adds one string to the list.
        /// </summary>
        [XmlElement("activeProfile")] public List<string> ActiveProfile { get; set; }
    }
}
