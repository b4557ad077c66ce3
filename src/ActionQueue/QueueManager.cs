/*
 * Runs actions inline on the caller, on the WPF dispatcher, or through a shared stack of pending
 * actions that RunNextQueuedAction drains one item per call. Every route wraps the action in
 * _ActionRunThreadFunction, so failures are logged and passed to the app's exception handler
 * instead of escaping. Waiting routes block on an AutoResetEvent that the wrapped action sets.
 * SetUiThreadId and SetQueueEnabled steer every routing decision.
 */
using System;
using System.Threading;
using AppCore;
using Logging;
using Wpf.Helpers;

namespace ActionQueue
{
	public class QueueManager
	{
		private const int _UI_THREAD_WAIT_LIMIT_IN_MS = 15000;

		/// <summary>
		/// Managed thread ids start at 1, so until SetUiThreadId runs, no thread matches the
		/// default 0.
		/// </summary>
		private static int _uiThreadId;    // id of the ui thread, used so using WaitAndRunInThreadQueue() from the UI thread will not freeze, because the UI thread is not suppose to block.
		private static bool _threadedQueueEnabled;
		/// <summary>
		/// True while the UI thread waits in RunQueuedActionWithOptionalWait; the other waiting
		/// paths check it so they don't also block.
		/// </summary>
		private static bool _blockingWait;
		private static readonly AppLogger _log = new("IFCHS");

		/// <summary>
		/// PERF: a thread-safe collection is needed, so we can access the queue in multiple threads in the same time.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentStack<Action> _Queue = new();

		public static int GetUiThreadId() => _uiThreadId;

		public static void SetUiThreadId(int value)
		{
			_uiThreadId = value;
		}

		public static bool IsQueueEnabled() => _threadedQueueEnabled;

		public static void SetQueueEnabled(bool value)
		{
			_threadedQueueEnabled = value;
		}

		public static void RunNextQueuedAction()
		{
			if (!IsQueueEnabled())
			{
				return;
			}

			// The stack is last-in, first-out: if A and then B are pushed, the next call runs B
			// and A waits for a later call. While the queue is disabled, pushed actions stay in
			// place.
			if (_Queue.TryPop(out var action))
			{
				action.Invoke();
			}
		}

		/// <summary>
		/// Asynchronously invokes <paramref name="action"/> via a temporary thread.
		/// </summary>
		/// <param name="action">Any code you need to invoke</param>
		/// <param name="actionName">short name of the action, used in logs</param>
		public static void StartTemporaryThread(Action action, string actionName)
		{
			new Thread(() => _ActionRunThreadFunction(action, actionName))
			{
				Name = "QueueManager - Temporary extra thread (action: " + action?.Method?.Name + ")",
				IsBackground = true
			}.Start();
		}

		/// <param name="waitForFinish">If false, will throw the action to the async queue.</param>
		public static void RunInUiThreadIfAvailable(Action action, string actionName, bool waitForFinish = true)
		{
			var isUiThread = WpfHelpers.HasDispatcherAccess();

			// On the UI thread the action goes to RunQueuedActionWithOptionalWait, which runs it
			// inline once SetUiThreadId names this thread. Any other thread runs the action
			// itself, synchronously.
			if (isUiThread)
			{
				RunQueuedActionWithOptionalWait(action, actionName, waitForFinish, isUiThread); // PERF: we're already in UI thread, so pass it.
			}
			else
			{
				_ActionRunThreadFunction(action, actionName); // PERF: we know we're not in UI thread.
			}
		}

