using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Infrastructure
{
    /// <summary>
    /// Creates FileLoggers that all write one file under one shared lock.
    /// </summary>
    public class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _filePath;
        private readonly object _lockObject = new object();

        public FileLoggerProvider(string filePath)
        {
            _filePath = filePath;
        }

        public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _filePath, _lockObject);

        public void Dispose()
        {
        }
    }
}
