// Stand-in for the maker's Platform.Logging library, which cannot be had here: the logging kinds
// that ModuleHost configures, each writing one line (or row) an entry, and ILogger.Flush.
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Http;

namespace Platform.Logging
{
    public delegate void LogWriter(DateTime time, LogLevel level, string category, string message, Exception exception);

    public static class PlatformLoggingExtensions
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        private static readonly LogWriter ToConsole = (time, level, category, message, exception) =>
            Console.WriteLine(Format(time, level, category, message, exception));

        public static ILoggingBuilder AddPlatformConsoleLogger(this ILoggingBuilder builder, IConfiguration logging)
        {
            return Add(builder, logging, "Console", () => ToConsole);
        }

        /// <summary>
        /// Stands in for the interactive log view: writes to the console.
        /// </summary>
        public static ILoggingBuilder AddPlatformInteractiveLogger(this ILoggingBuilder builder, IConfiguration logging)
        {
            return Add(builder, logging, "Interactive", () => ToConsole);
        }

        public static ILoggingBuilder AddPlatformFileLogger(this ILoggingBuilder builder, IConfiguration logging)
        {
            return Add(builder, logging, "File", () =>
            {
                string folder = logging["File:Path"];
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, logging["File:Filename"]);
                return (time, level, category, message, exception) =>
                    File.AppendAllText(file, Format(time, level, category, message, exception) + Environment.NewLine);
            });
        }

        /// <summary>
        /// A row an entry in the SQLite table Log; rows older than RetentionInDays are deleted when
        /// the logger starts.
        /// </summary>
        public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, IConfiguration logging)
        {
            return Add(builder, logging, "Database", () =>
            {
                string connectionString = logging["Database:ConnectionString"];
                int retentionInDays = logging.GetValue<int>("Database:RetentionInDays");
                Execute(connectionString,
                    "CREATE TABLE IF NOT EXISTS Log (Time TEXT NOT NULL, Level TEXT NOT NULL, Category TEXT NOT NULL, Message TEXT, Exception TEXT)");
                if (retentionInDays > 0)
                {
                    Execute(connectionString, "DELETE FROM Log WHERE Time < $before",
                        ("$before", Stamp(DateTime.Now.AddDays(-retentionInDays))));
                }
                return (time, level, category, message, exception) => Execute(connectionString,
                    "INSERT INTO Log (Time, Level, Category, Message, Exception) VALUES ($time, $level, $category, $message, $exception)",
                    ("$time", Stamp(time)), ("$level", level.ToString()), ("$category", category),
                    ("$message", message), ("$exception", exception?.ToString()));
            });
        }

        /// <summary>
        /// Each entry is POSTed as a line of text; a failed post is dropped.
        /// </summary>
        public static ILoggingBuilder AddPlatformHttpLogger(this ILoggingBuilder builder, IConfiguration logging)
        {
            return Add(builder, logging, "Http", () =>
            {
                string url = logging["Http:Url"];
                return (time, level, category, message, exception) =>
                {
                    try
                    {
                        using var content = new StringContent(Format(time, level, category, message, exception));
                        Http.PostAsync(url, content).GetAwaiter().GetResult().Dispose();
                    }
                    catch (Exception)
                    {
                        // Dropped: logging never fails the caller.
                    }
                };
            });
        }

        /// <summary>
        /// Writes out what the loggers still hold; each kind writes synchronously, so only the
        /// console's buffer remains.
        /// </summary>
        public static void Flush(this ILogger logger)
        {
            Console.Out.Flush();
        }

        private static ILoggingBuilder Add(ILoggingBuilder builder, IConfiguration logging, string kind, Func<LogWriter> createWriter)
        {
            if (logging.GetValue<bool>(kind + ":IsEnabled"))
            {
                builder.Services.AddSingleton<ILoggerProvider>(_ => new PlatformLoggerProvider(createWriter()));
            }
            return builder;
        }

        private static string Stamp(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        private static string Format(DateTime time, LogLevel level, string category, string message, Exception exception)
        {
            return $"{Stamp(time)} {level} {category}: {message}" + (exception == null ? "" : " " + exception);
        }

        private static void Execute(string connectionString, string sql, params (string Name, object Value)[] parameters)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            command.ExecuteNonQuery();
        }
    }

    public class PlatformLoggerProvider : ILoggerProvider
    {
        private readonly LogWriter _Writer;

        public PlatformLoggerProvider(LogWriter writer)
        {
            _Writer = writer;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new PlatformLogger(this, categoryName);
        }

        public void Dispose() { }

        private class PlatformLogger : ILogger
        {
            private readonly PlatformLoggerProvider _Provider;
            private readonly string _Category;

            public PlatformLogger(PlatformLoggerProvider provider, string category)
            {
                _Provider = provider;
                _Category = category;
            }

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                // One entry at a time, so lines and rows never interleave.
                lock (_Provider)
                {
                    _Provider._Writer(DateTime.Now, logLevel, _Category, formatter(state, exception), exception);
                }
            }
        }
    }
}
