/*
 * Resolves the installed RPM packages of an extracted layer archive, preferring the SQLite rpmdb
 * and falling back to the Berkeley Packages file. The SQLite file is copied out of the tar to a
 * path next to the archive and queried there, while the Berkeley file is parsed in memory. Each
 * raw header blob is decoded by RpmPackageParser and mapped to name and version pairs. When no
 * database is found or parsing reports failure, an empty list is returned instead of null.
 */
using BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley;
using BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;
using BusinessLogic.PackageExtractor.Strategies.Rpm.SqLite;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.Logging.Abstractions.Interfaces;

namespace BusinessLogic.PackageExtractor.Strategies.Rpm;

public class RpmDatabaseParser : ILayerPackageResolver
{
    private readonly IExtendedLogger _logger;
    private readonly IBerkeleyDatabaseParser _berkeleyDatabaseParser;
    private readonly Peldera.SourceResolver.Infrastructure.FileSystem.IFileSystem _fileSystem;
    private readonly ISqLiteDatabaseParser _sqLiteDatabaseParser;

    /// <summary>
    /// The paths are relative to the layer root, without a leading slash.
    /// </summary>
    public const string RelativeBerkeleyPackagesFilePath = "var/lib/rpm/Packages";
    public const string RelativePackagesSqLiteFilePath = "var/lib/rpm/rpmdb.sqlite";

    public RpmDatabaseParser(
        IExtendedLogger logger,
        IBerkeleyDatabaseParser berkeleyDatabaseParser,
        Peldera.SourceResolver.Infrastructure.FileSystem.IFileSystem fileSystem,
        ISqLiteDatabaseParser sqLiteDatabaseParser)
    {
        _logger = logger;
        _berkeleyDatabaseParser = berkeleyDatabaseParser;
        _fileSystem = fileSystem;
        _sqLiteDatabaseParser = sqLiteDatabaseParser;
    }

    public IEnumerable<SystemPackageDto> ResolvePackages(string extractedLayerPath)
    {
        var newPackages = _fileSystem.GetBinaryFileFromTar(extractedLayerPath, RelativePackagesSqLiteFilePath);
        // Once the SQLite file is present, the Berkeley file is not checked, even if reading the
        // SQLite file fails.
        if(newPackages is not null)
        {
            try {
                // For example, "/tmp/layers/abc.tar" gives "/tmp/layers/abc/rpmdb.sqlite", because
                // the SQLite parser needs a file on disk.
                var sqLiteDbFile = Path.GetDirectoryName(extractedLayerPath) + "/" + Path.GetFileNameWithoutExtension(extractedLayerPath) + "/rpmdb.sqlite";
                _fileSystem.WriteFile(sqLiteDbFile, newPackages);
                var packages = _sqLiteDatabaseParser.GetDbValues(sqLiteDbFile);
                if(packages is not null) {
                    return GetPackages(packages);
                }
                return new List<SystemPackageDto>();
            }
            catch(Exception ex) {
                _logger.Warning("Failed to extract and write sqlite file for analysis", ex);
                return new List<SystemPackageDto>();
            }
        }
        
        var oldPackages = _fileSystem.GetBinaryFileFromTar(extractedLayerPath, RelativeBerkeleyPackagesFilePath);
        
        if (oldPackages is null)
        {
            return new List<SystemPackageDto>();
        }

        var buffer = _berkeleyDatabaseParser.GetHashDbValues(oldPackages);

        if(buffer is null) {
            return new List<SystemPackageDto>();
        }
        return GetPackages(buffer);
    }

    /// <summary>
    /// Each header is parsed in its own try, so one bad blob is counted as skipped without dropping
    /// the rest. A null from the parser, meaning required fields are missing, also counts as
    /// skipped.
    /// </summary>
    private List<SystemPackageDto> GetPackages(List<byte[]> packages)
    {
        var errorCount = 0;
        var successCount = 0;
        var packagesInfo = new List<PackageInfo>();
        try
        {
            foreach (var package in packages)
                try
                {
                    var pack = RpmPackageParser.GetPackageInfo(package);
                    if (pack != null) {
                        packagesInfo.Add(pack);
                        successCount += 1;
                    }
                    else errorCount += 1;
                }
                catch (Exception e)
                {
                    _logger.Info("RPM Package skipped due to error:", e);
                    errorCount += 1;
                }

            _logger.Info($"Successfully proccessed {successCount} RPM Pacakges. Skipped: {errorCount}");
            return FormatRpmPackages(packagesInfo);
        }
        catch (RpmParserException ex)
        {
            _logger.Info("Failed to extract packages for RPM Berkeley DB", ex);
            return new List<SystemPackageDto>();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to extract packages for RPM", ex);
            return new List<SystemPackageDto>();
        }
    }

    private static List<SystemPackageDto> FormatRpmPackages(List<PackageInfo> packages)
    {
        // Arch, Size and Epoch do not appear in the output except through the version string.
        return packages.Select(g => new SystemPackageDto(g.Name, FormatRpmPackageVersion(g)))
            .ToList();
    }

    private static string FormatRpmPackageVersion(PackageInfo packageInfo)
    {
        // A missing or zero epoch is left out. For example, version 1.2 and release 3 give
        // "1.2-3", and with epoch 2 they give "2:1.2-3".
        if (packageInfo.Epoch == null || packageInfo.Epoch.Value == 0) return $"{packageInfo.Version}-{packageInfo.Release}";

        return $"{packageInfo.Epoch}:{packageInfo.Version}-{packageInfo.Release}";
    }
}
