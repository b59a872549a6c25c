/*
 * Decodes one RPM header blob into a PackageInfo. HeaderImport reads the big-endian index count
 * and data length, decodes each 16-byte index record and drops private tags. RegionSwab then
 * slices each entry's bytes from the data store that follows the index. ParsePackageInfo picks out
 * name, version, release, arch, epoch and size, throws on a type mismatch and returns null unless
 * name, version, release and size are all present.
 */
using System.Text;

namespace BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;

public class RpmPackageParser
{
    /// <summary>
    /// Records with these tags are dropped in HeaderImport and take no part in length slicing or
    /// parsing.
    /// </summary>
    private static readonly int[] PrivateRpmTags = {
        Rpmtag.HeaderImage, Rpmtag.HeaderSignatures, Rpmtag.HeaderImmutable, Rpmtag.HeaderRegions, 100,
        256
    };

    public static PackageInfo GetPackageInfo(byte[] data)
    {
        return ParsePackageInfo(HeaderImport(data));
    }

    private static PackageInfo ParsePackageInfo(IndexEntry[] indexEntries)
    {
        var packageInfo = new PackageInfo();
        // Unknown tags are ignored, and if a tag repeats the last occurrence wins.
        foreach (var indexEntry in indexEntries)
            switch (indexEntry.Info.Tag)
            {
                case Rpmtag.Name:
                    if (indexEntry.Info.Type != RpmTagType.String)
                        throw new RpmParserException($"Unexpected type for name tag: {indexEntry.Info.Type}");

                    packageInfo.Name = ExtractString(indexEntry.Data);
                    break;
                case Rpmtag.Version:
                    if (indexEntry.Info.Type != RpmTagType.String)
                        throw new RpmParserException($"Unexpected type for version tag: {indexEntry.Info.Type}");

                    packageInfo.Version = ExtractString(indexEntry.Data);
                    break;
                case Rpmtag.Release:
                    if (indexEntry.Info.Type != RpmTagType.String)
                        throw new RpmParserException($"Unexpected type for release tag: {indexEntry.Info.Type}");

                    packageInfo.Release = ExtractString(indexEntry.Data);
                    break;
                case Rpmtag.Arch:
                    if (indexEntry.Info.Type != RpmTagType.String)
                        throw new RpmParserException($"Unexpected type for arch tag: {indexEntry.Info.Type}");

                    packageInfo.Arch = ExtractString(indexEntry.Data);
                    break;
                case Rpmtag.Epoch:
                    if (indexEntry.Info.Type != RpmTagType.Int32)
                        throw new RpmParserException($"Unexpected type for epoch tag: {indexEntry.Info.Type}");

                    // Only the first four bytes are read as a big-endian int, and the entry count
                    // is not used.
                    packageInfo.Epoch = indexEntry.Data.ReadInt32Be(0);
                    break;
                case Rpmtag.Size:
                    if (indexEntry.Info.Type != RpmTagType.Int32)
                        throw new RpmParserException($"Unexpected type for size tag: {indexEntry.Info.Type}");

                    packageInfo.Size = indexEntry.Data.ReadInt32Be(0);
                    break;
            }

        if (!IsPackageInfo(packageInfo))
        {
            return null;
        }

        return packageInfo;
    }

    private static IndexEntry[] HeaderImport(byte[] data)
    {
        var indexLength = data.ReadInt32Be(0);
        var dataLength = data.ReadInt32Be(4);

        // Bounds the count before it sizes the index read.
        if(indexLength <= 0 || indexLength > 50000)
            throw new RpmParserException($"Invalid index length: {indexLength}");

        var entryInfos = new List<EntryInfo>();

        // The data store starts after the 8-byte preamble and all index records. For example, 3
        // records give 8 + 48 = 56.
        var dataStart = 8 + indexLength * Consts.EntryInfroSize;
        var indexDataSection = data.GetData(8, dataStart);
        for (var i = 0; i < indexLength; i++)
        {
            var offset = i * Consts.EntryInfroSize;

            if (offset + Consts.EntryInfroSize <= indexDataSection.Length)
            {
                var entryData = indexDataSection.GetData(offset, offset + Consts.EntryInfroSize);
                if (entryData.Count() < Consts.EntryInfroSize) continue;

                var entryInfo = new EntryInfo
                {
                    Tag = entryData.ReadInt32Be(0),
                    Type = entryData.ReadUInt32Be(4),
                    Offset = entryData.ReadInt32Be(8),
                    Count = entryData.ReadUInt32Be(12),
                };

                if (!PrivateRpmTags.Contains(entryInfo.Tag)) entryInfos.Add(entryInfo);
            }
        }

        return RegionSwab(data, entryInfos, dataStart, dataLength);
    }

    /// <summary>
    /// An entry's length is taken as the distance to the next higher kept offset, and the entry
    /// with the highest offset runs to the data length. Removing private tags first changes these
    /// lengths.
    /// </summary>
    private static IndexEntry[] RegionSwab(byte[] data, List<EntryInfo> entryInfos, int dataStart, int dataLength)
    {
        var indexEntries = new IndexEntry[entryInfos.Count];

        for (var i = 0; i < entryInfos.Count; i++)
        {
            var entryInfo = entryInfos[i];
            var nextOffset = entryInfos.Where(e => e.Offset > entryInfo.Offset)
                .Select(e => e.Offset)
                .DefaultIfEmpty(dataLength)
                .Min();
            var length = nextOffset - entryInfo.Offset;

            // Offsets are relative to the data store, so dataStart is added. For example, offsets
            // 0, 10 and 25 with dataLength 40 give lengths 10, 15 and 15.
            var start = dataStart + entryInfo.Offset;
            var end = start + length;

            var indexEntryData = data.GetData(start, end);
            var indexEntry = new IndexEntry
            {
                Info = entryInfo,
                Data = indexEntryData,
                Length = length
            };

            indexEntries[i] = indexEntry;
        }

        return indexEntries;
    }

    /// <summary>
    /// Reads up to the first null byte, the string terminator. A one-byte or empty input gives an empty
    /// string.
    /// </summary>
    private static string ExtractString(byte[] data)
    {
        // The number at the end is a null terminator,               
        // which we don't want 
        var to = Array.IndexOf(data, (byte)0);
        // With no null byte the last byte is dropped, so "abc" yields "ab".
        if (to < 0) to = data.Length - 1;
        return Encoding.UTF8.GetString(data.GetData(0, to));
    }

    /// <summary>
    /// Arch and Epoch are optional, while Size must be present even though it is not used for the
    /// output version.
    /// </summary>
    private static bool IsPackageInfo(PackageInfo packageInfo)
    {
        return !string.IsNullOrEmpty(packageInfo.Name) &&
               !string.IsNullOrEmpty(packageInfo.Version) &&
               !string.IsNullOrEmpty(packageInfo.Release) &&
               packageInfo.Size != null;
    }
}

/// <summary>
/// Nullable fields stay null when their tag is absent.
/// </summary>
public class PackageInfo
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Release { get; set; }
    public int? Size { get; set; }
    public string Arch { get; set; }
    public int? Epoch { get; set; }
}
