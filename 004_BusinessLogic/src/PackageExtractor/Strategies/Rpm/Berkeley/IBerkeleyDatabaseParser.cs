namespace BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley;

public interface IBerkeleyDatabaseParser
{
    /// <summary>
    /// The values (rpm header blobs) of a Berkeley DB hash database, or null when none can be read.
    /// </summary>
    List<byte[]> GetHashDbValues(byte[] dbData);
}
