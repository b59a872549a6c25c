using System;

namespace Peldera.Logging.FileLogging;

public class FileLoggerOptions
{
    /// <summary>
    /// The path to the file to write.
    /// By default, this is "app.log".
    /// </summary>
    public string Path { get; set; } = "app.log";

    /// <summary>
    /// If true, the logger will append to the file. If false, it will overwrite it.
    /// Defaults to true.
    /// </summary>
    public bool Append { get; set; } = true;

    /// <summary>
    /// The formatter name to use for formatting console log records.
    /// Default values are "dormevia-json", "dormevia-console".
    /// </summary>
    public string FormatterName { get; set; } = "dormevia-console";

    /// <summary>
    /// The maximum file size, in bytes, of the log file.
    /// Defaults to 0, which disables the max file size and file rolling.
    /// </summary>
    public long FileSizeLimitBytes { get; set; }

    /// <summary>
    /// The maximum amounts of files to keep when using FileSizeLimitBytes.
    /// Defaults to 0, which will keep infinite files.
    /// </summary>
    public int MaxRollingFiles { get; set; }

    /// <summary>
    /// A function used to format the log file name with extra metadata.
    /// </summary>
    public Func<string, string>? FormatLogFileName { get; set; }

    /// <summary>
    /// This function can be used to handle exceptions that occur while writing to a log file.
    /// It's also possible to access the log file name that had the error via the LogFileName property.
    /// You can also call UseNewLogFileName to write to a new file.
    /// </summary>
    public Action<FileLoggerError>? HandleFileError { get; set; }
}
