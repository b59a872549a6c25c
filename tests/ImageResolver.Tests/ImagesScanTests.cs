using System.Buffers.Binary;
using Autofac;
using BusinessLogic;
using BusinessLogic.BuiltImagesResolver;
using BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;
using BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley;
using BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;
using ImageResolverCli;
using Newtonsoft.Json;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Xunit;

namespace ImageResolver.Tests;

/// <summary>
/// The images-scan job through the CLI's container, with the stand-in docker first on PATH: one
/// image for each package database (dpkg, apk, rpm SQLite, rpm Berkeley DB).
/// </summary>
public class ImagesScanTests : IDisposable
{
    private readonly string _folder = TestEnvironment.NewTempFolder();
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");

    public void Dispose()
    {
        // PATH and the stub variable are process-wide, so the saved PATH is put back and the stub
        // variable cleared for later tests.
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("DOCKER_STUB_IMAGES", null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task WritesThePackagesOfEachLayerAndTheDistributionOfEachImage()
    {
        Environment.SetEnvironmentVariable("PATH", TestEnvironment.DockerStandIn + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("DOCKER_STUB_IMAGES", TestEnvironment.Images);
        var cacheDir = Path.Combine(_folder, "cache");
        var outputFile = Path.Combine(_folder, "out.json");
        using var container = TestEnvironment.BuildContainer();

        // Fails early if the docker found on PATH does not answer the version command with exit
        // code 0.
        Assert.Equal(0, container.Resolve<IDockerCommandExecutor>()
            .ExecuteDockerCommand(cacheDir, DockerUtils.DockerVersionArg, false).ExitCode);
        await container.Resolve<IBuiltImagesResolver>().GetPackagesFromBuiltImages(
            new[] { "debian:12", "alpine:3.18", "rockylinux:9", "centos:7" }, cacheDir, "scan-1", "tenant-1", outputFile);

        var result = JsonConvert.DeserializeObject<ContainerResolutionResult>(File.ReadAllText(outputFile))!;
        // Assert.Single requires exactly one stage per image; the keys are the image names as
        // requested.
        var stages = result.ImagePaths.ToDictionary(image => image.Path, image => Assert.Single(image.Stages));
        Assert.Equal(new[] { "debian:12", "alpine:3.18", "rockylinux:9", "centos:7" }, stages.Keys);
        // The distribution is read from the image, not its name: rockylinux:9 is reported as
        // rocky:9.2 and alpine:3.18 as alpine:3.18.4.
        Assert.Equal(new[] { "debian:12", "alpine:3.18.4", "rocky:9.2", "centos:7" },
            stages.Values.Select(stage => stage.Distribution));

        // debian: two layers, the top one chained to the base one, each with its own dpkg status.
        var debianTop = result.Layers[stages["debian:12"].LayerId];
        var debianBase = result.Layers[debianTop.ParentLayerId];
        Assert.Equal("", debianBase.ParentLayerId);
        Assert.Equal(new[] { "base-files 12.4+deb12u5", "libc6 2.36-9+deb12u4", "zlib1g 1:1.2.13.dfsg-1" }, Packages(debianBase));
        // Each layer lists its full installed set, so the top layer repeats the three base
        // packages and adds curl.
        Assert.Equal(Packages(debianBase).Append("curl 7.88.1-10+deb12u5"), Packages(debianTop));
        // Alpine's packages are compared in the order written, musl before busybox, while the rpm
        // lists are sorted with Order() first.
        Assert.Equal(new[] { "musl 1.2.4-r2", "busybox 1.36.1-r5", "zlib 1.2.13-r1" },
            Packages(result.Layers[stages["alpine:3.18"].LayerId]));
        var rpmPackages = new[] { "openssl-libs 1:3.0.7-16.el9", "tzdata 2023c-1.el9", "zlib 1.2.11-40.el9" };
        Assert.Equal(rpmPackages, Packages(result.Layers[stages["rockylinux:9"].LayerId]).Order());
        Assert.Equal(rpmPackages, Packages(result.Layers[stages["centos:7"].LayerId]).Order());
    }

    [Fact]
    public void ReadsAnRpmStringThatIsPaddedBeforeAnAlignedInteger()
    {
        // Index: name "a", version "1", release "r" (then 2 bytes of padding), epoch and size at 4-aligned offsets.
        var entries = new[] { (1000, 6, 0), (1001, 6, 2), (1002, 6, 4), (1003, 4, 8), (1009, 4, 12) };
        // Release "r" ends at byte 5 and bytes 6 and 7 pad, so the epoch read at offset 8 is 00 00
        // 00 01, which is 1, and the size at 12 is 0.
        byte[] data = { (byte)'a', 0, (byte)'1', 0, (byte)'r', 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
        // The header is the entry count and data length, then tag, type, offset and a count of 1
        // for each entry. Every int is reversed, so it is big-endian on a little-endian host, and
        // the 16 data bytes follow.
        var header = new[] { entries.Length, data.Length }
            .Concat(entries.SelectMany(entry => new[] { entry.Item1, entry.Item2, entry.Item3, 1 }))
            .SelectMany(value => BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(value))).Concat(data).ToArray();

        var package = RpmPackageParser.GetPackageInfo(header);

        Assert.Equal("a 1:1-r", $"{package.Name} {package.Epoch}:{package.Version}-{package.Release}");
    }

    [Fact]
    public void ReadsTheBerkeleyHashPageThatIsTheLastPage()
    {
        // Page 0: hash metadata, last page number 2; page 1: overflow page with the value "abc";
        // page 2: hash page with one key/data pair whose data item (at 100) is off-page on page 1.
        var db = new byte[3 * 512];
        // Pages are 512 bytes, so page 1 starts at 512 and page 2 at 1024, and the hash page's
        // item offset of 100 counts from the start of page 2.
        BinaryPrimitives.WriteUInt32LittleEndian(db.AsSpan(12), 0x061561);
        BinaryPrimitives.WriteUInt32LittleEndian(db.AsSpan(20), 512);
        db[25] = 0x08;
        BinaryPrimitives.WriteUInt32LittleEndian(db.AsSpan(32), 2);
        db[512 + 25] = 0x07;
        BinaryPrimitives.WriteUInt16LittleEndian(db.AsSpan(512 + 22), 3);
        "abc"u8.CopyTo(db.AsSpan(512 + 26));
        db[1024 + 25] = 0x0D;
        BinaryPrimitives.WriteUInt16LittleEndian(db.AsSpan(1024 + 20), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(db.AsSpan(1024 + 28), 100);
        db[1024 + 100] = 0x03;
        BinaryPrimitives.WriteUInt32LittleEndian(db.AsSpan(1024 + 104), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(db.AsSpan(1024 + 108), 3);

        var values = new BerkeleyDatabaseParser(LoggerInitializer.InitLogger()).GetHashDbValues(db);

        Assert.Equal("abc"u8.ToArray(), Assert.Single(values));
    }

    /// <summary>
    /// Renders each package as "name version" and keeps the layer's own order.
    /// </summary>
    private static IEnumerable<string> Packages(ContainerLayer layer) =>
        layer.Packages.Select(package => $"{package.Name} {package.Version}").ToList();
}
