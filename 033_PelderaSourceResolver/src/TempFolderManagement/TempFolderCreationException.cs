/*
 * Exception for the case where no temporary directory could be created; it keeps every path that
 * was tried and can log them as one comma-separated field.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.TempFolderManagement;

[ExcludeFromCodeCoverage]
public sealed class TempFolderCreationException : Exception
{
    private const string LogMessage = "Failed to create directory to write temporary files.";
    /// <summary>
    /// Entries are null for attempts that built no path; string.Join writes those as empty.
    /// </summary>
    private readonly string[] _triedDirectories;

    public TempFolderCreationException(string[] triedDirectories) : base(LogMessage)
    {
        _triedDirectories = triedDirectories;
    }

    public void LogError(IExtendedLogger logger)
    {
        logger.Error(LogMessage, this, new
        {
            Directories = string.Join(", ", _triedDirectories)
        });
    }
}
