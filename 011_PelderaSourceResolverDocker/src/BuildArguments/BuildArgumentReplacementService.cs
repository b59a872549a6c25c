/*
 * CollectScanArguments clears and then fills two maps: NAME=VALUE pairs from the settings files,
 * and, for each container file, the ARG defaults declared before its first FROM. ReplaceImageName
 * then rewrites $NAME and ${NAME} in an image string, using the settings value first, then that
 * file's default, and otherwise leaving the reference as written. Both maps live on the instance,
 * so collection must come before replacement, and each new collection replaces the last.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.BuildArguments;

/// <summary>
/// Settings files hold one NAME=VALUE a line, as docker's --build-arg takes them; blank lines and
/// lines starting with '#' are skipped.
/// </summary>
public sealed class BuildArgumentReplacementService : IBuildArgumentReplacementService
{
    /// <summary>
    /// "ARG TAG" with no '=' matches but has no value group, so it is skipped. "ARG TAG=" stores an
    /// empty default, and `ARG TAG="1.2"` stores 1.2 once the quotes are trimmed.
    /// </summary>
    private static readonly Regex ArgumentRegex =
        new(@"^\s*ARG\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)(=(?<value>\S*))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex FromRegex = new(@"^\s*FROM\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only bare names are matched: "${TAG:-x}" has no '}' right after the name and is left
    /// unchanged.
    /// </summary>
    private static readonly Regex ReferenceRegex =
        new(@"\$\{(?<braced>[A-Za-z_][A-Za-z0-9_]*)\}|\$(?<plain>[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);

    private readonly IFileSystem _fileSystem;
    private readonly Dictionary<string, string> _settingsArguments = new();
    private readonly Dictionary<string, Dictionary<string, string>> _dockerFileArguments = new();

    public BuildArgumentReplacementService(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public void CollectScanArguments(DockerResolveOptions? dockerResolveOptions)
    {
        _settingsArguments.Clear();
        _dockerFileArguments.Clear();
        if (dockerResolveOptions is null)
        {
            return;
        }

        // With no base directory, Path.Combine with an empty first part returns the file path as
        // given.
        var baseDirectory = dockerResolveOptions.BaseDirectory ?? string.Empty;
        foreach (var settingsFile in dockerResolveOptions.SettingsFiles)
        {
            foreach (var line in ReadLines(Path.Combine(baseDirectory, settingsFile)))
            {
                var separator = line.IndexOf('=');
                // A separator at index 0 means an empty name, and -1 means no '=' at all; blank
                // lines fall into the second case.
                if (line.TrimStart().StartsWith('#') || separator <= 0)
                {
                    continue;
                }

                // Only the first '=' splits, so "A=b=c" maps A to "b=c". A later file or line
                // overwrites an earlier value, and quotes are kept here.
                _settingsArguments[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        foreach (var dockerFile in dockerResolveOptions.ContainerFiles)
        {
            // Only the ARGs before the first FROM are in scope for FROM lines; the first declaration wins.
            var arguments = new Dictionary<string, string>();
            foreach (var line in ReadLines(Path.Combine(baseDirectory, dockerFile)).TakeWhile(x => !FromRegex.IsMatch(x)))
            {
                var match = ArgumentRegex.Match(line);
                if (match.Success && match.Groups["value"].Success)
                {
                    arguments.TryAdd(match.Groups["name"].Value, match.Groups["value"].Value.Trim('"'));
                }
            }

            // The map is keyed by the path exactly as it is listed in the options;
            // ReplaceImageName finds it only if given the same string.
            _dockerFileArguments[dockerFile] = arguments;
        }
    }

    public string ReplaceImageName(string value, string dockerFile)
    {
        _dockerFileArguments.TryGetValue(dockerFile, out var dockerFileArguments);
        return ReferenceRegex.Replace(value, match =>
        {
            var name = match.Groups["braced"].Success ? match.Groups["braced"].Value : match.Groups["plain"].Value;
            // With TAG=2 in the settings and "ARG TAG=1" in the file, "img:${TAG}" becomes
            // "img:2". Without the setting it becomes "img:1", and with neither it stays
            // "img:${TAG}".
            if (_settingsArguments.TryGetValue(name, out var settingsValue))
            {
                return settingsValue;
            }

            return dockerFileArguments is not null && dockerFileArguments.TryGetValue(name, out var defaultValue)
                ? defaultValue
                : match.Value;
        });
    }

    /// <summary>
    /// Trailing '\r' is removed so that files with CRLF line endings match the anchored patterns.
    /// </summary>
    private IEnumerable<string> ReadLines(string filePath) =>
        _fileSystem.ReadFile(filePath).Split('\n').Select(line => line.TrimEnd('\r'));
}
