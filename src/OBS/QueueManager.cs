using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;
using Exception = System.Exception;

namespace OBS
{
    /// <summary>
    /// A collection of thread utility functions for queue and dispatcher management and thread synchronization.
    /// </summary>
    public class QueueManager
    {
        #region logger
        private static readonly x4Aw.R4AV Log = new x4Aw.R4AV("IFCHS");
        #endregion

        #region Queue & dispatcher variables

        /// <summary>
        /// Managed thread id of the main queue thread.
        /// </summary>
        private static int m_queueThreadId;

        /// <summary>
        /// When <c>true</c>, the queue thread is processing actions.
        /// </summary>
        private static bool m_isQueueBusy;

        /// <summary>
        /// When <c>true</c>, the UI thread is waiting for another thread, and during it cannot run dispatcher actions - used by RunInUiThread.
        /// </summary>
        private static bool m_isUiThreadWaitingOnOtherThread;

        /// <summary>
        /// ActionFunctionQueue is a thread-safe stack that efficiently supports LIFO (Last In, First Out) behavior for function objects. It enables safe
        /// concurrent pushes and pops without explicit locks, making it ideal for multi-threaded scenarios.
        /// </summary>
        private static readonly ConcurrentStack<System.Action> ActionFunctionQueue = new ConcurrentStack<System.Action>();
        #endregion

        #region Queue & dispatcher

        /// <summary>
        /// Managed thread id of the main queue thread.
        /// </summary>
        public static int QueueThreadId
        {
            get { return m_queueThreadId; }
            set { m_queueThreadId = value; }
        }

        /// <summary>
        /// True when the main queue is processing functions.
        /// </summary>
        public static bool IsQueueBusy
        {
            get { return m_isQueueBusy; }
            set { m_isQueueBusy = value; }
        }

        /// <summary>
        /// This is the main queue processing thread.
        /// </summary>
        public static void MainThread_Process()
        {
            // check if queue has any function to process
            if (IsQueueBusy &&
                ActionFunctionQueue.TryPop(out System.Action action))
            {
                // Runs at most one action per call. Because the stack is LIFO, the most recently
                // pushed action runs first.
                action();
            }
        }
        
        /// <summary>
        /// Runs actionFn in a new temporary thread.
        /// </summary>
        public static void RunInNewTempThread(System.Action actionFn, string actionName)
        {
            // create a temporary thread for the action
            Thread newThread = new Thread(() =>
            {
                ActionRunThreadFunction(actionFn, actionName);
            }) { Name = $"QueueManager - Temporary extra thread (action: {actionFn?.Method?.Name})" };
            // The thread is a foreground thread by default, so it keeps the process alive until
            // the action ends.
            newThread.Start();
        }
        
        public static void TryRunInQueueThreadIfPossible(System.Action actionFn, string actionName, bool waitForFinish = true)
        {
            bool isUiThread = n4W3.W4WA.M4W0();

            if (isUiThread)
            {
                // Only a UI-thread caller is handed to the queue. The known result is passed on so
                // RunInQueueThread does not query it again.
                RunInQueueThread(actionFn, actionName, waitForFinish, isUiThread);
            }
            else
            {
                // A non-UI caller runs the action inline on its own thread.
                ActionRunThreadFunction(actionFn, actionName);
            }
        }
        
        /// <summary>
        /// Run function in UI thread immediately.
        /// </summary>
        public static void EnsureRunInUiThread(System.Action actionFn, string actionName,
            bool waitForFinish = false,
            DispatcherPriority dispatcherPriority = DispatcherPriority.ApplicationIdle)
        {
            if (n4W3.W4WA.M4W0())
            {
                try
                {
                    // On the UI thread the action runs inline, and waitForFinish and
                    // dispatcherPriority are ignored. Unlike the queued paths, a failure here is
                    // logged and rethrown to the caller.
                    actionFn?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.X43K($"EnsureRunInUiThread: Fatal error for action: {actionFn?.Method?.Name}, priority: {dispatcherPriority}, " +
                                      $"interrupting the dispatcher UI thread to avoid UI freeze. Exception: {ex}", false);
                    throw;
                }
            }
            else
            {
                RunInUiThread(actionFn, actionName, waitForFinish, dispatcherPriority);
            }
        }

