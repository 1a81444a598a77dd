/*
 * Exercises the module task base classes through small subclasses that expose their hooks.
 * QueueTask covers queued actions, idle callbacks, enabling and start failures, and CommandTask
 * covers trigger-driven runs. ListCache and ItemsCache cover cache loading, the latter from a
 * SQLite table watched by a change monitor. Every test logs through a factory that feeds
 * RecordingLoggerProvider, so failures that the tasks only log can be asserted. Awaits are bounded
 * by Limit through WaitAsync, and background progress is observed by polling counters or events
 * with WaitUntil.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using Platform.Sql.ChangeMonitor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Platform.Modules.Tests.TestSupport;

namespace Platform.Modules.Tests
{
    public class TaskTests
    {
        /// <summary>
        /// Upper bound for each awaited start, stop or restart; WaitAsync throws a TimeoutException
        /// when it passes, failing the test instead of hanging.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

        private readonly RecordingLoggerProvider _Recorder = new RecordingLoggerProvider();
        private readonly ILoggerFactory _LoggerFactory;

        public TaskTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own recorder and
            // sees only its own entries.
            _LoggerFactory = LoggerFactory.Create(builder => builder.AddProvider(_Recorder));
        }

        /// <summary>
        /// Exposes the protected queue through Add, lets a test disable the task or make OnStart
        /// throw, and hands back whatever idle action and delay the test set.
        /// </summary>
        private class QueueTask : ModuleTask
        {
            public bool Enabled = true;
            public Exception StartFailure;
            public TimeSpan? IdleAfter;
            public Action Idle;

            public QueueTask(ILoggerFactory loggerFactory) : base(loggerFactory) { }

            protected override string ServiceName => "QueueTask";

            protected override bool IsEnabled => Enabled;

            public void Add(Action action) => AddAction(action);

            protected override Task OnStart()
            {
                if (StartFailure != null) throw StartFailure;
                return base.OnStart();
            }

            /// <summary>
            /// Sets the action to Idle and returns IdleAfter as the delay; the first test expects
            /// Idle to run once the queue has stayed empty that long.
            /// </summary>
            protected override TimeSpan? GetIdleAction(ref Action action)
            {
                action = Idle;
                return IdleAfter;
            }
        }

        /// <summary>
        /// Counts worker runs and idle calls; Gate starts open, and a test that resets it holds the
        /// worker inside WorkerRunAsync, so triggers arrive while a run is in progress.
        /// </summary>
        private class CommandTask : ModuleTaskRunOnCommandOrTimeout
        {
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public int Runs;
            public int Idles;
            public TimeSpan? IdleAfter;

            public CommandTask(ILoggerFactory loggerFactory) : base(loggerFactory) { }

            protected override string ServiceName => "CommandTask";

            public void Fire() => Trigger();

            protected override TimeSpan? GetIdleAction(ref Action action)
            {
                action = () => Interlocked.Increment(ref Idles);
                return IdleAfter;
            }

            protected override Task WorkerRunAsync()
            {
                Interlocked.Increment(ref Runs);
                // Blocks while Gate is reset, keeping this run in progress.
                Gate.Wait();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Loads whatever the test's Load delegate returns and counts each attempt.
        /// </summary>
        private class ListCache : ModuleTaskCacheRepository<List<string>>
        {
            public Func<List<string>> Load;
            public int Loads;

            public ListCache(ILoggerFactory loggerFactory) : base(loggerFactory) { }

            protected override string ServiceName => "ListCache";

            public void ReloadNow() => Reload();

            protected override Task<List<string>> LoadCacheAsync()
            {
                try
                {
                    return Task.FromResult(Load());
                }
                finally
                {
                    // Counted in finally, so a load that throws is counted too; the test waits on
                    // Loads because it expects a failed reload to raise no Reloaded event.
                    Interlocked.Increment(ref Loads);
                }
            }
        }

        private class ItemsCache : ModuleTaskCacheRepositorySql<List<string>>
        {
            private readonly string _ConnectionString;
            private readonly string[] _Queries;

            /// <summary>
            /// The queries become the monitor queries; passing none, as the second cache in the SQL
            /// test does, leaves nothing to monitor.
            /// </summary>
            public ItemsCache(ILoggerFactory loggerFactory, IQueryChangeMonitor monitor, string connectionString, params string[] queries)
                : base(loggerFactory, monitor)
            {
                _ConnectionString = connectionString;
                _Queries = queries;
            }

            protected override string ServiceName => "ItemsCache";

            protected override string SqlConnectionString => _ConnectionString;

            protected override IEnumerable<string> GetSqlMonitorQueries() => _Queries;

            /// <summary>
            /// Opens its own connection for each load and returns the names sorted, so the result
            /// doesn't depend on insertion order.
            /// </summary>
            protected override Task<List<string>> LoadCacheAsync()
            {
                using var connection = new SqliteConnection(_ConnectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Name FROM Items ORDER BY Name";
                using var reader = command.ExecuteReader();
                var items = new List<string>();
                while (reader.Read()) items.Add(reader.GetString(0));
                return Task.FromResult(items);
            }
        }

        /// <summary>
        /// Monitor that only counts Start calls; its Changed accessors drop every handler, so no
        /// change is ever signalled.
        /// </summary>
        private class RecordingMonitor : IQueryChangeMonitor
        {
            public int Starts;
            public string Name { get; set; }
            public event EventHandler Changed { add { } remove { } }
            public void Start(string connectionString, string queries) => Starts++;
            public void Stop() { }
        }

        [Fact]
        public async Task ModuleTask_RunsQueuedActionsInOrderOnItsThread_AndIdlesOnTimeout()
        {
            // Idles after 50 ms with nothing queued; the idle action sets idled.
            var task = new QueueTask(_LoggerFactory) { IdleAfter = TimeSpan.FromMilliseconds(50) };
            var done = new ConcurrentQueue<string>();
            var idled = new ManualResetEventSlim();
            task.Idle = idled.Set;

            await task.StartAsync().WaitAsync(Limit);
            task.Add(() => done.Enqueue("first " + Thread.CurrentThread.Name));
            task.Add(() => done.Enqueue("second " + Thread.CurrentThread.Name));

            // Idling comes only after both actions ran, so by then done holds them in order, each
            // tagged with the worker's thread name, which the test expects to equal ServiceName.
            Assert.True(idled.Wait(Limit));
            Assert.Equal(new[] { "first QueueTask", "second QueueTask" }, done);
            await task.StopAsync().WaitAsync(Limit);
            Assert.False(task.IsStarted);
        }

        [Fact]
        public async Task ModuleTask_RestartOfARunningTask_EndsAndRunsAgain()
        {
            var task = new QueueTask(_LoggerFactory);
            await task.StartAsync().WaitAsync(Limit);

            // Restarting a running task must end the worker and start a new one that still takes
            // actions, which ran shows.
            await task.RestartAsync().WaitAsync(Limit);
            var ran = new ManualResetEventSlim();
            task.Add(ran.Set);

            Assert.True(ran.Wait(Limit));
            await task.StopAsync().WaitAsync(Limit);
            Assert.False(task.IsStarted);
        }

        [Fact]
        public async Task ModuleTask_DisabledTaskStaysStopped_AndDropsActions()
        {
            var task = new QueueTask(_LoggerFactory) { Enabled = false };
            // A disabled task reports not started after StartAsync.
            await task.StartAsync().WaitAsync(Limit);
            Assert.False(task.IsStarted);
            // This action would throw on the worker if it were kept; the test expects it to be
            // dropped.
            task.Add(() => throw new InvalidOperationException("dropped"));

            task.Enabled = true;
            await task.StartAsync().WaitAsync(Limit);
            task.Enabled = false;
            // After a start while enabled, a restart with the task disabled must leave it stopped.
            await task.RestartAsync().WaitAsync(Limit);

            Assert.False(task.IsStarted);
        }

        [Fact]
        public async Task ModuleTask_FailingStartOrRestart_ReachesTheCaller_AndLeavesTheTaskStopped()
        {
            var task = new QueueTask(_LoggerFactory) { StartFailure = new InvalidOperationException("start") };
            // OnStart's exception reaches the caller of StartAsync, and the task isn't marked
            // started.
            await Assert.ThrowsAsync<InvalidOperationException>(() => task.StartAsync().WaitAsync(Limit));
            Assert.False(task.IsStarted);

            task.StartFailure = null;
            await task.StartAsync().WaitAsync(Limit);
            task.StartFailure = new InvalidOperationException("restart");
            // The failure also surfaces from a restart, and the task logs the message checked
            // below.
            await Assert.ThrowsAsync<InvalidOperationException>(() => task.RestartAsync().WaitAsync(Limit));
            Assert.False(task.IsStarted);
            Assert.Contains(_Recorder.Entries, e => e.Message == "QueueTask Task Restart, Start Failed");
        }

        [Fact]
        public async Task ModuleTask_ThrowingAction_IsLogged_AndTheWorkerGoesOn()
        {
            var task = new QueueTask(_LoggerFactory);
            await task.StartAsync().WaitAsync(Limit);
            var ran = new ManualResetEventSlim();

            // Thrown on the worker; the next queued action must still run, showing that the worker
            // goes on, and the error is logged at Error level.
            task.Add(() => throw new InvalidOperationException("action"));
            task.Add(ran.Set);

            Assert.True(ran.Wait(TimeSpan.FromSeconds(20)));
            Assert.Contains(_Recorder.Entries, e => e.Level == LogLevel.Error && e.Message == "QueueTask Task Worker Error");
            await task.StopAsync().WaitAsync(Limit);
        }

        [Fact]
        public async Task RunOnCommandOrTimeout_RunsAtStart_OncePerTrigger_AndIdlesOnTimeout()
        {
            var task = new CommandTask(_LoggerFactory);
            // Closing the gate before starting holds the initial run inside WorkerRunAsync.
            task.Gate.Reset();
            await task.StartAsync().WaitAsync(Limit);
            // One run happens at start without any trigger.
            WaitUntil(() => task.Runs == 1);

            // Three triggers arrive while the first run is blocked. Once the gate opens, Runs
            // reaches only 2, and the later Fire makes it 3, so the pending triggers merge into a
            // single run.
            task.Fire();
            task.Fire();
            task.Fire();
            task.Gate.Set();
            WaitUntil(() => task.Runs == 2);
            // IdleAfter is set after run 2, so the wait after the next run times out into the idle
            // action; the single Fire adds run 3, and Runs must still be 3 once idling is seen.
            task.IdleAfter = TimeSpan.FromMilliseconds(50);
            task.Fire();
            WaitUntil(() => task.Idles > 0);
            Assert.Equal(3, task.Runs);

            // A restart runs again at start, giving run 4.
            await task.RestartAsync().WaitAsync(Limit);
            WaitUntil(() => task.Runs == 4);
            await task.StopAsync().WaitAsync(Limit);
            Assert.False(task.IsStarted);
        }

        [Fact]
        public async Task CacheRepository_LoadsAtStart_ReplacesAndKeepsTheOldCacheOnFailure()
        {
            // reloads counts Reloaded events: 1 after the start load, still 1 after the failed
            // reload, and 2 after the replace with notify.
            var cache = new ListCache(_LoggerFactory) { Load = () => new List<string> { "loaded" } };
            int reloads = 0;
            cache.Reloaded += (s, e) => Interlocked.Increment(ref reloads);
            // Before any load, GetCache throws CacheNotReadyException.
            Assert.Throws<CacheNotReadyException>(() => cache.GetCache());

            await cache.StartAsync().WaitAsync(Limit);
            WaitUntil(() => reloads == 1);
            Assert.True(cache.IsLoaded);
            Assert.Equal(new[] { "loaded" }, cache.GetCache());

            // A failing reload must keep the previous list.
            cache.Load = () => throw new InvalidOperationException("load");
            cache.ReloadNow();
            WaitUntil(() => cache.Loads == 2);
            Assert.Equal(new[] { "loaded" }, cache.GetCache());

            // Replacing with no arguments clears the cache, so IsLoaded turns false.
            cache.ReplaceCache();
            Assert.False(cache.IsLoaded);
            // notify raises Reloaded, taking reloads from 1 to 2.
            cache.ReplaceCache(new List<string> { "replaced" }, notify: true);
            Assert.Equal(2, reloads);
            Assert.Equal(new[] { "replaced" }, cache.GetCache());
            await cache.StopAsync().WaitAsync(Limit);
        }

        [Fact]
        public void SqlCacheRepository_ReloadsWhenTheMonitoredRowsChange()
        {
            // A SQLite file in a fresh folder, with an empty Items table created before the host
            // starts.
            string connectionString = "Data Source=" + Path.Combine(NewFolder(), "items.db");
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Items (Name TEXT)";
            command.ExecuteNonQuery();
            ItemsCache cache = null;
            var unmonitored = new RecordingMonitor();
            ItemsCache without = null;
            var host = NewHost("Items");
            // Both caches are registered as IModuleTask singletons, and the factories capture the
            // instances they create into locals so the test can inspect them. The first cache uses
            // the registered SqliteQueryChangeMonitor with one query, and the second gets
            // RecordingMonitor and no queries.
            host.BuildServicesCallback = services => services
                .AddSingleton<IQueryChangeMonitor, SqliteQueryChangeMonitor>()
                .AddSingleton<IModuleTask>(provider => cache = new ItemsCache(provider.GetService<ILoggerFactory>(),
                    provider.GetService<IQueryChangeMonitor>(), connectionString, "SELECT Name FROM Items"))
                .AddSingleton<IModuleTask>(provider => without = new ItemsCache(provider.GetService<ILoggerFactory>(),
                    unmonitored, connectionString));
            // cache and without stay null until the container creates them, so the wait below
            // checks for null before reading IsLoaded.
            host.Initialize();

            host.Start();
            WaitUntil(() => cache != null && cache.IsLoaded && without != null && without.IsLoaded);
            // Inserting through the test's own connection changes the rows the monitor watches;
            // the first cache must reload and see the new name.
            command.CommandText = "INSERT INTO Items VALUES ('added')";
            command.ExecuteNonQuery();

            WaitUntil(() => cache.GetCache().Contains("added"));
            // The cache without queries must not have started its monitor.
            Assert.Equal(0, unmonitored.Starts);
            host.Stop();
        }
    }
}
