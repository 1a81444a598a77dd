/*
 * Checks the command-line runner in two ways. In process, it gives a ModuleRunner a host holding
 * one configurable module and captures what Run prints. Out of process, it launches the built
 * Example program and reads its standard output or its service log. FailingModule throws from
 * Initialize or Start on demand, Run and RunExample wrap the two styles, and Shows builds polling
 * conditions for WaitUntil. The service test registers, stops, restarts and finally unregisters a
 * real service, so its steps depend on that order.
 */
using Platform.Modules.Implementation;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
using static Platform.Modules.Tests.TestSupport;

namespace Platform.Modules.Tests
{
    public class RunnerTests
    {
        /// <summary>
        /// Module whose Initialize and Start throw whichever exception the test assigned; with both
        /// fields null it initializes through the base class and its Start does nothing.
        /// </summary>
        private class FailingModule : ModuleBase
        {
            public override string Name => "Failing";

            public Exception InitializeFailure;
            public Exception StartFailure;

            public override void Initialize(Abstract.IModuleHost host, Microsoft.Extensions.DependencyInjection.IServiceCollection servicesBuilder)
            {
                if (InitializeFailure != null) throw InitializeFailure;
                base.Initialize(host, servicesBuilder);
            }

            public override void Start()
            {
                if (StartFailure != null) throw StartFailure;
            }
        }

        /// <summary>
        /// Each call gets a host with a fresh GUID in its name, so calls don't share a host name;
        /// the newline passed as console input answers any line the runner reads from the console.
        /// </summary>
        private static string Run(ModuleBase module, params string[] args)
        {
            var host = NewHost("Runner" + Guid.NewGuid().ToString("N"));
            host.AddModule(module);
            var runner = new ModuleRunner(host) { ServiceDisplayName = "Runner test", ServiceDescription = "Runs in a test" };
            return CaptureConsole(() => runner.Run(args), "\n");
        }

        /// <summary>
        /// Starts the example's program in the folder, which is also its temp folder, so its
        /// service records stay there.
        /// </summary>
        private static Process StartExample(string folder, StringBuilder output, params string[] args)
        {
            // The Example executable is expected beside the test assembly; standard input is
            // redirected, so the child reads nothing from the test runner's console.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Example"))
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            start.Environment["TMPDIR"] = folder;
            foreach (string arg in args) start.ArgumentList.Add(arg);
            var process = new Process { StartInfo = start };
            // Output lines arrive on a thread-pool thread, so appends lock the builder, and
            // readers lock the same object.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        private static string RunExample(string folder, params string[] args)
        {
            var output = new StringBuilder();
            using Process process = StartExample(folder, output, args);
            // The timed wait fails the test after thirty seconds; the untimed wait that follows
            // lets the asynchronous output handlers finish, so the returned text is complete.
            Assert.True(process.WaitForExit(30000));
            process.WaitForExit();
            return output.ToString();
        }

        /// <summary>
        /// Split yields one more piece than the number of occurrences, so the condition holds once
        /// text appears at least times times: with times 2 and two occurrences, Split gives 3
        /// pieces and 3 &gt; 2.
        /// </summary>
        private static Func<bool> Shows(Func<string> read, string text, int times = 1)
        {
            return () => read().Split(text).Length > times;
        }

        [Fact]
        public void Console_ExitAtStartSaysBye_AndAFailingInitializePrintsItsError()
        {
            // A ModuleExitException from Start ends the run normally, and the output must end with
            // the goodbye line.
            Assert.EndsWith("Bye !" + Environment.NewLine, Run(new FailingModule { StartFailure = new ModuleExitException() }));

            string output = Run(new FailingModule { InitializeFailure = new InvalidOperationException("no settings") });

            // The Initialize failure is printed with its message instead of escaping, since Run
            // returned output here.
            Assert.Contains("An error ocurred: no settings", output);
        }

        [Fact]
        public void Help_ListsTheServiceFlags()
        {
            string output = Run(new FailingModule(), "-help");

            // The help text opens with the ServiceDescription set in Run; the spaces around each
            // flag make it match only as its own listed entry.
            Assert.StartsWith("Runs in a test", output);
            foreach (string flag in new[] { "-register", "-unregister", "-start", "-stop" })
            {
                Assert.Contains("  " + flag + " ", output);
            }
        }

        [Fact]
        public void Service_RunsTheHostUntilSigterm()
        {
            var output = new StringBuilder();
            using Process process = StartExample(NewFolder(), output, "-service");
            Func<string> read = () => { lock (output) return output.ToString(); };
            // Waits up to thirty seconds for the start banner, so the signal isn't sent during
            // startup.
            WaitUntil(Shows(read, "*** STARTED MODULE HOST Example ***"), 30);

            // Sends SIGTERM through the system kill command; the process must then exit within
            // thirty seconds and print the stop banner.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();

            Assert.True(process.WaitForExit(30000));
            Assert.Contains("*** STOPPED MODULE HOST Example ***", read());
        }

        [Fact]
        public void ServiceCommands_RegisterStartStopUnregister()
        {
            string folder = NewFolder();
            // The service writes this log under the example's folder; read returns an empty string
            // until the file exists.
            string log = Path.Combine(folder, "Platform.Win32Service", "Example.log");
            Func<string> read = () => File.Exists(log) ? File.ReadAllText(log) : "";
            try
            {
                // -register both registers and starts, so the start banner is awaited before
                // stopping.
                Assert.Contains("Successfully registered and started service", RunExample(folder, "-register"));
                WaitUntil(Shows(read, "*** STARTED MODULE HOST Example ***"), 30);
                Assert.Contains("Successfully stopped service", RunExample(folder, "-stop"));
                Assert.Contains("*** STOPPED MODULE HOST Example ***", read());

                Assert.Contains("Successfully started service", RunExample(folder, "-start"));
                // The log still holds the first start banner, so the second start is seen only
                // once the banner occurs twice.
                WaitUntil(Shows(read, "*** STARTED MODULE HOST Example ***", 2), 30);
            }
            finally
            {
                // Stop and unregister run even when an assertion failed, so the service doesn't
                // stay registered; the stop result goes unchecked because the service may already
                // be stopped.
                RunExample(folder, "-stop");
                Assert.Contains("Successfully unregistered service", RunExample(folder, "-unregister"));
            }
        }

        [Fact]
        public void UnknownService_PrintsAnErrorWithItsName_ButNothingWhenSilent()
        {
            // A fresh GUID name gives a service name that has not been registered.
            var host = NewHost("Unknown" + Guid.NewGuid().ToString("N"));
            var runner = new ModuleRunner(host);

            foreach (string flag in new[] { "-start", "-stop", "-unregister" })
            {
                // Each service command on the unregistered name begins its output with an error
                // naming the service.
                Assert.StartsWith($"ERROR: Service \"{host.Name}\" is not registered", CaptureConsole(() => runner.Run(flag)));
            }
            // With -silent before the command, the same failure prints nothing.
            Assert.Empty(CaptureConsole(() => new ModuleRunner(host).Run("-silent", "-unregister")));
        }
    }
}
