/*
 * Cache repository that reloads when a SQL change monitor reports a change. The worker's prepare
 * step subscribes OnMonitorChanged and starts the monitor on the derived queries; each change
 * calls RefreshCache to wake the worker. The cleanup step unsubscribes and stops the monitor.
 */
#region Using Directives

using Microsoft.Extensions.Logging;

using Platform.Sql.ChangeMonitor;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#endregion

namespace Platform.Modules.Implementation
{
    public abstract class ModuleTaskCacheRepositorySql<T> : ModuleTaskCacheRepository<T> where T : class
    {
        private readonly ILogger Logger;
        protected readonly IQueryChangeMonitor Monitor;

        public ModuleTaskCacheRepositorySql(ILoggerFactory loggerFactory, IQueryChangeMonitor monitor)
            : base(loggerFactory)
        {
            Logger = LoggerFactory?.CreateLogger<ModuleTaskCacheRepositorySql<T>>();

            Monitor = monitor;
            Monitor.Name = ServiceName;
        }

        protected override Task PrepareTaskAsync()
        {
            // The queries are joined into one batch, so queries A and B become A, a semicolon, a
            // CRLF, then B. With no queries the result is empty and the monitor is neither
            // subscribed nor started.
            var queries = string.Join(";\r\n", GetSqlMonitorQueries());
            if (string.IsNullOrEmpty(queries)) return Task.CompletedTask;

            Monitor.Changed += OnMonitorChanged;
            Monitor.Start(SqlConnectionString, queries);
            return Task.CompletedTask;
        }

        protected override Task CleanupTaskAsync()
        {
            Monitor.Changed -= OnMonitorChanged;
            Monitor.Stop();
            return Task.CompletedTask;
        }

        private void OnMonitorChanged(object sender, EventArgs e)
        {
            RefreshCache();
        }

        protected abstract string SqlConnectionString { get; }

        protected abstract IEnumerable<string> GetSqlMonitorQueries();
    }
}
