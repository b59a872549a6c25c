/*
 * Reads an RPM Berkeley DB hash database held in memory and returns the raw bytes of each off-page
 * value. GetHashDbValues validates the metadata page and page size, then walks pages 1 through the
 * page count read from the metadata. For each sorted hash data page it reads the page's index of
 * item offsets, and items of type 0x03 are rebuilt by following their overflow-page chain and
 * joining the chunks. RpmParserException is logged as info and any other exception as error; both,
 * like an empty result, give null.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley;

public class BerkeleyDatabaseParser : IBerkeleyDatabaseParser
{
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// The accepted sizes are powers of two from 512 bytes to 64 KiB.
    /// </summary>
    private static readonly uint[] ValidPageSizes =
        {0x200, 0x400, 0x800, 0x1000, 0x2000, 0x4000, 0x8000, 0x10000};

    public BerkeleyDatabaseParser(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public List<byte[]> GetHashDbValues(byte[] dbData)
    {
        try
        {
            ValidateBerkeleyDbMetadata(dbData);
            // Page size and last page number are read from fixed little-endian offsets in the metadata
            // page, which is validated first.
            var pageSizeBytes = dbData.ReadUInt32Le(20);
            ValidatePageSize(pageSizeBytes);

            // Page 0 is the metadata page, so the loop starts at 1 and includes the last page
            // number.
            var numberOfPages = dbData.ReadUInt32Le(32);
            var buffer = new List<byte[]>();

            for (var i = 1; i <= numberOfPages; i++)
            {
                // For example, page 3 with 4096-byte pages starts at byte 12288.
                var pageStart = i * pageSizeBytes;
                var pageEnd = pageStart + pageSizeBytes;

                // https://docs.oracle.com/cd/E17076_02/html/programmer_reference/program_overview_data.html#program_overview_data_layout
                // 0x0D - Data page, sorted
                var pageType = dbData[pageStart + 25];
                if (pageType == 0x0D)
                {
                    var page = dbData.GetData(pageStart, pageEnd);

                    // The entry count sits at offset 20 of the page and decides how many index
                    // slots are read.
                    var numberOfPageEntries = page.ReadUint16Le(20);
                    var entries = GetHashIndexValues(page, numberOfPageEntries);

                    foreach (var entryPageOffset in entries)
                    {
                        // The first byte at an item's offset is its type, and only 0x03 items are
                        // collected.
                        var entryValueType = page[entryPageOffset];

                        if (entryValueType == 0x03)
                        {
                            // https://docs.oracle.com/cd/E17076_02/html/programmer_reference/program_overview_data.html#program_overview_data_layout
                            var valueContent = GetHashValueContent(dbData, page, entryPageOffset, pageSizeBytes);
                            buffer.Add(valueContent);
                        }
                    }
                }
            }

            // An empty result is turned into null, which the caller treats as no packages.
            return buffer.Any() ? buffer : null;
        }
        catch (RpmParserException ex)
        {
            _logger.Info("Failed to extract packages for RPM Berkeley DB", ex);
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to extract packages for RPM", ex);
            return null;
        }
    }

    /// <summary>
    /// The item holds the first overflow page number at +4 and the total value length at +8. The
    /// chunks are copied in chain order into a buffer of that length, and bytes the chain does not
    /// reach stay zero.
    /// </summary>
    private static byte[] GetHashValueContent(byte[] dbData, byte[] page, long pageStartOffset, long pageSizeBytes)
    {
        var valueType = page[pageStartOffset];

        if (valueType != 0x03)
            throw new RpmParserException($"Unsupported page type: {valueType}");

        // https://docs.oracle.com/cd/E17076_02/html/programmer_reference/program_overview_data.html#program_overview_data_hashpage
        // Off-page data

        var overflowPageNumber = page.ReadUInt32Le(pageStartOffset + 4);

        var totalLength = page.ReadUInt32Le(pageStartOffset + 8);
        if (totalLength > dbData.Length)
            throw new RpmParserException($"Invalid value length: {totalLength}");

        var packageInfoBuffer = new byte[totalLength];
        var packageInfoBufferPosition = 0;

        // This caps the chain walk at the file's page count, so a chain that loops throws instead
        // of running forever. For example, a 1 MiB file with 4096-byte pages allows 256 visits.
        var maxOverflowPages = dbData.Length / pageSizeBytes;
        var visitedOverflowPages = 0L;

        var currentPageNumber = overflowPageNumber;
        while (currentPageNumber != 0)
        {
            visitedOverflowPages++;
            if (visitedOverflowPages > maxOverflowPages)
                throw new RpmParserException($"Overflow page chain exceeds the number of pages in the database: {maxOverflowPages}");

            var overflowPageStart = pageSizeBytes * currentPageNumber;
            var overflowPageEnd = overflowPageStart + pageSizeBytes;
            var overflowPage = dbData.GetData(overflowPageStart, overflowPageEnd);

            // The offset to the next page of this type. If there are no more pages
            // in the chain, the value may be PGNO_INVALID.
            currentPageNumber = overflowPage.ReadUInt32Le(16);
            // The stored length is used only on the last page of the chain. Earlier pages give
            // everything from offset 26 to the page end, e.g. 4070 bytes each with 4096-byte
            // pages.
            var lengthOfData = overflowPage.ReadUint16Le(22);

            // https://docs.oracle.com/cd/E17076_02/html/programmer_reference/program_overview_data.html#program_overview_data_overflow
            var data = currentPageNumber == 0
                ? overflowPage.GetData(26, 26 + lengthOfData)
                : overflowPage.GetData(26, overflowPage.Length);

            // Stops chunks from writing past the declared total length.
            if (packageInfoBufferPosition + data.Length > packageInfoBuffer.Length)
                throw new RpmParserException($"Overflow data exceeds the declared value length: {totalLength}");

            data.CopyTo(packageInfoBuffer, packageInfoBufferPosition);
            packageInfoBufferPosition += data.Length;
        }

        return packageInfoBuffer;
    }

    /// <summary>
    /// Hash pages store key and value items in pairs, so the entry count must be even. The index
    /// table starts at 0x1A with two bytes per entry.
    /// </summary>
    private static int[] GetHashIndexValues(byte[] dbPage, uint numberOfEntries)
    {
        if (numberOfEntries % 2 != 0)
        {
            var pageNumber = dbPage.ReadUInt32Le(8);
            throw new RpmParserException(
                $"The number of entires must be a multiple of 2. Number of entries: {numberOfEntries}, page number: {pageNumber}");
        }

        var indexes = new List<int>();
        var bytesToRead = numberOfEntries * 2;
        var byteData = dbPage.GetData(0x1A, 0x1A + bytesToRead);

        var variableEntrySize = 4;

        // http://docs.oracle.com/cd/E17076_02/html/programmer_reference/intro_dbt.html
        for (var i = 0; i < bytesToRead; i++)
            // https://docs.oracle.com/cd/E17076_02/html/programmer_reference/program_overview_data.html#program_overview_data_hashpage
            if ((i - 2) % variableEntrySize == 0)
            {
                var item = byteData.ReadInt16Le(i);

                indexes.Add(item);
            }

        return indexes.ToArray();
    }

    /// <summary>
    /// Checks four metadata fields: the magic at 12 must match DbHash, the page type at 25 must be
    /// 0x08, the byte at 24 must be 0, and the entry count at 88 must be at most 50,000.
    /// </summary>
    private static void ValidateBerkeleyDbMetadata(byte[] data)
    {
        var magicNumber = data.ReadUInt32Le(12);
        if (magicNumber != Convert.ToUInt32(Types.MagicNumberType.DbHash))
            throw new RpmParserException($"Unexpected database magic number: {magicNumber}");

        var pageType = data[25];
        // https://docs.oracle.com/cd/E17076_02/html/programmer_reference/program_overview_data.html#program_overview_data_hashpage
        // 0x08 - Metadata page
        if (pageType != 0x08)
            throw new RpmParserException($"Unexpected page type: {pageType}");

        var encAlgorithmUsed = data[24];
        if (encAlgorithmUsed != 0)
            throw new RpmParserException($"Encrypted databases are not supported: {encAlgorithmUsed}");

        var numberOfEntries = data.ReadUInt32Le(88);
        if (numberOfEntries > 50_000)
            throw new RpmParserException($"Invalid number of entries in the database: {numberOfEntries}");
    }

    private static void ValidatePageSize(uint pageSize)
    {
        if (!ValidPageSizes.Contains(pageSize)) throw new RpmParserException($"Invalid page size: {pageSize}");
    }
}
