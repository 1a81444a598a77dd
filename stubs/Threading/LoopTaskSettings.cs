// Stand-in for the maker's Platform.Threading library, which cannot be had here.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Threading
{
    /// <summary>
    /// A worker loop: each round runs PrepareTask, WorkerTask and then CleanupTask, until the
    /// token is cancelled. A failed round is logged and retried after a pause.
    /// </summary>
    public class LoopTaskSettings
    {
        private static readonly TimeSpan Pause = TimeSpan.FromSeconds(10);

        public Func<Task> PrepareTask { get; set; }
        public Func<Task> WorkerTask { get; set; }
        public Func<Task> CleanupTask { get; set; }

        public Action StartedLogger { get; set; }
        public Action StoppedLogger { get; set; }
        public Action<Exception> RestartLogger { get; set; }
        public Action<Exception> ErrorLogger { get; set; }
        public Action RecoveryLogger { get; set; }

        /// <summary>
        /// Returns only once the token is cancelled.
        /// </summary>
        public async Task LoopAsync(CancellationToken token)
        {
            StartedLogger?.Invoke();
            bool failed = false;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        if (PrepareTask != null) await PrepareTask();
                        if (failed) RecoveryLogger?.Invoke();
                        failed = false;
                        if (WorkerTask != null) await WorkerTask();
                    }
                    finally
                    {
                        if (CleanupTask != null) await CleanupTask();
                    }
                    await Task.Delay(Pause, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ErrorLogger?.Invoke(ex);
                    failed = true;
                    try
                    {
                        await Task.Delay(Pause, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    RestartLogger?.Invoke(ex);
                }
            }
            StoppedLogger?.Invoke();
        }
    }
}
