// Replacement for the Karambolo.Extensions.Logging.File package (not served by NuGet): only what 003 WebInterface.cs
// calls. AddFile(options) writes every log line, in UTF-8, to <RootPath>/<BasePath>/<file Path>, where <counter> is the
// file number (CounterFormat); when a file reaches MaxFileSize the next counter is used.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Karambolo.Extensions.Logging.File;

namespace Karambolo.Extensions.Logging.File
{
    public enum LogFileAccessMode
    {
        KeepOpenAndAutoFlush
    }

    public class LogFileOptions
    {
        public string Path { get; set; }
    }

    public class FileLoggerOptions
    {
        public string RootPath { get; set; }
        public string BasePath { get; set; }
        public string FileEncodingName { get; set; }
        public string DateFormat { get; set; }
        public string CounterFormat { get; set; }
        public long MaxFileSize { get; set; }
        public LogFileAccessMode FileAccessMode { get; set; }
        public LogFileOptions[] Files { get; set; }
    }

    internal class LogFile
    {
        private readonly FileLoggerOptions options;
        private readonly string pathTemplate;
        private readonly Encoding encoding;
        private StreamWriter writer;
        private int counter = -1;

        public LogFile(FileLoggerOptions options, LogFileOptions file)
        {
            this.options = options;
            pathTemplate = file.Path;
            encoding = new UTF8Encoding(false);
        }

        private string FilePath(int n)
        {
            string name = pathTemplate.Replace("<counter>", n.ToString(options.CounterFormat, CultureInfo.InvariantCulture));
            return Path.Combine(options.RootPath, options.BasePath, name);
        }

        public void Write(string line)
        {
            lock (this)
            {
                try
                {
                    if (writer == null || writer.BaseStream.Length >= options.MaxFileSize)
                    {
                        Open();
                    }
                    writer.WriteLine(line);
                    writer.Flush();
                }
                catch (IOException)
                {
                    writer = null;
                }
            }
        }

        private void Open()
        {
            writer?.Dispose();
            if (counter < 0)
            {
                // Continue with the newest file left by an earlier run.
                counter = 0;
                while (System.IO.File.Exists(FilePath(counter + 1)))
                {
                    counter++;
                }
            }
            string path = FilePath(counter);
            while (System.IO.File.Exists(path) && new FileInfo(path).Length >= options.MaxFileSize)
            {
                path = FilePath(++counter);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream, encoding);
        }
    }
}

namespace Microsoft.Extensions.Logging
{
    public static class FileLoggerFactoryExtensions
    {
        public static ILoggingBuilder AddFile(this ILoggingBuilder builder, Action<FileLoggerOptions> configure)
        {
            var options = new FileLoggerOptions();
            configure(options);
            builder.AddProvider(new FileLoggerProvider(options));
            return builder;
        }
    }

    internal class FileLoggerProvider : ILoggerProvider
    {
        private readonly LogFile[] files;

        public FileLoggerProvider(FileLoggerOptions options)
        {
            files = Array.ConvertAll(options.Files, f => new LogFile(options, f));
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(categoryName, files);
        }

        public void Dispose()
        {
        }
    }

    internal class FileLogger : ILogger
    {
        private readonly string category;
        private readonly LogFile[] files;

        public FileLogger(string category, LogFile[] files)
        {
            this.category = category;
            this.files = files;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + logLevel + ": " +
                category + "[" + eventId.Id + "] " + formatter(state, exception);
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }
            foreach (var file in files)
            {
                file.Write(line);
            }
        }
    }
}
