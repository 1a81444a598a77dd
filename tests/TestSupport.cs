/*
 * Shared helpers for the tests: unique temp folders, quiet hosts placed in them, a polling wait
 * with a timeout, console capture, and a logger provider that records every message with its
 * level. The helpers hold no state between calls, apart from the queue inside each
 * RecordingLoggerProvider.
 */
using Microsoft.Extensions.Logging;
using Platform.Modules.Implementation;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// ModuleHost.Initialize sets process-wide providers, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Platform.Modules.Tests
{
    public static class TestSupport
    {
        public static string NewFolder()
        {
            // Each call makes a new GUID-named folder under the temp path, so hosts and services
            // don't see each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "platform-modules-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A host in a folder of its own, with the console and file loggers off unless the
        /// arguments turn them on.
        /// </summary>
        public static ModuleHost NewHost(string name, params string[] args)
        {
            string[] quiet = { "Logging:Console:IsEnabled=false", "Logging:File:IsEnabled=false" };
            return new ModuleHost(name, quiet.Concat(args).ToArray()) { Folder = NewFolder() };
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            // Checks the condition, fails the test if the time is up, and otherwise sleeps 20 ms;
            // with the default 10 seconds that is about 500 checks, and a condition that is
            // already true returns at once.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out waiting");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs the action with the console's output captured and returns that output.
        /// </summary>
        public static string CaptureConsole(Action action, string input = "")
        {
            // Keeps the current console streams so the finally block restores them even when the
            // action throws; in that case the exception propagates and nothing is returned.
            TextWriter output = Console.Out;
            TextReader reader = Console.In;
            var writer = new StringWriter();
            Console.SetOut(writer);
            // The given input is all the action can read from the console; the default empty
            // string gives end of input at once.
            Console.SetIn(new StringReader(input));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetIn(reader);
            }
            return writer.ToString();
        }
    }

    /// <summary>
    /// Keeps every entry that reaches it.
    /// </summary>
    public class RecordingLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// A concurrent queue, because tasks log from their worker threads while tests read the
        /// entries.
        /// </summary>
        public ConcurrentQueue<(LogLevel Level, string Message)> Entries { get; } = new ConcurrentQueue<(LogLevel, string)>();

        /// <summary>
        /// Every category gets a logger that writes to this provider's queue, so entries from
        /// different categories are not told apart.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => new RecordingLogger(this);

        public void Dispose() { }

        private class RecordingLogger : ILogger
        {
            private readonly RecordingLoggerProvider _Provider;

            public RecordingLogger(RecordingLoggerProvider provider) => _Provider = provider;

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Records all levels, including Trace and Debug.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Stores only the formatted message; the exception reaches it only through the
                // formatter.
                _Provider.Entries.Enqueue((logLevel, formatter(state, exception)));
            }
        }
    }
}
