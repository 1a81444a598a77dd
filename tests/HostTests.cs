/*
 * xUnit tests that check ModuleHost through what it exposes: the order in which configuration
 * layers override each other, database and interactive settings, per-module sections, lifecycle
 * events and failures, the logging kinds switched on by settings, and registration of concrete
 * implementers of an interface. Each test gets a host from NewHost with command-line style
 * arguments. It writes any JSON files into host.Folder before calling Initialize, and then checks
 * Configuration, Provider or what was logged. The first test changes process-wide environment
 * variables and puts them back in a finally block.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static Platform.Modules.Tests.TestSupport;

namespace Platform.Modules.Tests
{
    public class HostTests
    {
        /// <summary>
        /// Appends "start Name" and "stop Name" to a list that the test also uses for host events,
        /// so one list records the order across all of them. StartFailure, when set, is thrown
        /// after the start has been recorded.
        /// </summary>
        private class RecordingModule : ModuleBase
        {
            private readonly List<string> _Calls;
            public Exception StartFailure;

            public RecordingModule(string name, List<string> calls)
            {
                Name = name;
                _Calls = calls;
            }

            public override string Name { get; }

            public override void Start()
            {
                _Calls.Add("start " + Name);
                if (StartFailure != null) throw StartFailure;
            }

            public override void Stop() => _Calls.Add("stop " + Name);
        }

        /// <summary>
        /// Overrides only the service name, so it adds no work of its own; the lifecycle test polls
        /// its IsStarted.
        /// </summary>
        private class IdleTask : ModuleTask
        {
            public IdleTask() : base(null) { }

            protected override string ServiceName => "IdleTask";
        }

        /// <summary>
        /// Opens a new connection for each call. Microsoft.Data.Sqlite runs every statement in a
        /// multi-statement text, which the setup batches below depend on, and it creates the
        /// database file when the file is missing.
        /// </summary>
        private static void Execute(string connectionString, string sql)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        [Fact]
        public void Configuration_LaterLayersWin_AndFlagsAreLeftOut()
        {
            // The previous environment name is saved because environment variables are shared by
            // the whole test process.
            string previous = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Test");
            // The double underscore is the environment-variable form of the colon, so this sets
            // Layers:Variable.
            Environment.SetEnvironmentVariable("Layers__Variable", "variable");
            try
            {
                // Plain key=value arguments are expected to apply. The slash and double-dash forms
                // are asserted below to be left out, and InstanceName is expected to set
                // host.Instance.
                var host = NewHost("Layers", "Layers:Command=command", "/Layers:Slash=slash", "--Layers:Dash=dash", "InstanceName=instance");
                // Each key appears in more layers the later it sits in the expected order. Json is
                // set only here, Environment also in Layers.Test.json, Variable also in the
                // environment, and Command also on the command line, so each winning value names
                // the layer that beat the others.
                File.WriteAllText(Path.Combine(host.Folder, "Layers.json"),
                    "{ \"Logging\": { \"LogLevel\": { \"Default\": \"Warning\" } }, \"Layers\": { \"Json\": \"json\", \"Environment\": \"json\", \"Variable\": \"json\", \"Command\": \"json\" } }");
                File.WriteAllText(Path.Combine(host.Folder, "Layers.Test.json"),
                    "{ \"Layers\": { \"Environment\": \"environment\", \"Variable\": \"environment\", \"Command\": \"environment\" } }");

                host.Initialize();

                IConfiguration layers = host.Configuration.GetSection("Layers");
                Assert.Equal("Warning", host.Configuration["Logging:LogLevel:Default"]);
                // Neither file nor any argument sets this key, so the assertion expects the host
                // to supply false on its own.
                Assert.Equal("false", host.Configuration["Logging:Database:IsEnabled"]);
                Assert.Equal("json", layers["Json"]);
                Assert.Equal("environment", layers["Environment"]);
                Assert.Equal("variable", layers["Variable"]);
                Assert.Equal("command", layers["Command"]);
                Assert.Null(layers["Slash"]);
                Assert.Null(layers["Dash"]);
                Assert.Equal("instance", host.Instance);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", previous);
                Environment.SetEnvironmentVariable("Layers__Variable", null);
            }

            // Without InstanceName, the instance is expected to fall back to the machine name.
            var unnamed = NewHost("Unnamed");
            unnamed.Initialize();
            Assert.Equal(Environment.MachineName, unnamed.Instance);
        }

        [Fact]
        public void DatabaseSettings_SitBetweenJsonAndCommandLine()
        {
            string folder = NewFolder();
            string connectionString = "Data Source=" + Path.Combine(folder, "settings.db");
            // The table uses the column names that DatabaseConfigurationProvider selects.
            Execute(connectionString,
                "CREATE TABLE Settings (Key TEXT PRIMARY KEY, Value TEXT);" +
                "INSERT INTO Settings VALUES ('Db:Json', 'database'), ('Db:Command', 'database'), ('Db:Only', 'database')");

            // The connection string comes only from the command line. DatabaseConfigurationSource
            // still finds it, because it builds all the builder's other sources.
            var host = NewHost("Db", "ConnectionStrings:Configuration=" + connectionString, "Db:Command=command");
            File.WriteAllText(Path.Combine(host.Folder, "Db.json"), "{ \"Db\": { \"Json\": \"json\" } }");
            host.Initialize();

            // The JSON value loses to the database for Db:Json, and the database loses to the
            // command line for Db:Command, which places the database layer between the two.
            Assert.Equal("database", host.Configuration["Db:Json"]);
            Assert.Equal("command", host.Configuration["Db:Command"]);
            Assert.Equal("database", host.Configuration["Db:Only"]);

            // This host has no connection string, so the database source is expected to add
            // nothing.
            var without = NewHost("Db");
            without.Initialize();
            Assert.Null(without.Configuration["Db:Only"]);
        }

        [Fact]
        public void InteractiveSettings_OverrideTheCommandLine()
        {
            var host = NewHost("Interactive", "Interactive:Value=command");
            host.Initialize();

            // A value set through the interactive settings provider after Initialize is expected
            // to show in host.Configuration at once and to beat the command line.
            host.Provider.GetService<IInteractiveSettingsService>().GetProvider().Set("Interactive:Value", "interactive");

            Assert.Equal("interactive", host.Configuration["Interactive:Value"]);
        }

        [Fact]
        public void Modules_GetTheirSection_AndResolveAsIModule()
        {
            var calls = new List<string>();
            var alpha = new RecordingModule("Alpha", calls);
            var beta = new RecordingModule("Beta", calls);
            var host = NewHost("Modules", "Alpha:Value=a", "Beta:Value=b");
            host.AddModule(alpha);
            host.AddModule(beta);
            bool initialized = false;
            host.Initialized += (sender, args) => initialized = true;

            host.Initialize();

            Assert.True(initialized);
            Assert.Equal("a", alpha.Configuration["Value"]);
            Assert.Equal("b", beta.Configuration["Value"]);
            // Modules are expected to resolve as IModule in the order they were added.
            Assert.Equal(new IModule[] { alpha, beta }, host.Provider.GetServices<IModule>());
            Assert.Same(beta, host.GetModule("Beta"));
        }

        [Fact]
        public void Lifecycle_StartsAndStopsModulesAndTasksInOrder()
        {
            var calls = new List<string>();
            var task = new IdleTask();
            var host = NewHost("Lifecycle");
            host.AddModule(new RecordingModule("A", calls));
            host.AddModule(new RecordingModule("B", calls));
            // The callback puts the idle task into the host's services, so it starts and stops
            // together with the modules.
            host.BuildServicesCallback = services => services.AddSingleton<IModuleTask>(task);
            host.Starting += (s, e) => calls.Add("starting");
            host.Started += (s, e) => calls.Add("started");
            host.Stopping += (s, e) => calls.Add("stopping");
            host.Stopped += (s, e) => calls.Add("stopped");
            host.Initialize();

            host.Start();
            // The test waits with WaitUntil because IsStarted is polled rather than awaited after
            // Start returns.
            WaitUntil(() => task.IsStarted);
            // Restart is expected to be a full stop followed by a full start, so together with the
            // final Stop the list runs start, stop, start, stop.
            host.Restart();
            host.Stop();
            WaitUntil(() => !task.IsStarted);

            string[] start = { "starting", "start A", "start B", "started" };
            string[] stop = { "stopping", "stop A", "stop B", "stopped" };
            // Modules are expected to stop in the order they were added, A before B, with the
            // events around each group.
            Assert.Equal(start.Concat(stop).Concat(start).Concat(stop), calls);
        }

        [Fact]
        public void Lifecycle_ExitPassesOutUnlogged_OtherFailuresAreLoggedAndRethrown()
        {
            // A ModuleExitException is thrown from the module's Start to check that the host
            // passes it out without an Error entry.
            var module = new RecordingModule("Failing", new List<string>()) { StartFailure = new ModuleExitException() };
            var recorder = new RecordingLoggerProvider();
            var host = NewHost("Failing");
            host.AddModule(module);
            host.BuildLoggingCallback = builder => builder.AddProvider(recorder);
            host.Initialize();

            Assert.Throws<ModuleExitException>(() => host.Start());
            // Stop comes between the two attempts, so the second Start begins from a stopped host.
            host.Stop();
            Assert.DoesNotContain(recorder.Entries, e => e.Level == LogLevel.Error);

            module.StartFailure = new InvalidOperationException("broken");
            Assert.Throws<InvalidOperationException>(() => host.Start());
            // Any other exception is expected to be rethrown and also logged at Error with this
            // exact message.
            Assert.Contains(recorder.Entries, e => e.Level == LogLevel.Error && e.Message == "Failed to start module host");
        }

        [Fact]
        public void Logging_FileAndDatabase_FromSettings()
        {
            string folder = NewFolder();
            string connectionString = "Data Source=" + Path.Combine(folder, "log.db");
            // The row dated 2000 is older than the 30-day retention, so the database logger's
            // delete at startup removes it and only the new row remains.
            Execute(connectionString,
                "CREATE TABLE Log (Time TEXT NOT NULL, Level TEXT NOT NULL, Category TEXT NOT NULL, Message TEXT, Exception TEXT);" +
                "INSERT INTO Log VALUES ('2000-01-01 00:00:00.000', 'Information', 'Old', 'old entry', NULL)");
            var host = NewHost("Logged",
                "Logging:File:IsEnabled=true", "Logging:File:Path=" + Path.Combine(folder, "logs"),
                "Logging:Database:IsEnabled=true", "Logging:Database:ConnectionString=" + connectionString,
                "Logging:Database:RetentionInDays=30");
            host.Initialize();

            // The formatter fills {0}, so the message becomes "written 1".
            host.Provider.GetService<ILogger<HostTests>>().LogWarning("written {0}", 1);

            // Initialize is expected to publish the host's provider through the static
            // ServiceProvider so that LoggingProvider can create loggers.
            Assert.Same(host.Provider, Implementation.ServiceProvider.GetProvider());
            Assert.NotNull(LoggingProvider.Create<HostTests>());
            // Logging:File:Filename is not given, so the host is expected to name the file after
            // itself, here Logged.
            string line = File.ReadAllLines(Path.Combine(folder, "logs", "Logged")).Single();
            Assert.Contains("Warning Platform.Modules.Tests.HostTests: written 1", line);
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Level || ' ' || Message FROM Log";
            using var reader = command.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal("Warning written 1", reader.GetString(0));
            Assert.False(reader.Read());
        }

        [Fact]
        public void Logging_ConsoleAndInteractive_DisabledKindsWriteNothing_CallbackRunsOnce()
        {
            string folder = NewFolder();
            var recorder = new RecordingLoggerProvider();
            // Console and Interactive are switched on. File has a Path but no IsEnabled.
            var host = NewHost("Console", "Logging:Console:IsEnabled=true", "Logging:Interactive:IsEnabled=true",
                "Logging:File:Path=" + folder);
            host.BuildLoggingCallback = builder => builder.AddProvider(recorder);
            host.Initialize();

            string output = CaptureConsole(() => host.Provider.GetService<ILogger<HostTests>>().LogInformation("to the console"));

            // Both switched-on kinds write to the console, so the same line is expected twice.
            Assert.Equal(2, output.Split('\n').Count(l => l.EndsWith("Information Platform.Modules.Tests.HostTests: to the console")));
            // The recorder holds exactly one entry, which shows that the logging callback added
            // its provider once.
            Assert.Single(recorder.Entries);
            // The folder stays empty because File:IsEnabled was never set, so no file logger is
            // created.
            Assert.Empty(Directory.GetFileSystemEntries(folder));

            var quiet = NewHost("Quiet");
            quiet.Initialize();
            // With no logging settings, nothing reaches the console.
            Assert.Empty(CaptureConsole(() => quiet.Provider.GetService<ILogger<HostTests>>().LogInformation("nowhere")));
        }

        [Fact]
        public async Task Logging_Http_PostsEachEntry()
        {
            // Binding to port 0 lets the system pick a free port. The socket is then stopped so
            // HttpListener can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The request body is read in the background, and the response is closed so the
            // logger's post can return.
            Task<string> received = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.Close();
                return body;
            });
            var host = NewHost("Http", "Logging:Http:IsEnabled=true", $"Logging:Http:Url=http://127.0.0.1:{port}/log");
            host.Initialize();

            host.Provider.GetService<ILogger<HostTests>>().LogError("posted");

            // The wait is capped at 10 seconds, so a post that never arrives fails the test rather
            // than hanging it. EndsWith skips the timestamp at the front of the line.
            Assert.EndsWith("Error Platform.Modules.Tests.HostTests: posted", await received.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        public interface IShape { }
        public interface ICorner : IShape { }
        public class Square : ICorner { }
        public class Triangle : ICorner { }
        /// <summary>
        /// Polygon implements ICorner but is abstract, and the test expects it to be left out.
        /// </summary>
        public abstract class Polygon : ICorner { }

        [Fact]
        public void AddAllTypesFromAssemblyAsSingleton_RegistersEachConcreteImplementer()
        {
            // The two-type-argument form is expected to register ICorner's concrete implementers
            // under IShape as well.
            var provider = new ServiceCollection()
                .AddAllTypesFromAssemblyAsSingleton<ICorner>()
                .AddAllTypesFromAssemblyAsSingleton<ICorner, IShape>()
                .BuildServiceProvider();

            var expected = new[] { typeof(Square), typeof(Triangle) };
            // Results are sorted by name because the test does not check the order of
            // registration.
            Assert.Equal(expected, provider.GetServices<ICorner>().Select(c => c.GetType()).OrderBy(t => t.Name));
            Assert.Equal(expected, provider.GetServices<IShape>().Select(c => c.GetType()).OrderBy(t => t.Name));
        }
    }
}