		/// <summary>
		/// Executes given <paramref name="action"/> Via the UI thread, if we wasn't in it.
		/// </summary>
		/// <remarks>
		/// PERF: Monitor.Exit/Enter costed a little, so we check if we're in UI thread and executing directly, before using synchronization.
		/// </remarks>
		/// <param name="waitForFinish">
		/// If true, waits for the UI thread to run the action.
		/// </param>
		public static void EnsureRunInUiThread(Action action, string actionName, bool waitForFinish = false, System.Windows.Threading.DispatcherPriority dispatcherPriority = System.Windows.Threading.DispatcherPriority.ApplicationIdle)
		{
			if (WpfHelpers.HasDispatcherAccess())
			{
				try
				{
					// A direct call with no wrapper: an exception is logged as fatal and rethrown,
					// unlike the other paths, which swallow it.
					action?.Invoke();
				}
				catch (Exception e)
				{
					_log.FatalAndNotify(string.Format(
						"EnsureRunInUiThread: Fatal error for action: {0}, priority: {1}, interrupting the dispatcher UI thread to avoid UI freeze. Exception: {2}",
						action?.Method?.Name,
						dispatcherPriority,
						e
					), false);
					throw; // Must break the app
				}
			}
			else
			{
				RunInUiThread(action, actionName, waitForFinish, dispatcherPriority);
			}
		}

		/// <summary>
		/// Executes given <paramref name="action"/> Via the UI thread.
		/// </summary>
		/// <param name="waitForFinish">
		/// PERF: To not freeze the calling thread for heavy methods.
		/// but if you do need to wait for the task to finish, set it to true.
		/// </param>
		private static void RunInUiThread(Action action, string actionName, bool waitForFinish = false,
			System.Windows.Threading.DispatcherPriority dispatcherPriority = System.Windows.Threading.DispatcherPriority.ApplicationIdle)
		{
			void ActionBody() => _ActionRunThreadFunction(action, actionName);

			// During exit the priority rises to Normal, because ApplicationIdle items run only
			// when the dispatcher has nothing more urgent.
			if (ShellApplication.IsExiting()) // if the app is exiting
			{
				dispatcherPriority = System.Windows.Threading.DispatcherPriority.Normal;
			}

			if (!waitForFinish)
			{
				ShellApplication.GetAppInstance().Dispatcher.BeginInvoke(new Action(ActionBody), dispatcherPriority);
			}
			else
			{
				var @event = new System.Threading.AutoResetEvent(false);
				var operation = ShellApplication.GetAppInstance().Dispatcher.BeginInvoke((System.Action)(() => { ActionBody(); @event.Set(); }), dispatcherPriority);

				// This is checked after BeginInvoke, so the action is still queued and runs later;
				// only the wait is skipped.
				if (_blockingWait)
				{
					_log.WarnMessage("RunInUiThread: UI thread is already in waiting state. Can't wait to a UI thread that also waiting, action: " + action.Method?.Name);
					return;
				}

				// The wait lasts at most 15000 ms. After that, Thread.Interrupt raises
				// ThreadInterruptedException on the dispatcher thread when it next blocks in a
				// wait, sleep or join.
				if (!@event.WaitOne(_UI_THREAD_WAIT_LIMIT_IN_MS))
				{
					_log.FatalAndNotify(string.Format(
					"RunInUiThread: There was timeout (more than {0}ms) in RunInUiThread() for action: {1}, action status: {2}, priority: {3}, interrupting the dispatcher UI thread to avoid UI freeze"
					, _UI_THREAD_WAIT_LIMIT_IN_MS, action.Method?.Name, operation?.Status, operation?.Priority), false);

					ShellApplication.GetAppInstance().Dispatcher.Thread.Interrupt();
				}
				else
				{
					// Disposed only when set; after a timeout the action may still set it.
					@event.Dispose();
				}
			}
		}

		/// <summary>
		/// This function never crashes the app, it catches all kind of exceptions and logs them.
		/// </summary>
		private static void _ActionRunThreadFunction(Action action, string actionName)
		{
			try { action.Invoke(); }
			catch (Exception e)
			{
				_log.ErrorAndNotify(string.Format("ActionRunThreadFunction: action {0} failed. Exception: {1}", actionName, e), false);
				// If the Dispatcher is still available try sharing the bad news (and don't suspend this thread)
				if (ShellApplication.GetAppInstance() != null)
				{
					try
					{
						ShowFatal(e);
					}
					catch (Exception f)
					{
						_log.ErrorAndNotify($"Failed to show the fatal error. failure: {f}", false);
						_log.FatalException(e);
					}
				}
				else
				{
					_log.FatalException(e);
				}
			}
		}

