/*
 * Opens the rpmdb SQLite file at the given path and returns the blob column of every row in the
 * Packages table, each copied into its own byte array. Any exception is logged and turns into
 * null, which the caller treats as no packages.
 */
using System.Data.Common;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Data.Sqlite;

namespace BusinessLogic.PackageExtractor.Strategies.Rpm.SqLite;
public class SqLiteDatabaseParser : ISqLiteDatabaseParser
{
    private readonly IExtendedLogger _logger;

    public SqLiteDatabaseParser(IExtendedLogger logger)
    {
        _logger = logger;
    }
    
    public List<byte[]> GetDbValues(string sqliteDbFilePath)
    {
        try
        {
            var connectionStringBuilder = new SqliteConnectionStringBuilder();
            connectionStringBuilder.DataSource = sqliteDbFilePath;
            // ReadWriteCreate makes a missing file open as a new empty database, so the failure
            // appears at the query as a missing table and ends in the null return.
            connectionStringBuilder.Mode = SqliteOpenMode.ReadWriteCreate;

            using (var connection = new SqliteConnection(connectionStringBuilder.ToString()))
            {
                connection.Open();
                var selectPackages = connection.CreateCommand();
                selectPackages.CommandText = "SELECT blob FROM Packages";

                using (var reader = selectPackages.ExecuteReader())
                {
                    var packages = new List<byte[]>();
                    while(reader.Read()) {
                        // The blob stream is copied into a MemoryStream so each row ends up in a
                        // separate array.
                        Stream blobStream = reader.GetStream(0);
                        using(var memoryStream = new MemoryStream()) {
                            blobStream.CopyTo(memoryStream);
                            packages.Add(memoryStream.ToArray());
                        }
                    }
                    connection.Close();
                    return packages;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to extract packages for RPM", ex);
            return null;
        }
    }
}
