/*
 * Base for a module task that runs its work on a dedicated thread and queues start, stop and
 * restart requests in order. StartAsync, StopAsync and RestartAsync hand the private Start, Stop
 * and Restart to a TaskFactory built on a LimitedConcurrencyTaskScheduler with a parallelism limit
 * of 1, and return the unwrapped inner task. A non-null CancellationTokenSource is the started
 * flag that every step reads. OnStart creates the action queue and starts a thread whose Worker
 * runs a LoopTaskSettings loop around WorkerTaskAsync. OnStop joins that thread and disposes the
 * queue, so the token must be cancelled before OnStop runs.
 */
#region Using Directives

using Microsoft.Extensions.Logging;

using Platform.Modules.Abstract;
using Platform.Threading;

using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Modules.Implementation
{
    public abstract class ModuleTask : IModuleTask
    {
        private readonly ILogger Logger;
        protected readonly ILoggerFactory LoggerFactory;
        protected abstract string ServiceName { get; }

        protected object
            Mutex = new object();

        protected LimitedConcurrencyTaskScheduler
            _Scheduler;
        protected TaskFactory
            _TaskFactory;

        /// <summary>
        /// ServiceName is read here, before any derived constructor body has run, so its override
        /// must not depend on derived fields. The scheduler and factory are created once and reused
        /// for every later start, stop and restart.
        /// </summary>
        public ModuleTask(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
            Logger = LoggerFactory?.CreateLogger<ModuleTask>();
            Logger?.LogDebug(new EventId(1, ""), "{0} Task Construction", ServiceName);

            _Scheduler = new LimitedConcurrencyTaskScheduler(maxDegreeOfParallelism: 1);
            _TaskFactory = new TaskFactory(_Scheduler);
        }

        /// <summary>
        /// When false, Start returns without starting, Restart leaves the task stopped, and
        /// AddAction drops actions.
        /// </summary>
        protected virtual bool IsEnabled => true;

        protected CancellationTokenSource CancellationTokenSource { get; private set; }
        protected Thread Thread { get; private set; }

        /// <summary>
        /// The task counts as started exactly while a CancellationTokenSource exists; Stop, Restart
        /// and OnCleanup clear it.
        /// </summary>
        public bool IsStarted => CancellationTokenSource != null;
        public Task StartAsync()
        {
            // StartNew yields a Task<Task> because Start is async; Unwrap gives the caller a task
            // that completes only when Start, including its awaited OnStart, has finished.
            return _TaskFactory.StartNew(Start).Unwrap();
        }

        private async Task Start()
        {
            try
            {
                // Returns without change when disabled or already started, so a second StartAsync
                // leaves the running task alone.
                if (!IsEnabled) return;
                if (IsStarted) return;

                Logger?.LogInformation(new EventId(1, "Start"), "{0} Task Starting ...", ServiceName);

                // The source must exist before OnStart, because the Worker started there reads
                // CancellationTokenSource.Token.
                CancellationTokenSource = new CancellationTokenSource();

                await OnStart();

                Logger?.LogInformation(new EventId(2, "Start"), "{0} Task Started", ServiceName);
            }
            catch (OperationCanceledException)
            {
                // A cancellation during start is not rethrown: OnCleanup cancels, runs OnStop and
                // clears the source, leaving the task stopped.
                await OnCleanup();
            }
            catch (Exception ex)
            {
                // Any other failure is logged, the partial start is undone by OnCleanup, and the
                // original exception reaches the awaiting caller.
                Logger?.LogError(new EventId(3, "Start"), ex, "{0} Task Start Failed", ServiceName);
                await OnCleanup();
                throw;
            }
        }

        public Task StopAsync()
        {
            return _TaskFactory.StartNew(Stop).Unwrap();
        }

        private async Task Stop()
        {
            try
            {
                // A stop on a task that isn't started returns at once.
                if (!IsStarted) return;

                Logger?.LogInformation(new EventId(1, "Stop"), "{0} Task Stopping ...", ServiceName);

                // Cancellation comes first, so the token the worker holds is already cancelled
                // when OnStop waits on its thread.
                CancellationTokenSource.Cancel();

                await OnStop();

                // The source is disposed only after OnStop returns, because the worker keeps using
                // its token until its thread has been joined.
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;

                Logger?.LogInformation(new EventId(2, "Stop"), "{0} Task Stopped", ServiceName);
            }
            catch (OperationCanceledException)
            {
                await OnCleanup();
            }
            catch (Exception ex)
            {
                // If stopping fails, OnCleanup cancels again, reruns OnStop and clears the source
                // before the exception is rethrown.
                Logger?.LogError(new EventId(4, "Stop"), ex, "{0} Task Stop Failed", ServiceName);
                await OnCleanup();
                throw;
            }
        }



        public Task RestartAsync()
        {
            return _TaskFactory.StartNew(Restart).Unwrap();
        }

        private async Task Restart()
        {
            // Restart applies only to a running task; a stopped task stays stopped. Failures in
            // the stop phase are logged and swallowed, so the start phase still runs.
            if (!IsStarted) return;

            Logger?.LogInformation(new EventId(1, "Restart"), "{0} Task Restarting ...", ServiceName);

            try
            {
                // Cancelled first, so the worker leaves and the restop's join returns.
                CancellationTokenSource.Cancel();
                await OnRestop();
            }
            catch (Exception e)
            {
                Logger?.LogError(new EventId(2, "Restart"), e, "{0} Task Restart, Stop Failed", ServiceName);
            }

            // The old source is disposed whether or not the stop phase succeeded.
            CancellationTokenSource.Dispose();
            CancellationTokenSource = null;

            // When disabled, the task stays stopped after the restop.
            if (!IsEnabled) return;

            // A fresh source is needed because the previous token is cancelled, and the new worker
            // reads CancellationTokenSource.Token when it starts.
            CancellationTokenSource = new CancellationTokenSource();

            try
            {
                await OnRestart();
                Logger?.LogInformation(new EventId(3, "Restart"), "{0} Task Restarted", ServiceName);
            }
            catch (Exception ex)
            {
                // When the start phase fails, its partial work is cancelled and stopped, the
                // source is cleared so IsStarted turns false, and the exception is rethrown to the
                // caller.
                Logger?.LogError(new EventId(4, "Restart"), ex, "{0} Task Restart, Start Failed", ServiceName);
                try
                {
                    CancellationTokenSource.Cancel();
                    await OnRestop();
                }
                catch (Exception ex2)
                {
                    Logger?.LogError(new EventId(5, "Restart"), ex2, "{0} Task Restart, Cleanup Failed", ServiceName);
                }
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
                throw;
            }
        }

        /// <summary>
        /// The queue is created before the thread starts, so the worker never sees a null queue.
        /// </summary>
        protected virtual Task OnStart()
        {
            StartActions();
            StartThread();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The thread is joined before the queue is disposed, because the worker may still be
        /// waiting in TryTake on that queue.
        /// </summary>
        protected virtual Task OnStop()
        {
            StopThread();
            StopActions();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Restart hooks default to the ordinary start and stop, so derived classes can handle a
        /// restart differently from a first start.
        /// </summary>
        protected virtual async Task OnRestart()
        {
            await OnStart();
        }

        protected virtual async Task OnRestop()
        {
            await OnStop();
        }

        /// <summary>
        /// Undoes a partial start or stop. Cancel, OnStop and Dispose are each tried and logged on
        /// their own, so one failure does not skip the rest. A null source means nothing is
        /// running, and the method returns at once.
        /// </summary>
        protected virtual async Task OnCleanup()
        {
            if (CancellationTokenSource == null) return;

            try
            {
                CancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
                Logger?.LogError(new EventId(1, "OnCleanup"), ex, "{0} Task cleanup Failed", ServiceName);
            }

            try
            {
                await OnStop();
            }
            catch (Exception ex)
            {
                Logger?.LogError(new EventId(2, "OnCleanup"), ex, "{0} Task cleanup Failed", ServiceName);
            }

            try
            {
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
            }
            catch (Exception ex)
            {
                Logger?.LogError(new EventId(3, "OnCleanup"), ex, "{0} Task cleanup Failed", ServiceName);
            }
        }

        protected void StartThread()
        {
            // Worker blocks for the task's whole run, so it gets its own thread, named after
            // ServiceName.
            Thread = new Thread(Worker)
            {
                Name = ServiceName,
            };
            Thread.Start();
        }

        /// <summary>
        /// Blocks the caller until Worker returns; returns at once when no thread was started.
        /// </summary>
        protected void StopThread()
        {
            if (Thread == null) return;
            Thread.Join();
            Thread = null;
        }


        /// <summary>
        /// Runs the LoopTaskSettings loop with the current token and blocks this thread on it
        /// through GetAwaiter().GetResult(), so an exception from the loop surfaces unwrapped
        /// rather than as an AggregateException. WorkerTaskAsync, PrepareTaskAsync and
        /// CleanupTaskAsync are the overridable steps; the other callbacks only log.
        /// </summary>
        protected virtual void Worker()
        {
            new LoopTaskSettings
            {
                WorkerTask = WorkerTaskAsync,
                StartedLogger = () =>
                {
                    Logger?.LogInformation(new EventId(1, "Worker"), "{0} Task Worker Started", ServiceName);
                },
                StoppedLogger = () =>
                {
                    Logger?.LogInformation(new EventId(2, "Worker"), "{0} Task Worker Stopped", ServiceName);
                },
                RestartLogger = ex =>
                {
                    Logger?.LogInformation(new EventId(3, "Worker"), ex, "{0} Task Worker Restart", ServiceName);
                },
                ErrorLogger = ex =>
                {
                    Logger?.LogError(new EventId(4, "Worker"), ex, "{0} Task Worker Error", ServiceName);
                },
                RecoveryLogger = () =>
                {
                    Logger?.LogError(new EventId(5, "Worker"), "{0} Recovered from Task Worker Error", ServiceName);
                },
                PrepareTask = PrepareTaskAsync,
                CleanupTask = CleanupTaskAsync,
            }.LoopAsync(CancellationTokenSource.Token).GetAwaiter().GetResult();
        }

        protected virtual Task PrepareTaskAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual Task CleanupTaskAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// By default the worker body runs queued actions until cancelled.
        /// </summary>
        protected virtual Task WorkerTaskAsync()
        {
            return RunActionsAsync();
        }

        /// <summary>
        /// Actions queued by AddAction and run one at a time on the worker thread; the queue exists
        /// only between StartActions and StopActions.
        /// </summary>
        private BlockingCollection<Action>
            _Actions;

        protected void StartActions()
        {
            _Actions = new BlockingCollection<Action>();
        }

        protected void StopActions()
        {
            if (_Actions == null) return;
            _Actions.Dispose();
            _Actions = null;
        }

        /// <summary>
        /// Must be called while started, since it uses both the queue and the token. Add is given
        /// the token, so it throws OperationCanceledException once stopping has begun.
        /// </summary>
        protected void AddAction(Action action)
        {
            if (IsEnabled) _Actions.Add(action, CancellationTokenSource.Token);
        }

        /// <summary>
        /// Returns how long to wait for queued work and, through action, what to run when that wait
        /// ends with nothing taken; null means wait without limit and run no idle action.
        /// </summary>
        protected virtual TimeSpan? GetIdleAction(ref Action action)
        {
            return null;
        }

        protected Task RunActionsAsync()
        {
            var token = CancellationTokenSource.Token;
            while (!token.IsCancellationRequested)
            {
                Action idle = null;
                var timespan = GetIdleAction(ref idle);
                // For example, a returned 1.5 seconds becomes 1500 ms, and any fraction of a
                // millisecond is cut off by the int cast; null maps to Timeout.Infinite.
                var timeout = timespan == null ? Timeout.Infinite : (int)timespan.Value.TotalMilliseconds;
                // TryTake waits up to timeout for a queued action; if the token is cancelled while
                // it waits, it throws OperationCanceledException instead of returning false.
                if (_Actions.TryTake(out var action, timeout, token))
                {
                    // A null action that was queued is taken and skipped.
                    action?.Invoke();
                }
                else
                {
                    // A false result means the timeout passed; this check keeps the idle action
                    // from running once cancellation has been requested.
                    if (token.IsCancellationRequested) break;
                    idle?.Invoke();
                }
            }
            return Task.CompletedTask;
        }
    }
}
