/*
 * Builds the command lines for the image resolver CLI: one that scans Dockerfiles under a base
 * path and one that scans named images. ExecutablePath is fixed once in the constructor. Both
 * builders pass it, every path and every image through PathUtil.SanitizeFilePath before they fill
 * the format templates below. Arguments are appended in a fixed order: subcommand, scan and tenant
 * ids, output file, then the optional parts.
 */
using System.Reflection;
using System.Text;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;

/// <summary>
/// This class provides implementation a for generating and building commands using the Image Resolver Cli.
/// </summary>
public sealed class ImageResolverCommandGenerator : IImageResolverCommandGenerator
{
    private const string CliExecutableName = @"ImageResolverCli";
    /// <summary>
    /// {0} is the executable, {1} the base directory and {2} the Dockerfile paths joined by single
    /// spaces.
    /// </summary>
    private const string DockerFileResolutionBaseCommand = "{0} docker-files-scan --base-path={1} --docker-file-paths={2}";
    private const string ImageResolutionBaseCommand = "{0} images-scan --images={1}";
    private const string ProxyArgs = "--proxy-host={0} --proxy-port={1} --proxy-user={2} --proxy-password={3}";
    private const string ScanArgs = "--scan-id={0} --tenant-id={1}";
    private const string OutputFilePath = "--output-file-path={0}";
    private const string CacheDirectory = "--cache-dir={0}";

    /// <summary>
    /// Absolute file path to the executable
    /// </summary>
    public string ExecutablePath { get; }

    /// <summary>
    /// Absolute file path to the root directory of the executable
    /// </summary>
    public string ExecutableDirectory => Path.GetDirectoryName(ExecutablePath)!;

    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageResolverCommandGenerator" /> class.
    /// </summary>
    public ImageResolverCommandGenerator(IOperatingSystemProvider operatingSystemProvider, IFileSystem fileSystem)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _fileSystem = fileSystem;
        ExecutablePath = EvaluateExecutablePath();
    }

    /// <summary>
    /// Looks first in the directory of the running process (Environment.ProcessPath), then beside
    /// the executing assembly; on Windows the CLI name gets ".exe". If the file is not found there,
    /// it falls back to the current directory without checking that path.
    /// </summary>
    private string EvaluateExecutablePath()
    {
        var cliExecutableName = CliExecutableName + (_operatingSystemProvider.IsWindows() ? ".exe" : "");

        var returnPath = Path.Combine(
            Path.GetDirectoryName(Environment.ProcessPath) ??
            Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)) ?? string.Empty,
            cliExecutableName);

        if (_fileSystem.FileExists(returnPath))
        {
            return returnPath;
        }

        return Path.Combine(Environment.CurrentDirectory, cliExecutableName);
    }

    /// <inheritdoc />
    public string BuildDockerFilesResolutionCommand(string baseDirectory, string scanId,
        string tenantId, string outputFilePath, IEnumerable<string> relativeDockerFilePaths,
        IEnumerable<string>? relativeSettingsFilePaths = null, Proxy? proxy = null)
    {
        // Example: base "/src" with files "Dockerfile" and "api/Dockerfile" gives "<exe>
        // docker-files-scan --base-path=/src --docker-file-paths=Dockerfile api/Dockerfile",
        // leaving aside whatever sanitizing changes.
        baseDirectory = PathUtil.SanitizeFilePath(_operatingSystemProvider, baseDirectory);
        relativeDockerFilePaths = relativeDockerFilePaths.Select(x =>
                PathUtil.SanitizeFilePath(_operatingSystemProvider, x))
            .ToList();
        var sanitizedExecutablePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, ExecutablePath);
        var baseCmd = new StringBuilder(string.Format(DockerFileResolutionBaseCommand, sanitizedExecutablePath,
            baseDirectory, string.Join(" ", relativeDockerFilePaths)));

        baseCmd.Append(' ').AppendFormat(ScanArgs, scanId, tenantId);
        baseCmd.Append(' ').AppendFormat(OutputFilePath, PathUtil.SanitizeFilePath(_operatingSystemProvider, outputFilePath));

        // A null or empty settings list leaves out --settings-file-paths entirely. ToList stores
        // the sanitized paths, so Any and Join read that list instead of running the Select again.
        if (relativeSettingsFilePaths is not null)
        {
            relativeSettingsFilePaths = relativeSettingsFilePaths
                .Select(g => PathUtil.SanitizeFilePath(_operatingSystemProvider, g)).ToList();
            if (relativeSettingsFilePaths.Any())
            {
                // Joined with spaces like the Dockerfile paths: each path is one quoted argument.
                var sanitizedSettingsFile = string.Join(" ", relativeSettingsFilePaths);
                baseCmd.Append($" --settings-file-paths={sanitizedSettingsFile}");
            }
        }

        if (IsProxyValid(proxy))
        {
            var proxyConfig = string.Format(ProxyArgs, proxy!.Host, proxy.Port, proxy.User, proxy.Password);
            baseCmd.Append($" {proxyConfig}");
        }

        return baseCmd.ToString();
    }

    /// <inheritdoc />
    public string BuildImagesResolutionCommand(IEnumerable<string> images, string outputFilePath,
        string scanId, string tenantId, Proxy? proxy = null)
    {
        // Images are sanitized with the same path routine and joined by single spaces after
        // --images=.
        images = images.Select(x => PathUtil.SanitizeFilePath(_operatingSystemProvider, x)).ToList();
        var sanitizedExecutablePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, ExecutablePath);
        var baseCmd = string.Format(ImageResolutionBaseCommand, sanitizedExecutablePath, string.Join(" ", images));

        // The cache folder is "cache" beside the executable, so every image scan from the same
        // install points at the same folder.
        var cacheDirectory = Path.Combine(ExecutableDirectory, @"cache");

        var cmd = new StringBuilder(baseCmd);
        cmd.Append(' ').AppendFormat(ScanArgs, scanId, tenantId);
        cmd.Append(' ').AppendFormat(OutputFilePath, PathUtil.SanitizeFilePath(_operatingSystemProvider, outputFilePath));
        cmd.Append(' ').AppendFormat(CacheDirectory, PathUtil.SanitizeFilePath(_operatingSystemProvider, cacheDirectory));

        if (IsProxyValid(proxy))
        {
            var proxyConfig = string.Format(ProxyArgs, proxy!.Host, proxy.Port, proxy.User, proxy.Password);
            cmd.Append($" {proxyConfig}");
        }

        return cmd.ToString();
    }

    /// <summary>
    /// Gets the log directory location 
    /// </summary>
    public string GetLogsDirectory()
    {
        // The client looks in logs/image-resolver under the application base directory after each
        // CLI run to collect the log files.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "image-resolver");
    }


    private static bool IsProxyValid(Proxy? proxy)
    {
        // Empty-brace property patterns test only for non-null. A null proxy, or one with Host,
        // Port, User or Password null, adds no proxy flags.
        return proxy is { Host: { }, Port: { }, User: { }, Password: { } };
    }
}
