/*
 * Maps a Maven settings XML document for XmlSerializer. MavenService deserializes an existing file
 * into Settings, appends Proxy entries to Proxies.Proxy and serializes the result back. Values
 * such as offline, active and port are kept as strings, so they pass through as text with no
 * conversion. XmlSerializer skips elements that have no matching property, so only mapped parts
 * survive the rewrite.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Maven.Models
{
    /// <summary>
    /// The root name and namespace must match the file; otherwise Deserialize throws and
    /// AppendProxyToSettingsXml falls back to a proxies-only document.
    /// </summary>
    [XmlRoot("settings", Namespace = "http://maven.apache.org/SETTINGS/1.0.0")]
    public sealed class Settings
    {
        [XmlElement("localRepository")] public string LocalRepository { get; set; }

        [XmlElement("interactiveMode")] public string InteractiveMode { get; set; }

        [XmlElement("offline")] public string Offline { get; set; }

        [XmlElement("pluginGroups")] public PluginGroups PluginGroups { get; set; }

        [XmlElement("proxies")] public Proxies Proxies { get; set; }

        [XmlElement("servers")] public Servers Servers { get; set; }

        [XmlElement("mirrors")] public Mirrors Mirrors { get; set; }

        [XmlElement("profiles")] public Profiles Profiles { get; set; }

        [XmlElement("activeProfiles")] public ActiveProfiles ActiveProfiles { get; set; }
    }
    
    public sealed class PluginGroups
    {
        /// <summary>
        /// XmlElement on a list maps repeated pluginGroup children directly, with no extra wrapper
        /// element.
        /// </summary>
        [XmlElement("pluginGroup")] public List<string> PluginGroup { get; set; }
    }
    
    /// <summary>
    /// MavenProxyBuilder fills these entries from the scan arguments. XmlSerializer leaves out null
    /// members, so an unset username or password produces no element.
    /// </summary>
    public sealed class Proxy
    {
        [XmlElement("id")] public string Id { get; set; }

        [XmlElement("active")] public string Active { get; set; }

        [XmlElement("protocol")] public string Protocol { get; set; }

        [XmlElement("username")] public string Username { get; set; }

        [XmlElement("password")] public string Password { get; set; }

        [XmlElement("host")] public string Host { get; set; }

        [XmlElement("port")] public string Port { get; set; }

        [XmlElement("nonProxyHosts")] public string NonProxyHosts { get; set; }
    }

    public sealed class Proxies
    {
        /// <summary>
        /// Each list item becomes its own proxy element directly under proxies.
        /// </summary>
        [XmlElement("proxy")] public List<Proxy> Proxy { get; set; }
    }

    public sealed class Server
    {
        [XmlElement("id")] public string Id { get; set; }

        [XmlElement("username")] public string Username { get; set; }

        [XmlElement("password")] public string Password { get; set; }
    }
    /// <summary>
    /// Every server element is mapped, so a round trip through this model keeps them all.
    /// </summary>
    public sealed class Servers
    {
        [XmlElement("server")] public List<Server> Server { get; set; }
    }
    
    public sealed class Mirror
    {
        [XmlElement("id")] public string Id { get; set; }

        [XmlElement("mirrorOf")] public string MirrorOf { get; set; }

        [XmlElement("name")] public string Name { get; set; }

        [XmlElement("url")] public string Url { get; set; }
    }  
    
    /// <summary>
    /// Every mirror element is mapped, so a round trip through this model keeps them all.
    /// </summary>
    public sealed class Mirrors
    {
        [XmlElement("mirror")] public List<Mirror> Mirror { get; set; }
    }

    public sealed class Activation
    {
        [XmlElement("jdk")] public string Jdk { get; set; }

        [XmlElement("property")] public Property Property { get; set; }

        [XmlElement("activeByDefault")] public string ActiveByDefault { get; set; }
    }
}
