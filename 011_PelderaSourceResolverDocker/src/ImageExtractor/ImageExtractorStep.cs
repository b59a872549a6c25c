/*
 * Resolves each listed Dockerfile through the image extractor inside one APM span, logs the path
 * and every resolved stage as image:tag, and returns one ResolvedDockerImage per file in input
 * order.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor;

/// <summary>
/// Image extractor step implementation
/// </summary>
public sealed class ImageExtractorStep : IImageExtractorStep
{
    private readonly IImageExtractor _imageExtractor;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// ImageExtractorStep constructor
    /// </summary>
    public ImageExtractorStep(IImageExtractor imageExtractor, IExtendedLogger logger)
    {
        _imageExtractor = imageExtractor;
        _logger = logger;
    }

    /// <inheritdoc />
    public IEnumerable<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> containerFiles)
    {
        // The span covers all the parsing because Extract builds a complete List before it
        // returns, instead of yielding results lazily after the span has closed.
        return _logger.CaptureSpan(nameof(ImageExtractorStep), () => Extract(baseDirectory, containerFiles));
    }

    private IEnumerable<ResolvedDockerImage> Extract(string baseDirectory, IEnumerable<string> containerFiles)
    {
        var resolvedDockerImages = new List<ResolvedDockerImage>();
        foreach (var dockerFile in containerFiles)
        {
            _logger.Info($"Dockerfile Path: {dockerFile}");
            // An exception from the extractor ends the loop and propagates, so no file's result is
            // returned.
            var resolvedDockerImage = _imageExtractor.ResolveDockerFile(baseDirectory, dockerFile);
            foreach (var stage in resolvedDockerImage.Stages)
            {
                _logger.Info($"Resolved stage: {stage.ImageName}:{stage.ImageTag}");
            }

            resolvedDockerImages.Add(resolvedDockerImage);
        }

        return resolvedDockerImages;
    }
}
