/*
 * Reads a Dockerfile and turns each FROM instruction into a container stage of image, tag and
 * stage alias. Lines are matched with a multiline regex. Missing tags default to "latest", and
 * missing aliases become empty. References to earlier stages by alias are then removed, so the
 * result lists only images pulled from outside the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor
{
    public sealed class ImageExtractor : IImageExtractor
    {
        /// <summary>
        /// Matches FROM lines at line starts in any case; leading options are skipped, the image stops at
        /// whitespace or at a colon that does not start a registry port,
        /// the tag runs to the next whitespace, and the alias is the rest of the line.
        /// </summary>
        private static readonly Regex ImageCommandRegex =
            new Regex(
                @"^[#]{0}FROM\s+(--\S+\s+)*(?<image>[^\s:]+(:\d+/[^\s:]+)?)(:(?<version>[^\s]+))?(\s+AS\s+(?<alias>(.*)))?",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        private readonly IFileSystem _fileSystem;

        private const string ImageNameKey = "image";
        private const string VersionKey = "version";
        private const string AliasKey = "alias";

        public ImageExtractor(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public ResolvedDockerImage ResolveDockerFile(string projectDirectory, string dockerFile)
        {
            // The Dockerfile path is taken relative to the project directory. For example, "/repo"
            // with "api/Dockerfile" reads "/repo/api/Dockerfile".
            var dockerfilePath = Path.Combine(projectDirectory, dockerFile);
            var rawDockerFile = _fileSystem.ReadFile(dockerfilePath);


            var stages = new List<ContainerStage>();
            var matches = ImageCommandRegex.Matches(rawDockerFile);
            foreach (Match match in matches)
            {
                // For "FROM --platform=linux/amd64 localhost:5000/app:1.2 AS base", the option is
                // skipped, the image is "localhost:5000/app", the version is "1.2" and the alias
                // is "base".
                var imageName = match.Groups[ImageNameKey].Value.Trim();
                var tag = match.Groups[VersionKey].Success
                    ? match.Groups[VersionKey].Value.Trim()
                    : "latest";
                // The alias group runs to the end of the line and can include a trailing carriage
                // return in CRLF files. Trim removes it.
                var name = match.Groups[AliasKey].Success
                    ? match.Groups[AliasKey].Value.Trim()
                    : string.Empty;

                stages.Add(new ContainerStage(imageName, tag, name));
            }

            stages = FilterResults(stages).ToList();

            return new ResolvedDockerImage(dockerFile, stages, Guid.Empty);
        }

        private static IEnumerable<ContainerStage> FilterResults(IEnumerable<ContainerStage> stages)
        {
            // Removes stages whose image names an alias from the same file. For example, "FROM
            // node:18 AS build" followed by "FROM build" keeps only node:18. Distinct runs first,
            // using ContainerStage's own equality.
            return stages.Distinct()
                .Where(r => stages.All(x => r.ImageName != x.Name))
                .Select(x => new ContainerStage(x.ImageName, x.ImageTag, x.Name));
        }
    }
}