		private static void ShowFatal(Exception e)
		{
			var dispatcher = ShellApplication.GetAppInstance()?.Dispatcher;
			// The pattern returns early when the dispatcher is null or its shutdown has begun.
			if (dispatcher is not { HasShutdownStarted: false }) return;
			_ = dispatcher.InvokeAsync(() => ShellApplication.GetAppInstance().HandleExceptionAsync(e));
		}

		/// <summary>
		/// The checks run in order: a disabled queue or the UI thread runs the action inline;
		/// without a wait the action is pushed; if this thread holds the app instance's lock, the
		/// action is pushed without waiting; otherwise it is pushed and the caller blocks for up to
		/// 15000 ms.
		/// </summary>
		public static void RunActionInThreadQueue2(Action action, string actionName, bool waitForFinish)
		{
			if (!IsQueueEnabled())
			{
				_ActionRunThreadFunction(action, actionName);
				return;
			}

			// PERF: can't block the main thread.
			if (Thread.CurrentThread.ManagedThreadId == GetUiThreadId())
			{
				_ActionRunThreadFunction(action, actionName);
				return;
			}

			if (!waitForFinish)
			{
				_Queue.Push(() => _ActionRunThreadFunction(action, actionName));
				return;
			}

			// Monitor.IsEntered is true only when this thread holds the lock on the app instance;
			// waiting here would keep that lock held throughout.
			if (Monitor.IsEntered(ShellApplication.GetAppInstance()))
			{
				_log.WarnMessage($"waitForFinish is not possible because Monitor.IsEntered(App.Instance) returned true, pushing to thread queue instead. action funcName: {action.Method?.Name}");
				_Queue.Push(() => _ActionRunThreadFunction(action, actionName));
				return;
			}

			// PERF: We create a Wait in a thread queue

			var @event = new System.Threading.AutoResetEvent(false);
			_Queue.Push(() => { _ActionRunThreadFunction(action, actionName); @event.Set(); });

			// The action is already pushed, so returning here still lets it run later, only
			// without a wait.
			if (_blockingWait && WpfHelpers.HasDispatcherAccess())
			{
				_log.WarnMessage("RunActionInThreadQueue: UI thread is already in waiting state. Can't wait to a UI thread that also waiting, action: " + action.Method?.Name);
				return;
			}

			if (!@event.WaitOne(_UI_THREAD_WAIT_LIMIT_IN_MS))
			{
				_log.FatalAndNotify($"There was timeout (more than {_UI_THREAD_WAIT_LIMIT_IN_MS}ms) in RunActionInThreadQueue() for action: {action.Method?.Name}", false);
				ShellApplication.GetAppInstance().Dispatcher.Thread.Interrupt();
			}
			else
			{
				// Disposed only when set; after a timeout the action may still set it.
				@event.Dispose();
			}
		}

		public static void QueueOrRunAction(Action action, string actionName)
		{
			if (!IsQueueEnabled())
			{
				_ActionRunThreadFunction(action, actionName);
				return;
			}

			_Queue.Push(() => _ActionRunThreadFunction(action, actionName));
		}

