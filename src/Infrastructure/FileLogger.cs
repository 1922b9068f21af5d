/*
 * Writes each log entry as a timestamped line appended to a main file, and also copies Error and
 * higher entries into a sibling "_error" file. Log builds the line, then, under a lock supplied by
 * the caller, rotates the main file if it is too large and appends. RotateLogIfNeeded shifts
 * numbered backups, whose names come from GetRotatedLogPath. Every level reports enabled, and
 * failures while logging or rotating are swallowed.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Infrastructure
{
    public class FileLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly string _filePath;
        private readonly string _errorLogPath;
        /// <summary>
        /// Loggers given the same lock object serialize rotation and appends on the same files.
        /// </summary>
        private readonly object _lockObject;
        private const long MaxLogFileSizeBytes = 10 * 1024 * 1024; // 10MB
        private const int MaxRotatedFiles = 5;

        public FileLogger(string categoryName, string filePath, object lockObject)
        {
            _categoryName = categoryName;
            _filePath = filePath;
            _lockObject = lockObject;
            var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            // For example, "logs/app.log" gives "logs/app_error.log".
            _errorLogPath = Path.Combine(directory, $"{fileName}_error{extension}");
        }

        public IDisposable BeginScope<TState>(TState state) => null!;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            try
            {
                // The line is formatted outside the lock; if the formatter throws, the outer catch
                // drops the entry.
                var message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {_categoryName}: {formatter(state, exception)}{Environment.NewLine}";
                lock (_lockObject)
                {
                    // Rotating before the append means the write that crosses the limit lands in a
                    // fresh file; the size check runs on every call.
                    RotateLogIfNeeded();
                    File.AppendAllText(_filePath, message);
                    // Only the main file goes through rotation; the error file keeps growing.
                    if (logLevel >= LogLevel.Error)
                    {
                        File.AppendAllText(_errorLogPath, message);
                    }
                }
            }
            catch
            {
                // Ignore logging failures
            }
        }

        private void RotateLogIfNeeded()
        {
            // If a step fails partway, earlier moves stay done, and Log still appends to whatever
            // is at _filePath.
            try
            {
                if (!File.Exists(_filePath))
                {
                    return;
                }

                var fileInfo = new FileInfo(_filePath);
                if (fileInfo.Length < MaxLogFileSizeBytes)
                {
                    return;
                }

                // Delete oldest rotated file if exists
                var oldestRotatedPath = GetRotatedLogPath(MaxRotatedFiles - 1);
                if (File.Exists(oldestRotatedPath))
                {
                    File.Delete(oldestRotatedPath);
                }

                // Rotate existing files
                for (int i = MaxRotatedFiles - 2; i >= 1; i--)
                {
                    var currentPath = GetRotatedLogPath(i);
                    var nextPath = GetRotatedLogPath(i + 1);
                    if (File.Exists(currentPath))
                    {
                        File.Move(currentPath, nextPath);
                    }
                }

                // Move current log to rotated
                File.Move(_filePath, GetRotatedLogPath(1));
            }
            catch
            {
                // Ignore rotation failures
            }
        }

        private string GetRotatedLogPath(int index)
        {
            var directory = Path.GetDirectoryName(_filePath) ?? string.Empty;
            var fileName = Path.GetFileNameWithoutExtension(_filePath);
            var extension = Path.GetExtension(_filePath);
            // Index 2 for "logs/app.log" gives "logs/app.2.log".
            return Path.Combine(directory, $"{fileName}.{index}{extension}");
        }
    }
}
