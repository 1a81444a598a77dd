/*
 * Runs a background worker thread whose lifecycle is guarded by Mutex. Start creates a
 * CancellationTokenSource and calls OnStart, which by default creates an action queue and then
 * starts a thread running Worker. Stop cancels the token, calls OnStop to join the thread and
 * dispose the queue, then clears the token source. IsStarted only checks whether the token source
 * exists, so it must be set before OnStart and cleared after OnStop. The default Worker drains
 * actions queued through AddAction, optionally running an idle action whenever a take times out.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;

namespace Platform.Modules
{
	public abstract class ModuleTask : IModuleTask
	{
		protected abstract string ServiceName { get; }

		protected readonly ILogger Logger;
		protected readonly ILoggerFactory LoggerFactory;

		/// <summary>
		/// C# lock is reentrant on the same thread, so the Stop call inside Restart's catch can
		/// take this lock again.
		/// </summary>
		protected object Mutex = new object();

		public ModuleTask(ILoggerFactory loggerFactory = null)
		{
			LoggerFactory = loggerFactory;
			Logger = LoggerFactory?.CreateLogger(GetType());
			Logger?.LogDebug(new EventId((int)ModuleTaskLogEvent.TaskConstruction, nameof(ModuleTaskLogEvent.TaskConstruction)), "{0} Task Construction", ServiceName);
		}

		protected virtual bool IsEnabled { get { return true; } }
		protected CancellationTokenSource CancellationTokenSource { get; private set; }
		protected Thread Thread { get; private set; }
		private BlockingCollection<Action> _Actions;

		public bool IsStarted
		{
			get
			{
				return CancellationTokenSource != null;
			}
		}

		public void Start()
		{
			lock (Mutex)
				try
				{
				// A disabled task never starts, and IsStarted stays false, so Stop and Restart
				// then return without doing anything.
				if (!IsEnabled)
					return;

				if (IsStarted)
					return;

				Logger?.LogInformation(new EventId((int)ModuleTaskLogEvent.TaskStarting, nameof(ModuleTaskLogEvent.TaskStarting)), "{0} Task Starting ...", ServiceName);
				// Created before OnStart because Worker, RunActions and AddAction all read this
				// token.
				CancellationTokenSource = new CancellationTokenSource();
				OnStart();

				Logger?.LogInformation(new EventId((int)ModuleTaskLogEvent.TaskStarted, nameof(ModuleTaskLogEvent.TaskStarted)), "{0} Task Started", ServiceName);
			}
				catch (Exception exception)
				{
					Logger?.LogError(new EventId((int)ModuleTaskLogEvent.TaskStartFailed, nameof(ModuleTaskLogEvent.TaskStartFailed)), exception, "{0} Task Start Failed", ServiceName);
					// Rolls back a partial start: cancel so any started worker can exit, OnStop to
					// join it, then clear the source so Start can be retried. Each step has its
					// own try so one failure does not skip the rest.
					if (CancellationTokenSource != null)
					{
						try { CancellationTokenSource.Cancel(); }
						catch(Exception)
						{
							Logger?.LogError(new EventId((int)ModuleTaskLogEvent.TaskCleanupFailedCancel, nameof(ModuleTaskLogEvent.TaskCleanupFailedCancel)), exception, "{0} Task cleanup Failed", ServiceName);
						}
						try { OnStop(); }
						catch(Exception)
						{
							Logger?.LogError(new EventId((int)ModuleTaskLogEvent.TaskCleanupFailedStop, nameof(ModuleTaskLogEvent.TaskCleanupFailedStop)), exception, "{0} Task cleanup Failed", ServiceName);
						}
						try { CancellationTokenSource.Dispose(); CancellationTokenSource = null; }
						catch(Exception)
						{
							Logger?.LogError(new EventId((int)ModuleTaskLogEvent.TaskCleanupFailedDispose, nameof(ModuleTaskLogEvent.TaskCleanupFailedDispose)), exception, "{0} Task cleanup Failed", ServiceName);
						}
					}
					throw;
				}
		}

		public void Stop()
		{
			lock (Mutex)
				try
				{
					if (!IsStarted)
					{
						return;
					}

					Logger?.LogInformation(new EventId((int)ModuleTaskLogEvent.TaskStopping, nameof(ModuleTaskLogEvent.TaskStopping)), "{0} Task Stopping ...", ServiceName);
					// Must come before OnStop, because StopThread joins the worker and the worker
					// only leaves its loop once this token is cancelled.
					CancellationTokenSource.Cancel();
					OnStop();
					// Disposed only after OnStop, since the worker keeps reading the token until
					// it has been joined.
					CancellationTokenSource.Dispose();
					CancellationTokenSource = null;

					Logger?.LogInformation(new EventId((int)ModuleTaskLogEvent.TaskStopped, nameof(ModuleTaskLogEvent.TaskStopped)), "{0} Task Stopped", ServiceName);
				}
				catch (Exception exception)
				{
					Logger?.LogError(new EventId((int)ModuleTaskLogEvent.TaskStopFailed, nameof(ModuleTaskLogEvent.TaskStopFailed)), exception, "{0} Task Stop Failed", ServiceName);
					throw;
				}
		}

		public void Restart(Action callback = null)
		{
			lock (Mutex)
				try
				{
					if (!IsStarted)
					{
						return;
					}

					Logger?.LogInformation(new EventId(1, nameof(ModuleTaskLogEvent.TaskRestarting)), "{0} Task Restarting ...", ServiceName);
					CancellationTokenSource.Cancel();
					OnRestop();
					CancellationTokenSource.Dispose();
					CancellationTokenSource = null;

					// Runs once the old worker is gone and before the new start, still under the
					// lock. If IsEnabled is false after it, the task stays stopped.
					callback?.Invoke();

					if (!IsEnabled)
						return;

					CancellationTokenSource = new CancellationTokenSource();
					OnRestart();

					Logger?.LogInformation(new EventId(2, nameof(ModuleTaskLogEvent.TaskRestarted)), "{0} Task Restarted", ServiceName);
				}
				catch (Exception exception)
				{
					// Not rethrown. Stop re-enters the lock and tears down only if the token
					// source is still set.
					Logger?.LogError(new EventId(3, nameof(ModuleTaskLogEvent.TaskRestartFailed)), exception, "{0} Task Restart Failed", ServiceName);
					Stop();
				}
		}

		/// <summary>
		/// The queue is created before the thread starts, so the worker never sees a null _Actions.
		/// </summary>
		protected virtual void OnStart()
		{
			StartActions();
			StartThread();
		}

		protected virtual void OnStop()
		{
			StopThread();
			StopActions();
		}

		protected virtual void OnRestop()
		{
			OnStop();
		}

		protected virtual void OnRestart()
		{
			OnStart();
		}

		protected void StartThread()
		{
			Thread = new Thread(Worker);
			Thread.Name = ServiceName;
			Thread.Start();
		}

		protected void StopThread()
		{
			if (Thread != null)
			{
				Thread.Join();
				Thread = null;
			}
		}

		/// <summary>
		/// Repeats WorkerTask, waiting up to 10000 ms between runs. WaitOne returns true once the
		/// token is cancelled, which ends the loop.
		/// </summary>
		protected virtual void Worker()
		{
			Logger?.LogInformation(new EventId((int)ModuleTaskLogEvent.TaskWorkerStarted, nameof(ModuleTaskLogEvent.TaskWorkerStarted)), "{0} Task Worker Started", ServiceName);
			do
			{
				try { WorkerTask(); }
				catch (OperationCanceledException) { /* ignore */ }
				catch (Exception exception)
				{
					if (!CancellationTokenSource.IsCancellationRequested)
						Logger?.LogError(new EventId((int)ModuleTaskLogEvent.TaskWorkerError, nameof(ModuleTaskLogEvent.TaskWorkerError)), exception, "{0} Task Worker Error", ServiceName);
				}
			}
			while (!CancellationTokenSource.Token.WaitHandle.WaitOne(10000));

			Logger?.LogInformation(new EventId((int)ModuleTaskLogEvent.TaskWorkerStopped, nameof(ModuleTaskLogEvent.TaskWorkerStopped)), "{0} Task Worker Stopped", ServiceName);
		}

		protected virtual void WorkerTask()
		{
			RunActions();
		}

		protected void StartActions()
		{
			_Actions = new BlockingCollection<Action>();
		}

		protected void StopActions()
		{
			if (_Actions != null)
			{
				_Actions.Dispose();
				_Actions = null;
			}
		}

		protected void AddAction(Action action)
		{
			// When disabled, the action is silently dropped. Add throws OperationCanceledException
			// if the token is already cancelled.
			if (IsEnabled)
				_Actions.Add(action, CancellationTokenSource.Token);
		}

		/// <summary>
		/// The return value is the TryTake timeout in milliseconds, and -1 waits indefinitely, so
		/// by default the idle action never runs. An override returning 5000 with an action set
		/// would run that action after 5 s without queued work.
		/// </summary>
		protected virtual int GetIdleAction(ref Action action)
		{
			return -1;
		}

		protected void RunActions()
		{
			var cancellationToken = CancellationTokenSource.Token;
			while (!(cancellationToken).IsCancellationRequested)
			{
				Action idleAction = null;
				var millisecondsTimeout = GetIdleAction(ref idleAction);

				Action action = null;
				// When the token is cancelled, TryTake throws OperationCanceledException, which
				// Worker ignores.
				if (_Actions.TryTake(out action, millisecondsTimeout, cancellationToken))
				{
					if (action != null)
						action();
				}
				else
				{
					// A false result means a timeout or cancellation, and only the timeout case
					// should run the idle action.
					if (cancellationToken.IsCancellationRequested)
						break;

					if (idleAction != null)
						idleAction();
				}
			}
		}
	}
}
