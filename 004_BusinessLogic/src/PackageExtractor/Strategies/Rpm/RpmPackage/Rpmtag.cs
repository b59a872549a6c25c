namespace BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;

/// <summary>
/// Tag numbers of the rpm header format that the parser reads or drops.
/// </summary>
public static class Rpmtag
{
    public const int HeaderImage = 61;
    public const int HeaderSignatures = 62;
    public const int HeaderImmutable = 63;
    public const int HeaderRegions = 64;
    public const int Name = 1000;
    public const int Version = 1001;
    public const int Release = 1002;
    public const int Epoch = 1003;
    public const int Size = 1009;
    public const int Arch = 1022;
}
