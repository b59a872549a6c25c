namespace BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;

/// <summary>
/// Data type numbers of the rpm header format's index entries.
/// </summary>
public static class RpmTagType
{
    public const uint Int32 = 4;
    public const uint String = 6;
}
