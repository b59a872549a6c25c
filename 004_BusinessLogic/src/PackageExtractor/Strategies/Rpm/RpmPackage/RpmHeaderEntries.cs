/*
 * Decoded RPM header index records: tag, type, data offset and count from each 16-byte record, and
 * IndexEntry adds the sliced data.
 */
namespace BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;

public class Consts
{
    public const int EntryInfroSize = 16;
}

public class EntryInfo
{
    public int Tag { get; set; }
    public uint Type { get; set; }
    public int Offset { get; set; }
    public uint Count { get; set; }
}

public class IndexEntry
{
    public EntryInfo Info { get; set; }
    public int Length { get; set; }
    public byte[] Data { get; set; }
}
