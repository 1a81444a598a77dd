// Stand-in for the Windows service control manager (the maker's Platform.Win32Service library),
// which does not exist here. Win32ServiceHost runs a service until SIGTERM or SIGINT, and
// Win32ServiceManager keeps one record a service in a folder under the temp folder and runs its
// command line as a process of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Platform.Win32Service
{
    public delegate void ServiceStoppedCallback();

    public interface IWin32Service
    {
        void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

        void Stop();
    }

    public class Win32ServiceCredentials
    {
        public static readonly Win32ServiceCredentials LocalSystem = new Win32ServiceCredentials();
    }

    public enum ErrorSeverity
    {
        Ignore,
        Normal,
        Severe,
        Critical
    }

    public class Win32ServiceHost
    {
        private readonly IWin32Service _Service;

        public Win32ServiceHost(IWin32Service service)
        {
            _Service = service;
        }

        /// <summary>
        /// Starts the service, blocks until the process gets SIGTERM or SIGINT or the service
        /// reports that it stopped, then stops the service.
        /// </summary>
        public void Run()
        {
            using var stopped = new ManualResetEventSlim();
            Action<PosixSignalContext> handler = context =>
            {
                context.Cancel = true;
                stopped.Set();
            };
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, handler);

            _Service.Start(Array.Empty<string>(), () => stopped.Set());
            stopped.Wait();
            _Service.Stop();
        }
    }

    public class Win32ServiceManager
    {
        private class ServiceRecord
        {
            public string DisplayName { get; set; }
            public string Description { get; set; }
            public string CommandLine { get; set; }
            public bool AutoStart { get; set; }
            public ErrorSeverity ErrorSeverity { get; set; }
            public int ProcessId { get; set; }
        }

        private const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "Platform.Win32Service");

        /// <summary>
        /// Only the local machine's services exist here, so both names are ignored.
        /// </summary>
        public Win32ServiceManager(string machineName, string databaseName)
        {
            Directory.CreateDirectory(_Folder);
        }

        public void CreateOrUpdateService(string serviceName, string displayName, string description, string commandLine,
            Win32ServiceCredentials credentials, bool autoStart, bool startImmediately, ErrorSeverity errorSeverity)
        {
            ServiceRecord record = File.Exists(RecordPath(serviceName)) ? Read(serviceName) : new ServiceRecord();
            record.DisplayName = displayName;
            record.Description = description;
            record.CommandLine = commandLine;
            record.AutoStart = autoStart;
            record.ErrorSeverity = errorSeverity;
            Write(serviceName, record);

            if (startImmediately)
            {
                StartService(serviceName);
            }
        }

        /// <summary>
        /// Runs the recorded command line as a process of its own, its output appended to a file
        /// beside the record.
        /// </summary>
        public void StartService(string serviceName)
        {
            ServiceRecord record = Read(serviceName);
            if (IsRunning(record)) throw new InvalidOperationException($"Service \"{serviceName}\" is already running");

            var start = new ProcessStartInfo("/bin/sh");
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("log=\"$1\"; shift; exec \"$@\" </dev/null >>\"$log\" 2>&1");
            start.ArgumentList.Add("sh");
            start.ArgumentList.Add(Path.Combine(_Folder, serviceName + ".log"));
            foreach (string argument in SplitCommandLine(record.CommandLine))
            {
                start.ArgumentList.Add(argument);
            }

            using (Process process = Process.Start(start))
            {
                record.ProcessId = process.Id;
            }
            Write(serviceName, record);
        }

        /// <summary>
        /// Sends the service's process SIGTERM and waits for it to end.
        /// </summary>
        public void StopService(string serviceName)
        {
            ServiceRecord record = Read(serviceName);
            if (!IsRunning(record)) throw new InvalidOperationException($"Service \"{serviceName}\" is not running");

            kill(record.ProcessId, SIGTERM);
            while (IsRunning(record))
            {
                Thread.Sleep(100);
            }
            record.ProcessId = 0;
            Write(serviceName, record);
        }

        public void DeleteService(string serviceName)
        {
            Read(serviceName);
            File.Delete(RecordPath(serviceName));
        }

        private string RecordPath(string serviceName)
        {
            return Path.Combine(_Folder, serviceName + ".json");
        }

        private ServiceRecord Read(string serviceName)
        {
            if (!File.Exists(RecordPath(serviceName))) throw new InvalidOperationException($"Service \"{serviceName}\" is not registered");
            return JsonSerializer.Deserialize<ServiceRecord>(File.ReadAllText(RecordPath(serviceName)));
        }

        private void Write(string serviceName, ServiceRecord record)
        {
            File.WriteAllText(RecordPath(serviceName), JsonSerializer.Serialize(record));
        }

        /// <summary>
        /// A process that has ended but is not reaped yet (state Z) counts as stopped.
        /// </summary>
        private static bool IsRunning(ServiceRecord record)
        {
            string stat = $"/proc/{record.ProcessId}/stat";
            if (record.ProcessId == 0 || !File.Exists(stat)) return false;
            string text = File.ReadAllText(stat);
            return text.Substring(text.LastIndexOf(')') + 2, 1) != "Z";
        }

        /// <summary>
        /// Splits a command line as Windows does: whitespace outside quotes separates arguments,
        /// and backslashes escape a quote.
        /// </summary>
        private static List<string> SplitCommandLine(string commandLine)
        {
            var arguments = new List<string>();
            var argument = new StringBuilder();
            bool quoted = false, started = false;
            int backslashes = 0;
            foreach (char c in commandLine + " ")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    argument.Append('\\', backslashes / 2);
                    if (backslashes % 2 == 1) argument.Append('"');
                    else quoted = !quoted;
                    backslashes = 0;
                    started = true;
                    continue;
                }
                argument.Append('\\', backslashes);
                started |= backslashes > 0;
                backslashes = 0;
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (started) arguments.Add(argument.ToString());
                    argument.Clear();
                    started = false;
                }
                else
                {
                    argument.Append(c);
                    started = true;
                }
            }
            return arguments;
        }
    }
}
