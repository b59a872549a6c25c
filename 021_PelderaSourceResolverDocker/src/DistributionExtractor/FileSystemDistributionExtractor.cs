/*
 * Finds a layer's distribution by trying each registered file parser in turn and returning the
 * first result, formatted as the lowercase name, a colon and the version. A parser that throws for
 * a missing or malformed file is logged, and the next parser is tried. If no parser succeeds, an
 * empty string is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public sealed class FileSystemDistributionExtractor : IDistributionExtractor
    {
        private readonly IEnumerable<IDistributionFileParser> _fileParsers;
        private readonly IExtendedLogger _logger;

        public FileSystemDistributionExtractor(
            [NotNull] IEnumerable<IDistributionFileParser> fileParsers,
            [NotNull] IExtendedLogger logger)
        {
            // Parsers are de-duplicated by ToString, which AbstractParser sets to the type name,
            // so two instances of one parser class run only once. DistinctBy is deferred, so the
            // filtering runs again on each enumeration.
            _fileParsers = fileParsers.DistinctBy(x => x.ToString());
            _logger = logger;
        }

        public string GetDistribution(string layerPath)
        {
            // A null or empty path returns an empty string without trying any parser.
            if (String.IsNullOrEmpty(layerPath))
            {
                return string.Empty;
            }

            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(layerPath);
            _logger.Debug($"Start parsing layer {fileNameWithoutExtension}");

            foreach (var fileParser in _fileParsers)
            {
                try
                {
                    // A parser that returns null also falls through to the next one. Exception
                    // types other than the two caught below propagate to the caller.
                    var distribution = fileParser.ParseDistribution(layerPath);

                    if (distribution != null)
                    {
                        return FormatDistribution(distribution);
                    }
                }
                catch (FileNotFoundException exception)
                {
                    _logger.Warning(exception.Message, exception);
                }
                catch (InvalidOsFileException exception)
                {
                    _logger.Error(exception.Message, exception);
                }
            }

            _logger.Warning($"Could not find distribution for layer: {layerPath}");

            return string.Empty;
        }

        /// <summary>
        /// For example, name Ubuntu with version 22.04 gives ubuntu:22.04.
        /// </summary>
        private static string FormatDistribution(DistributionDto dist) => $"{dist.Name.ToLower()}:{dist.Version}";
    }
}
