/*
 * Keeps a cache of T that is loaded on the worker thread of ModuleTaskRunOnCommandOrTimeout. Each
 * wake of that worker calls WorkerRunAsync, which reloads through the derived LoadCacheAsync.
 * Because the wake event starts signalled, the first load runs as soon as the task starts. Reload
 * and RefreshCache ask for another load through Trigger, and each successful load raises Reloaded.
 */
#region Using Directives

using Microsoft.Extensions.Logging;

using Platform.Modules.Abstract;

using System;
using System.Threading.Tasks;

#endregion

namespace Platform.Modules.Implementation
{
    public abstract class ModuleTaskCacheRepository<T> : ModuleTaskRunOnCommandOrTimeout, ICachingRepository<T> where T : class
    {
        private readonly ILogger Logger;

        public ModuleTaskCacheRepository(ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            Logger = LoggerFactory?.CreateLogger<ModuleTaskCacheRepository<T>>();
        }

        private T _Cache;
        public bool IsDirty { get; protected set; }

        public bool IsLoaded => _Cache != null;

        protected override async Task OnStart()
        {
            IsDirty = true;
            await base.OnStart();
        }

        public event EventHandler<EventArgs> Reloaded;
        protected virtual void OnReloaded(object sender, EventArgs args)
        {
            Reloaded?.Invoke(sender, args);
        }

        /// <summary>
        /// Throws CacheNotReadyException until a load has succeeded or a non-null cache has been
        /// supplied.
        /// </summary>
        public virtual T GetCache()
        {
            if (_Cache == null) throw new CacheNotReadyException();
            return _Cache;
        }

        /// <summary>
        /// Passing null empties the cache, so IsLoaded turns false; the event is raised directly
        /// here, so an override of OnReloaded does not run.
        /// </summary>
        public virtual void ReplaceCache(T cache = null, bool notify = false)
        {
            _Cache = cache;
            if (notify) Reloaded?.Invoke(this, EventArgs.Empty);
        }

        protected override async Task WorkerRunAsync()
        {
            IsDirty = true;
            await LoadAsync();
        }

        protected virtual void RefreshCache()
        {
            Logger?.LogInformation(new EventId(1, "RefreshCache"), "Cache changed for {0}", ServiceName);

            // Several triggers that arrive before the worker wakes collapse into one load, since
            // the wake event is an AutoResetEvent.
            Trigger();
        }

        protected void Reload()
        {
            Logger?.LogInformation(new EventId(1, "Reload"), "Reload cache request for {0}", ServiceName);

            // This tells the associated task to load the data into the cache
            Trigger();
        }

        /// <summary>
        /// A failed load is logged and swallowed: the previous cache stays in place and Reloaded is
        /// not raised.
        /// </summary>
        protected virtual async Task LoadAsync()
        {
            try
            {
                Logger?.LogDebug(new EventId(1, "Load"), "Loading cache for {0}", ServiceName);
                IsDirty = false;
                _Cache = await LoadCacheAsync();
                Logger?.LogInformation(new EventId(2, "Load"), "Loaded cache for {0}", ServiceName);
                OnReloaded(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger?.LogError(new EventId(3, "Load"), ex, "Load cache failed for {0}: {1}", ServiceName, ex.Message);
            }
        }

        protected abstract Task<T> LoadCacheAsync();
    }
}