        /// <summary>
        /// Run function using the UI thread dispatcher.
        /// </summary>
        /// <param name="actionFn">Delegate (Action) to be executed on the UI thread.</param>
        /// <param name="actionName">Informational name only.</param>
        /// <param name="waitForFinish">When true, the calling thread waits (at most 15 seconds) for the action to finish, and interrupts the UI thread on timeout.</param>
        /// <param name="dispatcherPriority">Dispatcher priority.</param>
        private static void RunInUiThread(System.Action actionFn, string actionName,
            bool waitForFinish = false,
            DispatcherPriority dispatcherPriority = DispatcherPriority.ApplicationIdle)
        {
            // Whenever this returns true, the requested priority is replaced by Normal, for both
            // the waiting and non-waiting paths.
            if (S3.YA.v4A()) dispatcherPriority = DispatcherPriority.Normal;

            if (!waitForFinish)
            {
                S3.YA.J4W().Dispatcher.BeginInvoke(dispatcherPriority, new System.Action(() =>
                {
                    ActionRunThreadFunction(actionFn, actionName);
                }));
                return;
            }

            AutoResetEvent taskDispatcherOperationCompleted = new AutoResetEvent(false);
            DispatcherOperation operation = S3.YA.J4W().Dispatcher.BeginInvoke(dispatcherPriority, new System.Action(() =>
            {
                // Execute the action.
                ActionRunThreadFunction(actionFn, actionName);

                // Always reached, even when the action fails, because ActionRunThreadFunction
                // catches every Exception. The waiter depends on this signal.
                taskDispatcherOperationCompleted.Set();
            }));

            // The operation is already queued at this point, so returning here leaves it to run
            // later without waiting. If the UI thread is blocked in RunInQueueThread and the queue
            // thread waited here for the UI thread, neither could proceed.
            if (m_isUiThreadWaitingOnOtherThread)
            {
                Log.f43Y("RunInUiThread: UI thread is already in waiting state. Can't wait to a UI thread that also waiting, action: " + actionFn.Method?.Name);
                return;
            }

            // Waits at most 15000 ms. On timeout, interrupting the dispatcher thread raises
            // ThreadInterruptedException there the next time it blocks in a wait, sleep or join.
            if (!taskDispatcherOperationCompleted.WaitOne(15000)) // Wait for the event to be signaled (or timeout after X seconds)
            {
                Log.X43K($"RunInUiThread: There was timeout (more than {15000}ms) in RunInUiThread() for action: {actionFn.Method?.Name}, action status: {operation?.Status}, priority: {operation?.Priority}, interrupting the dispatcher UI thread to avoid UI freeze", false);
                S3.YA.J4W().Dispatcher.Thread.Interrupt();
            }
            else
            {
                // Disposed only when set; after a timeout the action may still set it.
                taskDispatcherOperationCompleted.Dispose();
            }
        }

        /// <summary>
        /// Run the function in the queue thread, or in a temporary thread when the queue is not busy.
        /// </summary>
        /// <param name="actionFn">Delegate (Action) to be executed on the queue thread.</param>
        /// <param name="actionName">Informational name only.</param>
        /// <param name="waitForFinish">When true, the calling thread waits for the action to finish.</param>
        /// <param name="waitingForUiThread">Whether the caller is the UI thread; detected when not given.</param>
        public static void RunInQueueThread(System.Action actionFn, string actionName, bool waitForFinish = true, bool? waitingForUiThread = null)
        {
            // Pushing from the queue thread and then waiting would block that same thread, so
            // nothing would ever pop the action.
            if (Thread.CurrentThread.ManagedThreadId == QueueThreadId)
            {
                // already running in queue thread, can't use the mechanism below that pushes an action to the queue, call the function directly
                ActionRunThreadFunction(actionFn, actionName);
                return;
            }

            if (!waitForFinish)
            {
                // Pushed whatever the value of IsQueueBusy. While the queue is not busy, it stays
                // on the stack until processing resumes.
                ActionFunctionQueue.Push(() => { ActionRunThreadFunction(actionFn, actionName); });
                return;
            }

            AutoResetEvent taskOperationCompleted = new AutoResetEvent(false);
            System.Action queuedAction = () =>
            {
                // Execute the action.
                ActionRunThreadFunction(actionFn, actionName);

                // Always reached because ActionRunThreadFunction never lets an Exception escape.
                // The untimed WaitOne below depends on it.
                taskOperationCompleted.Set();
            };

            // MainThread_Process pops only while IsQueueBusy is true, so a pushed action would not
            // run now. A temporary thread runs it instead.
            if (!IsQueueBusy)
            {
                new Thread(() => queuedAction()) { Name = $"QueueManager - Temporary thread (action: {queuedAction?.Method?.Name})" }.Start();
            }
            else
            {
                ActionFunctionQueue.Push(queuedAction);
            }

            if (!waitingForUiThread.HasValue)
            {
                waitingForUiThread = n4W3.W4WA.M4W0();
            }

            if (waitingForUiThread.Value)
            {
                // Set only for a UI-thread caller, so RunInUiThread and RunActionInThreadQueue can
                // see the UI thread is blocked. The finally clears it even if the wait throws.
                m_isUiThreadWaitingOnOtherThread = true;
            }

            try
            {
                // This wait has no time limit, unlike the 15000 ms waits elsewhere.
                taskOperationCompleted.WaitOne();
                taskOperationCompleted.Dispose();
            }
            finally
            {
                if (waitingForUiThread.Value)
                {
                    m_isUiThreadWaitingOnOtherThread = false;
                }
            }
        }
        
