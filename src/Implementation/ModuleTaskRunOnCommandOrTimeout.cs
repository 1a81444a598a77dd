/*
 * Replaces the action-queue worker with one that runs WorkerRunAsync each time an AutoResetEvent
 * is signalled. OnStart creates the event already signalled, so the first loop pass runs the work
 * at once. Trigger signals it again, and OnStop joins the worker before disposing the event.
 */
#region Using Directives

using Microsoft.Extensions.Logging;

using Platform.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Modules.Implementation
{
    public abstract class ModuleTaskRunOnCommandOrTimeout : ModuleTask
    {
        private readonly ILogger Logger;

        private AutoResetEvent _LoadEvent;

        public ModuleTaskRunOnCommandOrTimeout(ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            Logger = LoggerFactory?.CreateLogger<ModuleTaskRunOnCommandOrTimeout>();
        }

        protected override Task OnStart()
        {
            _LoadEvent = new AutoResetEvent(true);
            StartThread();
            return Task.CompletedTask;
        }

        protected override Task OnStop()
        {
            StopThread();
            _LoadEvent.Dispose();
            _LoadEvent = null;
            return Task.CompletedTask;
        }

        protected void Trigger()
        {
            _LoadEvent?.Set();
        }

        protected override async Task WorkerTaskAsync()
        {
            var token = CancellationTokenSource.Token;
            // Cancellation sets the event to wake WaitOne; the check that follows then ends the
            // loop with OperationCanceledException.
            token.Register(() => { _LoadEvent.Set(); });
            
            while (!token.IsCancellationRequested)
            {
                Action action = null;
                // With no idle interval the wait has no limit; when a timeout passes with the
                // event unsignalled, the idle action runs instead of WorkerRunAsync.
                var timeout = GetIdleAction(ref action) ?? Timeout.InfiniteTimeSpan;

                var handled = _LoadEvent.WaitOne(timeout);
                token.ThrowIfCancellationRequested();

                if (handled)
                {
                    await WorkerRunAsync();
                }
                else
                {
                    action?.Invoke();
                }
            }
        }

        protected abstract Task WorkerRunAsync();


    }
}
