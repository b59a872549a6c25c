namespace BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley.Types;

/// <summary>
/// Magic numbers of Berkeley DB metadata pages, by access method.
/// </summary>
public enum MagicNumberType : uint
{
    DbHash = 0x061561,
}
