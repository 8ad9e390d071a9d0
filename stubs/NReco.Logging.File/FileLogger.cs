// Stand-in for NReco.Logging.File (AddFile, FileLoggerProvider, FileLoggerOptions), which is not served here.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NReco.Logging.File;

/// <summary>Options of the file logger.</summary>
public sealed class FileLoggerOptions
{
    /// <summary>Append to an existing log file instead of overwriting it.</summary>
    public bool Append { get; set; } = true;

    /// <summary>Size at which the logger rolls to the next file; 0 means no limit.</summary>
    public long FileSizeLimitBytes { get; set; }

    /// <summary>Number of files to cycle through (name.log, name1.log, ...); 0 keeps a single file.</summary>
    public int MaxRollingFiles { get; set; }

    /// <summary>Called when the log file cannot be opened or written; it may switch to another file name.</summary>
    public Action<FileLoggerProvider.FileError>? HandleFileError { get; set; }
}

public static class FileLoggerExtensions
{
    /// <summary>Adds a <see cref="FileLoggerProvider"/> writing to <paramref name="fileName"/>.</summary>
    public static ILoggingBuilder AddFile(this ILoggingBuilder builder, string fileName, Action<FileLoggerOptions> configure)
    {
        var options = new FileLoggerOptions();
        configure(options);
        builder.Services.AddSingleton<ILoggerProvider>(_ => new FileLoggerProvider(fileName, options));
        return builder;
    }
}

/// <summary>Writes log lines to a file from a background thread, rolling over at a size limit.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>Describes a failure to open or write the log file.</summary>
    public sealed class FileError
    {
        internal FileError(string logFileName, Exception ex)
        {
            LogFileName = logFileName;
            ErrorException = ex;
        }

        public string LogFileName { get; }
        public Exception ErrorException { get; }
        internal string? NewLogFileName { get; private set; }

        /// <summary>Continues logging to <paramref name="newLogFileName"/> (relative names resolve against the current directory).</summary>
        public void UseNewLogFileName(string newLogFileName) => NewLogFileName = newLogFileName;
    }

    private readonly FileLoggerOptions _options;
    private readonly BlockingCollection<string> _queue = new();
    private readonly Thread _writerThread;
    private string _baseFileName;
    private int _fileIndex;
    private StreamWriter? _writer;
    private long _fileSize;

    public FileLoggerProvider(string fileName, FileLoggerOptions options)
    {
        _options = options;
        _baseFileName = Path.GetFullPath(fileName);
        Guard(() => Open(_options.Append), rethrowUnhandled: true);
        _writerThread = new Thread(ProcessQueue) { IsBackground = true, Name = "FileLoggerProvider" };
        _writerThread.Start();
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    public void Dispose()
    {
        _queue.CompleteAdding();
        _writerThread.Join(TimeSpan.FromSeconds(2));
        _writer?.Dispose();
    }

    internal void Enqueue(string entry)
    {
        try { _queue.Add(entry); }
        catch (InvalidOperationException) { } // disposed
    }

    private string FileNameAt(int index) => index == 0
        ? _baseFileName
        : Path.Combine(Path.GetDirectoryName(_baseFileName)!,
            Path.GetFileNameWithoutExtension(_baseFileName) + index + Path.GetExtension(_baseFileName));

    private int FileCount => Math.Max(1, _options.MaxRollingFiles);

    private void Open(bool append)
    {
        if (append)
        {
            // Continue the most recently written file of the rolling set.
            _fileIndex = Enumerable.Range(0, FileCount)
                .Where(i => System.IO.File.Exists(FileNameAt(i)))
                .OrderByDescending(i => System.IO.File.GetLastWriteTimeUtc(FileNameAt(i)))
                .DefaultIfEmpty(0).First();
        }
        OpenCurrent(append);
        if (_options.FileSizeLimitBytes > 0 && _fileSize >= _options.FileSizeLimitBytes)
            Roll();
    }

    private void OpenCurrent(bool append)
    {
        _writer?.Dispose();
        _writer = null;
        var stream = new FileStream(FileNameAt(_fileIndex), append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        _fileSize = stream.Length;
        _writer = new StreamWriter(stream, new UTF8Encoding(false));
    }

    private void Roll()
    {
        _fileIndex = (_fileIndex + 1) % FileCount;
        OpenCurrent(append: false);
    }

    private void ProcessQueue()
    {
        foreach (var entry in _queue.GetConsumingEnumerable())
        {
            Guard(() => Write(entry), rethrowUnhandled: false);
        }
    }

    private void Write(string entry)
    {
        if (_writer == null) OpenCurrent(append: true);

        long bytes = Encoding.UTF8.GetByteCount(entry) + Environment.NewLine.Length;
        if (_options.FileSizeLimitBytes > 0 && _fileSize > 0 && _fileSize + bytes > _options.FileSizeLimitBytes)
            Roll();

        _writer!.WriteLine(entry);
        _fileSize += bytes;
        if (_queue.Count == 0) _writer.Flush();
    }

    // Runs a file operation; on failure lets HandleFileError pick a new file name and retries once with it.
    private void Guard(Action action, bool rethrowUnhandled)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _writer = null;
            if (_options.HandleFileError == null)
            {
                if (rethrowUnhandled) throw;
                return;
            }

            var error = new FileError(FileNameAt(_fileIndex), ex);
            _options.HandleFileError(error);
            if (error.NewLogFileName == null) return;

            _baseFileName = Path.GetFullPath(error.NewLogFileName);
            _fileIndex = 0;
            try { action(); } catch (Exception) { _writer = null; }
        }
    }

    private sealed class FileLogger(string category, FileLoggerProvider provider) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{logLevel}\t[{category}]\t{formatter(state, exception)}";
            if (exception != null) entry += Environment.NewLine + exception;
            provider.Enqueue(entry);
        }
    }
}
