/*
 * Writes formatted log lines to a file from a background task, with optional size-based rolling
 * and a switch to a new file when the formatted file name changes. WriteLog runs on the logging
 * thread: it renders the entry with the injected ConsoleFormatter and pushes the text into an
 * unbounded channel. ProcessLogQueue, the only reader, passes each message to WriteToFile. After
 * construction, the writer, file names, byte count and rolling index are changed under _fileLock.
 * The constructor opens the file before starting the reader, and Dispose lets the queue drain
 * before closing the writer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;

namespace Peldera.Logging.FileLogging;

/// <summary>
/// Passed to the HandleFileError callback. If the callback calls UseNewLogFileName, the provider
/// formats that name and opens it after the callback returns.
/// </summary>
public class FileLoggerError
{
    public Exception? Exception { get; init; }
    public string? LogFileName { get; init; }
    public string? NewLogFileName { get; private set; }

    public void UseNewLogFileName(string newFileName)
    {
        NewLogFileName = newFileName;
    }
}

[ProviderAlias("File")]
public sealed class FileLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    /// <summary>
    /// Holds one cached FileLogger per category, matched case-insensitively, so "Api" and "api"
    /// share whichever instance was created first.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The channel is unbounded, so WriteLog never blocks; many logging threads write to it and
    /// only ProcessLogQueue reads.
    /// </summary>
    private readonly Channel<LogMessageEntry> _messageQueue;
    private readonly Task _outputTask;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly FileLoggerOptions _options;
    private readonly ConsoleFormatter _formatter;
    private readonly object _fileLock = new();
    private StreamWriter? _streamWriter;
    private string? _currentLogFileName;
    private string? _formattedBaseFileName;
    private long _currentFileSize;
    private int _currentRollingFileIndex;

    internal IExternalScopeProvider? ScopeProvider { get; private set; } = new LoggerExternalScopeProvider();

    public FileLoggerProvider(IOptionsMonitor<FileLoggerOptions> options, ConsoleFormatter formatter)
    {
        _options = options.CurrentValue;
        _formatter = formatter;

        _messageQueue = Channel.CreateUnbounded<LogMessageEntry>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        // The file is opened before the reader starts, so the first queued message finds a writer.
        // Without a HandleFileError callback, an open failure is thrown out of this constructor.
        InitializeFile();
        _outputTask = Task.Run(ProcessLogQueue);
    }

    private void InitializeFile()
    {
        try
        {
            _currentLogFileName = GetFormattedFileName(_options.Path);
            _formattedBaseFileName = _currentLogFileName;
            OpenFile(_currentLogFileName);
        }
        catch (Exception e)
        {
            // The name is the formatted one when only OpenFile failed, and null when
            // FormatLogFileName itself threw.
            HandleFileError(e, _currentLogFileName);
        }
    }

    private string GetFormattedFileName(string basePath)
    {
        return _options.FormatLogFileName == null ? basePath : _options.FormatLogFileName(basePath);
    }

    private void OpenFile(string fileName)
    {
        var directory = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var fileStream = new FileStream(
            fileName,
            _options.Append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.Read);

        _streamWriter = new StreamWriter(fileStream, System.Text.Encoding.UTF8) { AutoFlush = true };
        // In append mode this starts from the existing file size, so a file already over
        // FileSizeLimitBytes rolls on the first write.
        _currentFileSize = fileStream.Length;
    }

    private void HandleFileError(Exception ex, string? fileName)
    {
        // With no callback the exception is rethrown. During construction it fails the
        // constructor; from WriteToFile it ends ProcessLogQueue, which catches only cancellation.
        if (_options.HandleFileError == null)
        {
            throw ex;
        }

        var error = new FileLoggerError
        {
           Exception   = ex,
           LogFileName = fileName
        };

        _options.HandleFileError(error);

        if (!string.IsNullOrEmpty(error.NewLogFileName))
        {
            _currentLogFileName = GetFormattedFileName(error.NewLogFileName);
            OpenFile(_currentLogFileName);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        return _loggers.GetOrAdd(categoryName, name => new FileLogger(name, this));
    }

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        ScopeProvider = scopeProvider;
    }

    internal void WriteLog<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider)
    {
        var stringWriter = new StringWriter();
        // Formatting runs on the caller's thread, so scopes, Activity.Current and baggage are read
        // in the caller's context; only the finished text crosses to the background task.
        _formatter.Write(in logEntry, scopeProvider, stringWriter);
        var message = stringWriter.ToString();

        // Empty output, such as a dropped metric, is not queued.
        if (!string.IsNullOrEmpty(message))
        {
            _messageQueue.Writer.TryWrite(new LogMessageEntry { Message = message });
        }
    }

    private async Task ProcessLogQueue()
    {
        try
        {
            await foreach (var entry in _messageQueue.Reader.ReadAllAsync(_cancellationTokenSource.Token))
            {
                WriteToFile(entry.Message);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation
        }
    }

    private void WriteToFile(string? message)
    {
        lock (_fileLock)
        {
            try
            {
                // Rolling is checked before writing, so a file can pass the limit by one message.
                // With a limit of 1000 and size 990, a 50-byte message leaves 1040, and the next
                // write rolls.
                CheckForRolling();
                CheckForFileNameChange();

                _streamWriter?.Write(message);
                _currentFileSize += System.Text.Encoding.UTF8.GetByteCount(message);
            }
            catch (Exception e)
            {
                HandleFileError(e, _currentLogFileName);
            }
        }
    }

    /// <summary>
    /// The index is inserted before the extension: Path "logs/app.log" at index 2 gives
    /// "logs/app2.log". With MaxRollingFiles 3 the index goes 1, 2, then wraps to 0, which reuses
    /// the base name, and FileMode.Create overwrites the old content.
    /// </summary>
    private void CheckForRolling()
    {
        if (_options.FileSizeLimitBytes <= 0 || _currentFileSize < _options.FileSizeLimitBytes)
        {
            return;
        }

        _streamWriter?.Dispose();
        _currentRollingFileIndex++;

        if (_options.MaxRollingFiles > 0 && _currentRollingFileIndex >= _options.MaxRollingFiles)
        {
            _currentRollingFileIndex = 0;
        }

        var baseFileName = GetFormattedFileName(_options.Path);
        var extension = Path.GetExtension(baseFileName);
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(baseFileName);
        var directory = Path.GetDirectoryName(baseFileName) ?? string.Empty;

        var newFileName = _currentRollingFileIndex == 0
            ? baseFileName
            : Path.Combine(directory, $"{nameWithoutExtension}{_currentRollingFileIndex}{extension}");

        _currentLogFileName = newFileName;

        var fileStream = new FileStream(newFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
        _streamWriter = new StreamWriter(fileStream, System.Text.Encoding.UTF8) { AutoFlush = true };
        _currentFileSize = 0;
    }

    /// <summary>
    /// Only applies when FormatLogFileName is set. A different result, compared case-insensitively,
    /// closes the current file, resets rolling to index 0 and opens the new name with the Append
    /// setting.
    /// </summary>
    private void CheckForFileNameChange()
    {
        if (_options.FormatLogFileName == null)
        {
            return;
        }

        var newFileName = GetFormattedFileName(_options.Path);
        if (string.Equals(newFileName, _formattedBaseFileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _streamWriter?.Dispose();
        _formattedBaseFileName = newFileName;
        _currentLogFileName = newFileName;
        _currentRollingFileIndex = 0;
        OpenFile(_currentLogFileName!);
    }

    public void Dispose()
    {
        _messageQueue.Writer.Complete();

        try
        {
            // Waits at most five seconds for the reader to drain; a faulted reader shows up here
            // as an AggregateException, which is ignored.
            _outputTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // Ignore
        }

        // Cancelling only after the wait lets the reader write the queued entries first.
        _cancellationTokenSource.Cancel();

        lock (_fileLock)
        {
            _streamWriter?.Dispose();
            _streamWriter = null;
        }

        _cancellationTokenSource.Dispose();
    }

    private readonly struct LogMessageEntry
    {
        public string? Message { get; init; }
    }
}
