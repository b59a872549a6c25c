namespace BusinessLogic.PackageExtractor.Strategies.Rpm.SqLite;

public interface ISqLiteDatabaseParser
{
    /// <summary>
    /// The header blobs of the Packages table of an rpm SQLite database, or null when it cannot be read.
    /// </summary>
    List<byte[]> GetDbValues(string sqliteDbFilePath);
}