        public static void RunActionInThreadQueue(System.Action actionFn, string actionName, bool waitForFinish)
        {
            // When the queue is not busy, the action runs inline on the caller's thread, whatever
            // waitForFinish says.
            if (!IsQueueBusy)
            {
                ActionRunThreadFunction(actionFn, actionName);
                return;
            }

            if (Thread.CurrentThread.ManagedThreadId == QueueThreadId)
            {
                // already running in main thread, can't use the mechanism below that pushes an action to the queue, either call the function directly or use another thread
                ActionRunThreadFunction(actionFn, actionName);
                return; 
            }
            
            if (!waitForFinish)
            {
                ActionFunctionQueue.Push(() =>
                {
                    ActionRunThreadFunction(actionFn, actionName);
                });
                return; // no point in continuing if waitForFinish is false
            }

            // Holding the lock on this object while blocked would keep any queued action that
            // locks the same object from finishing. The action is queued without waiting instead.
            if (Monitor.IsEntered(S3.YA.J4W()))
            {
                Log.f43Y($"waitForFinish is not possible because Monitor.IsEntered(App.Instance) returned true, pushing to thread queue instead. action funcName: {actionFn.Method?.Name}");
                ActionFunctionQueue.Push(() => { ActionRunThreadFunction(actionFn, actionName); });
                return;
            }
            
            AutoResetEvent taskDispatcherOperationCompleted = new AutoResetEvent(false);

            ActionFunctionQueue.Push(() =>
            {
                // Execute the action.
                ActionRunThreadFunction(actionFn, actionName);
                
                taskDispatcherOperationCompleted.Set();
            });

            // Wait until we're done or a timeout is reached.
            if (m_isUiThreadWaitingOnOtherThread && n4W3.W4WA.M4W0())
            {
                Log.f43Y("RunActionInThreadQueue: UI thread is already in waiting state. Can't wait to a UI thread that also waiting, action: " + actionFn.Method?.Name);
                return;
            }
            
            if (!taskDispatcherOperationCompleted.WaitOne(15000)) // Wait for the event to be signaled (or timeout after X seconds)
            {
                Log.X43K($"There was timeout (more than {15000}ms) in RunActionInThreadQueue() for action: {actionFn.Method?.Name}", false);
                S3.YA.J4W().Dispatcher.Thread.Interrupt();
            }
            else
            {
                // Disposed only when set; after a timeout the action may still set it.
                taskDispatcherOperationCompleted.Dispose();
            }
        }
        
        /// <summary>
        /// Runs the action; a failure is caught and not thrown, so you don't have to add try catch around it - the error is still logged and reported.
        /// </summary>
        private static void ActionRunThreadFunction(System.Action action, string threadName)
        {
            try
            {
                // A null action throws NullReferenceException here, which is caught and logged
                // like any other failure.
                action(); // This executes the actual queued action
            }
            catch (Exception ex)
            {
                Log.r43X($"ActionRunThreadFunction: action {threadName} failed. Exception: {ex}", false);
                if (S3.YA.J4W() != null)
                {
                    try
                    {
                        // The report is queued asynchronously, so the failing thread never blocks
                        // on the UI thread. If queuing fails, the original exception is still
                        // logged.
                        S3.YA.J4W().Dispatcher.InvokeAsync(() =>
                        {
                            S3.YA.J4W()?.co(ex);
                        });
                    }
                    catch (Exception ex2)
                    {
                        Log.r43X($"Failed to show the fatal error. failure: {ex2}", false);
                        Log.w43Z(ex);
                    }
                }
                else // App is null, just log the exception
                {
                    Log.w43Z(ex);
                }
            }
        }
        #endregion
    }
}
