/*
 * Copies one parsed verb's options into the shared ImageResolverConfiguration and checks the
 * required ones as it goes. A missing required value throws an ArgumentException that names the
 * option, and Program catches it to exit with the parsing error code. Fields are assigned in
 * order, so fields assigned earlier may already be set when a later check throws.
 */
using ImageResolverCli.Configuration;
using Peldera.Infra;

namespace ImageResolverCli;

public class CommandLineFillers
{
    public static void ImagesCommandLineFiller(ImageResolverConfiguration imageResolverConfiguration,
        ImagesConfiguration imagesConfiguration)
    {
        imageResolverConfiguration.ScanId = imagesConfiguration.ScanId;
        imageResolverConfiguration.TenantId = imagesConfiguration.TenantId;
        imageResolverConfiguration.OutputFilePath = imagesConfiguration.OutputFilePath
            .ThrowIfNull(argumentName: nameof(imagesConfiguration.OutputFilePath));
        // Trim from CommandExtensions strips whitespace around each entry, so " alpine:3 " becomes
        // "alpine:3". ToList then materializes the lazy sequence.
        imageResolverConfiguration.Images = imagesConfiguration.Images.IsNullOrEmpty()
            ? throw new ArgumentException($"\"Images\" is not configured (-h for help)")
            : imagesConfiguration.Images.Trim().ToList();
        // CacheDir goes through the same IsNullOrEmpty check rather than ThrowIfNull, so the value
        // must pass that check and not merely be non-null.
        imageResolverConfiguration.CacheDir = imagesConfiguration.CacheDir.IsNullOrEmpty()
            ? throw new ArgumentException($"\"CacheDir\" is not configured (-h for help)")
            : imagesConfiguration.CacheDir;
    }

    public static void DockerFilesCommandLineFiller(ImageResolverConfiguration imageResolverConfiguration,
        DockerFilesConfiguration dockerFilesConfiguration)
    {
        imageResolverConfiguration.ScanId = dockerFilesConfiguration.ScanId;
        imageResolverConfiguration.TenantId = dockerFilesConfiguration.TenantId;
        imageResolverConfiguration.OutputFilePath = dockerFilesConfiguration.OutputFilePath
            .ThrowIfNull(argumentName: nameof(dockerFilesConfiguration.OutputFilePath));
        imageResolverConfiguration.BasePath = dockerFilesConfiguration.BasePath
            .ThrowIfNull(argumentName: nameof(dockerFilesConfiguration.BasePath));
        imageResolverConfiguration.DockerFilePaths = dockerFilesConfiguration.DockerFilePaths.IsNullOrEmpty()
            ? throw new ArgumentException($"\"DockerFilePaths\" is not configured (-h for help)")
            : dockerFilesConfiguration.DockerFilePaths.Trim().ToList();
        // Settings files are optional. Trim returns null when no paths were given, which is why
        // EmptyIfNull is applied after it.
        imageResolverConfiguration.SettingsFilePaths =
            dockerFilesConfiguration.SettingsFilePaths.Trim().EmptyIfNull().ToList();
        // Proxy values are copied without checks. ImageResolverConfiguration.ProxySettings builds
        // settings only when all four are present.
        imageResolverConfiguration.ProxyHost = dockerFilesConfiguration.ProxyHost;
        imageResolverConfiguration.ProxyPort = dockerFilesConfiguration.ProxyPort;
        imageResolverConfiguration.ProxyUser = dockerFilesConfiguration.ProxyUser;
        imageResolverConfiguration.ProxyPassword = dockerFilesConfiguration.ProxyPassword;
    }
}
