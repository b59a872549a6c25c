/*
 * Declares the two command-line verbs and the merged configuration the run works from. The Option
 * attributes sit on interfaces, and each verb class picks up its options by implementing them.
 * Program parses into DockerFilesConfiguration or ImagesConfiguration, and CommandLineFillers then
 * copies the values into one ImageResolverConfiguration. That object carries the options of both
 * verbs plus a ProxySettings derived from them.
 */
using CommandLine;
using ProxySettings = Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy;

namespace ImageResolverCli.Configuration;

/// <summary>
/// Chosen when the first argument is "docker-files-scan". With isDefault false, a verb name must
/// always be given.
/// </summary>
[Verb(name: "docker-files-scan", isDefault: false)]
public class DockerFilesConfiguration : IDockerFilesConfiguration, IBaseConfiguration
{
    public string? BasePath { get; set; }

    public ICollection<string>? DockerFilePaths { get; set; }

    public ICollection<string>? SettingsFilePaths { get; set; }

    public string? ProxyHost { get; set; }

    public string? ProxyPort { get; set; }

    public string? ProxyUser { get; set; }

    public string? ProxyPassword { get; set; }

    public string? ScanId { get; set; }

    public string? TenantId { get; set; }

    public string? OutputFilePath { get; set; }
}

/// <summary>
/// Not a verb. CommandLineFillers fills it from whichever verb was parsed, so the fields that
/// belong only to the other verb stay null.
/// </summary>
public class ImageResolverConfiguration : IImageResolverConfiguration
{
    public ICollection<string>? Images { get; set; }

    public string? CacheDir { get; set; }

    public string? BasePath { get; set; }

    public ICollection<string>? DockerFilePaths { get; set; }

    public ICollection<string>? SettingsFilePaths { get; set; }

    public string? ProxyHost { get; set; }

    public string? ProxyPort { get; set; }

    public string? ProxyUser { get; set; }

    public string? ProxyPassword { get; set; }

    public string? ScanId { get; set; }

    public string? TenantId { get; set; }

    public string? OutputFilePath { get; set; }

    /// <summary>
    /// Recomputed on every read. It returns settings only when all four proxy values are non-null;
    /// for example, host and port given without user and password yield null.
    /// </summary>
    public ProxySettings? ProxySettings =>
        (ProxyHost is not null && ProxyPort is not null && ProxyUser is not null && ProxyPassword is not null)
            ? new ProxySettings
            {
                Host = ProxyHost,
                Password = ProxyPassword,
                User = ProxyUser,
                Port = ProxyPort,
            }
            : null;
}

/// <summary>
/// Chosen when the first argument is "images-scan".
/// </summary>
[Verb(name: "images-scan", isDefault: false)]
public class ImagesConfiguration : IImagesConfiguration, IBaseConfiguration
{
    public ICollection<string>? Images { get; set; }

    public string? CacheDir { get; set; }

    public string? ProxyHost { get; set; }

    public string? ProxyPort { get; set; }

    public string? ProxyUser { get; set; }

    public string? ProxyPassword { get; set; }

    public string? ScanId { get; set; }

    public string? TenantId { get; set; }

    public string? OutputFilePath { get; set; }
}

/// <summary>
/// Options shared by both verbs. None of them is marked required here; the fillers reject a missing
/// output path.
/// </summary>
public interface IBaseConfiguration
{
    [Option(longName: "scan-id")]
    public string? ScanId { get; set; }

    [Option(longName: "tenant-id")]
    public string? TenantId { get; set; }

    [Option(longName: "output-file-path")]
    public string? OutputFilePath { get; set; }
}

public interface IDockerFilesConfiguration
{
    /// <summary>
    /// Options without Required are optional to the parser, so base and Dockerfile paths are
    /// enforced later by DockerFilesCommandLineFiller.
    /// </summary>
    [Option(longName: "base-path")]
    public string? BasePath { get; set; }

    [Option(longName: "docker-file-paths")]
    public ICollection<string>? DockerFilePaths { get; set; }

    [Option(longName: "settings-file-paths", Required = false)]
    public ICollection<string>? SettingsFilePaths { get; set; }

    [Option(longName: "proxy-host", Required = false)]
    public string? ProxyHost { get; set; }

    [Option(longName: "proxy-port", Required = false)]
    public string? ProxyPort { get; set; }

    [Option(longName: "proxy-user", Required = false)]
    public string? ProxyUser { get; set; }

    [Option(longName: "proxy-password", Required = false)]
    public string? ProxyPassword { get; set; }
}

/// <summary>
/// Combines all three option sets so one object can serve either verb. The proxy properties are
/// declared in two interfaces with identical signatures, so a single property on the class
/// implements both.
/// </summary>
public interface IImageResolverConfiguration : IImagesConfiguration, IDockerFilesConfiguration, IBaseConfiguration
{
    ProxySettings? ProxySettings { get; }
}

public interface IImagesConfiguration
{
    [Option(longName: "images")]
    public ICollection<string>? Images { get; set; }


    [Option(longName: "cache-dir")]
    public string? CacheDir { get; set; }

    /// <summary>
    /// Taken because the host sends them to both verbs; saving local images needs no proxy.
    /// </summary>
    [Option(longName: "proxy-host", Required = false)]
    public string? ProxyHost { get; set; }

    [Option(longName: "proxy-port", Required = false)]
    public string? ProxyPort { get; set; }

    [Option(longName: "proxy-user", Required = false)]
    public string? ProxyUser { get; set; }

    [Option(longName: "proxy-password", Required = false)]
    public string? ProxyPassword { get; set; }
}