		/// <summary>
		/// Executes given <paramref name="action"/> in our thread queue and waits to finish.
		/// </summary>
		/// <param name="waitForEmptyQueue">
		/// If false, will be added to the queue without waiting.
		/// </param>
		public static void RunQueuedActionWithOptionalWait(Action action, string actionName, bool waitForEmptyQueue = true, bool? currentlyInUisThread = null)
		{
			// Runs inline only when SetUiThreadId matched; otherwise currentlyInUisThread decides
			// below whether this is a UI-thread wait.
			if (Thread.CurrentThread.ManagedThreadId == GetUiThreadId())
			{
				_ActionRunThreadFunction(action, actionName);
				return;
			}

			if (waitForEmptyQueue)
			{
				var @event = new System.Threading.AutoResetEvent(false);
				void ActionWrapper() { _ActionRunThreadFunction(action, actionName); @event.Set(); }

				Action actionWrapper = ActionWrapper;
				var queueManagerThreadIsInactive = !IsQueueEnabled();
				// A disabled queue is never drained, so a watcher thread with a 15000 ms limit and
				// no timeout action runs the wrapper instead.
				if (queueManagerThreadIsInactive) // if thread queue is inactive, we're going to use a temporary thread
				{
					StartWatcherThread(actionWrapper, "QueueManager - Temporary thread (action: " + actionWrapper?.Method?.Name + "), actionSecondName: " + actionName, null, _UI_THREAD_WAIT_LIMIT_IN_MS);
				}
				else
				{
					_Queue.Push(actionWrapper);
				}

				if (!currentlyInUisThread.HasValue)
				{
					currentlyInUisThread = WpfHelpers.HasDispatcherAccess();
				}

				if (currentlyInUisThread.Value)
				{
					_blockingWait = true;
				}

				try
				{
					// This wait has no time limit, unlike the other waiting paths; the finally
					// clears _blockingWait even if the wait is interrupted.
					@event.WaitOne();
					@event.Dispose();
				}
				finally
				{
					if (currentlyInUisThread.Value)
					{
						_blockingWait = false;
					}
				}
			}
			else
			{
				// Pushed even when the queue is disabled; the action then stays on the stack until
				// the queue is enabled and drained.
				_Queue.Push(() => _ActionRunThreadFunction(action, actionName));
			}
		}

		/// <summary>
		/// Starts an action on a thread with timeout watcher.
		/// </summary>
		public static void StartWatcherThread(Action action, string actionName, Action? timeOutAction = null, int timeOutLimit = 4000, bool useStaThread = true)
		{
			// Both threads capture state and completed. Under stateLock, completed picks a single
			// finisher, either the worker's finally or the watcher's timeout. The
			// Interlocked.Exchange in finishStep makes timeOutAction run at most once.
			var state = 0; // 0 -> not finished, 1 -> finished
			object stateLock = new object();
			var finishStep = new Action(() =>
			{
				if (Interlocked.Exchange(ref state, 1) == 0)
				{
					// This runs on every finish, not only on timeout: normal completion, failure,
					// timeout and a failed start all reach finishStep.
					timeOutAction?.Invoke();
				}
			});
			var completed = false;
			var started = false;
			try
			{
				// watcher thread
				var watcher = new Thread(() =>
				{
					try
					{
						// worker thread
						var worker = new Thread(() =>
						{
							try
							{
								action();
							}
							catch (Exception e)
							{
								_log.ErrorAndNotify($"action {actionName} failed. Exception: {e}", false);
								ShowFatal(e);
							}
							finally
							{
								var complete = false;
								lock (stateLock)
								{
									// Example: with a 4000 ms limit and an action that takes 100
									// ms, the worker sets completed here and runs finishStep, and
									// Join returns true, so the watcher does nothing.
									if (!completed)
									{
										completed = complete = true;
									}
								}

								if (complete)
								{
									finishStep();
								}
							}
						})
						{
							Name = "worker-" + actionName,
							IsBackground = true
						};

						if (useStaThread)
						{
							worker.SetApartmentState(ApartmentState.STA);
						}

						worker.Start();

						var joined = worker.Join(timeOutLimit);

						if (!joined)
						{
							_log.WarnMessage($"action {actionName} timeout (limit={timeOutLimit}ms)");

							lock (stateLock)
							{
								// The worker can finish between Join timing out and this lock. It
								// has then already claimed completion and run finishStep, so the
								// watcher does not finish again.
								if (completed)
								{
									return;
								}

								completed = true;
							}

							// The worker is left to end on its own; completed is already
							// claimed, so its finally does not finish again.
							finishStep();
						}
					}
					catch (Exception e)
					{
						_log.ErrorAndNotify($"watcher {actionName} failed. Exception: {e}", false);
						finishStep();
					}
				})
				{
					Name = "watcher-" + actionName,
					IsBackground = true
				};

				if (useStaThread)
				{
					watcher.SetApartmentState(ApartmentState.STA);
				}

				watcher.Start();
				started = true;
			}
			finally
			{
				// started stays false if building or starting the watcher threw; finishStep still
				// runs here, and the exception then passes on to the caller.
				if (!started)
				{
					_log.ErrorAndNotify("Failed to start watcher thread for " + actionName, false);
					finishStep();
				}
			}
		}
	}
}
