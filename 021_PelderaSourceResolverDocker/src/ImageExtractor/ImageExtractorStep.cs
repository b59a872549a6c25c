/*
 * Resolves each listed Dockerfile under a base directory through the injected extractor and logs
 * every resolved stage. The whole run happens inside one APM span named "ImageExtractorStep".
 * Results come back in the same order as the input file list.
 */
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using static Peldera.Logging.Apm.Extensions.ApmExtensions;

namespace Peldera.SourceResolver.Docker.ImageExtractor
{
    public sealed class ImageExtractorStep : IImageExtractorStep
    {
        private readonly IImageExtractor _imageExtractor;
        private readonly IExtendedLogger _logger;

        public ImageExtractorStep(IImageExtractor imageExtractor,
            IExtendedLogger logger)
        {
            _imageExtractor = imageExtractor;
            _logger = logger;
        }

        public IEnumerable<ResolvedDockerImage> ExtractImages(string baseDirectory,
            IEnumerable<string> containerFiles)
        {
            // CaptureSpan wraps the delegate, so the extraction runs and is measured within this
            // call.
            return _logger.CaptureSpan("ImageExtractorStep", () => { return Extract(baseDirectory, containerFiles); });
        }

        private IEnumerable<ResolvedDockerImage> Extract(string baseDirectory,
            IEnumerable<string> containerFiles)
        {
            // The results are collected eagerly into a list, so every file is read while the span
            // is open rather than later, when the caller enumerates.
            var resolvedFiles = new List<ResolvedDockerImage>();

            foreach (var file in containerFiles)
            {
                _logger.Info("Dockerfile Path: " + file);

                // Each file is resolved relative to the same base directory passed to
                // ExtractImages.
                var resolvedDockerImage = _imageExtractor.ResolveDockerFile(baseDirectory, file);

                foreach (var stage in resolvedDockerImage.Stages)
                {
                    _logger.Info($"Resolved stage: {stage.ImageName}:{stage.ImageTag}");
                }

                resolvedFiles.Add(resolvedDockerImage);
            }

            return resolvedFiles;
        }
    }
}
