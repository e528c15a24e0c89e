using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// Writes support logs to lornera.log in SupportLogOptions.DirectoryPath. When the next entry
/// would take the file past MaxFileSizeBytes, it becomes lornera.1.log, older ones move up one
/// number, and the one past MaxFiles - 1 is deleted, so at most MaxFiles files remain.
/// </summary>
/// <remarks>
/// The file is opened for each entry with ReadWrite and Delete sharing, so the settings page can
/// delete the logs at any time; the next entry then starts a new file. Write failures drop the
/// entry, because logging must never stop the app.
/// </remarks>
public sealed class BoundedFileLoggerProvider : ILoggerProvider
{
    internal const string CurrentFileName = "lornera.log";

    private readonly SupportLogOptions _options;
    private readonly object _gate = new();
    private bool _disposed;

    public BoundedFileLoggerProvider(SupportLogOptions options)
    {
        _options = options;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new BoundedFileLogger(this, categoryName);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
    }

    private bool IsEnabled(LogLevel logLevel)
    {
        return logLevel != LogLevel.None && logLevel >= _options.MinimumLevel;
    }

    private void Write(LogLevel logLevel, string categoryName, string message, Exception? exception)
    {
        var entry = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(" [").Append(logLevel).Append("] ")
            .Append(categoryName).Append(": ")
            .Append(message);
        if (exception is not null)
        {
            entry.AppendLine().Append(exception);
        }

        entry.AppendLine();
        var bytes = Encoding.UTF8.GetBytes(entry.ToString());
        var maxFileSize = Math.Max(1L, _options.MaxFileSizeBytes);
        if (bytes.Length > maxFileSize)
        {
            // One oversized entry (a huge stack trace) is cut so no file passes the limit.
            Array.Resize(ref bytes, (int)maxFileSize);
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(_options.DirectoryPath);
                var path = Path.Combine(_options.DirectoryPath, CurrentFileName);
                var stream = Open(path);
                try
                {
                    if (stream.Length > 0 && stream.Length + bytes.Length > maxFileSize)
                    {
                        stream.Dispose();
                        Rotate(path);
                        stream = Open(path);
                    }

                    stream.Write(bytes);
                }
                finally
                {
                    stream.Dispose();
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private void Rotate(string currentPath)
    {
        var maxFiles = Math.Max(1, _options.MaxFiles);
        if (maxFiles == 1)
        {
            File.Delete(currentPath);
            return;
        }

        File.Delete(GetArchivePath(maxFiles - 1));
        for (var index = maxFiles - 2; index >= 1; index--)
        {
            var source = GetArchivePath(index);
            if (File.Exists(source))
            {
                File.Move(source, GetArchivePath(index + 1), overwrite: true);
            }
        }

        File.Move(currentPath, GetArchivePath(1), overwrite: true);
    }

    private string GetArchivePath(int index)
    {
        return Path.Combine(
            _options.DirectoryPath,
            string.Create(CultureInfo.InvariantCulture, $"lornera.{index}.log"));
    }

    private static FileStream Open(string path)
    {
        return new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
    }

    private sealed class BoundedFileLogger : ILogger
    {
        private readonly BoundedFileLoggerProvider _provider;
        private readonly string _categoryName;

        public BoundedFileLogger(BoundedFileLoggerProvider provider, string categoryName)
        {
            _provider = provider;
            _categoryName = categoryName;
        }

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _provider.IsEnabled(logLevel);
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            if (string.IsNullOrEmpty(message) && exception is null)
            {
                return;
            }

            _provider.Write(logLevel, _categoryName, message, exception);
        }
    }
}
