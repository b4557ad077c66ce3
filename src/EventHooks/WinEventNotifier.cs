/*
 * Routes window system events to registered callbacks. Each WinEventNotifier covers one range of
 * event types and keeps its hook installed only while it has at least one callback, registering on
 * the first and unregistering after the last. All instances share one static handler delegate. The
 * hook handle returned at registration is the key into a static dictionary, which HandleWinEvent
 * uses to find the notifier and pass it the window handle. Registration and unregistration both
 * run through ActionQueue.QueueManager.EnsureRunInUiThread at ApplicationIdle priority.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using AppCore;
using Logging;
using Platform;
using ActionQueue;

namespace EventHooks
{
    /// <summary>
    /// A class for getting notified when a window system event occurs.
    /// </summary>
    public class WinEventNotifier
    {
        /// <summary>
        /// Which system event to get notifications about
        /// </summary>
        private readonly Interop2.NativeMethods.WinEventType EventMinimum;

        /// <summary>
        /// Which system event to get notifications about
        /// </summary>
        private readonly Interop2.NativeMethods.WinEventType EventMaximum;

        /// <summary>
        /// The ID of the event subscription
        /// </summary>
        IntPtr EventId = IntPtr.Zero;

        /// <summary>
        /// The logger for this class
        /// </summary>
        private AppLogger Logger = new AppLogger("8RLFJ");

        /// <summary>
        /// Called whenever the event happens
        /// </summary>
        readonly Interop2.NativeMethods.WinEventProc Del = SharedHookHolder.SharedHookProc ?? (SharedHookHolder.SharedHookProc = new Interop2.NativeMethods.WinEventProc(HandleWinEvent));

        /// <summary>
        /// A list of all the actions to trigger whenever the event occurs
        /// </summary>
        private List<Action<IntPtr>> CallbackActions = new List<Action<IntPtr>>();

        /// <summary>
        /// Constructor
        /// </summary>
        public WinEventNotifier(Interop2.NativeMethods.WinEventType eventMinimum, Interop2.NativeMethods.WinEventType? eventMaximum = null)
        {
            EventMinimum = eventMinimum;
            // With no maximum given, the range covers only the single event type eventMinimum.
            EventMaximum = eventMaximum ?? eventMinimum;
        }

        /// <summary>
        /// Adds the callback action to the list of actions to trigger whenever the event occurs
        /// </summary>
        public void AddCallback(Action<IntPtr> action)
        {
            // A delegate already in the list is ignored, compared by delegate equality (same
            // target and method), so a callback runs at most once per event.
            if (CallbackActions.Contains(action))
                return;
            CallbackActions.Add(action);

            // register the event hook if this is the first action
            if (CallbackActions.Count == 1)
                RegisterHook();
        }

        /// <summary>
        /// Removes the callback action from the list of actions to trigger whenever the event occurs
        /// </summary>
        public void RemoveCallback(Action<IntPtr> action)
        {
            // Removing a delegate that was never added does nothing and never unhooks.
            if (!CallbackActions.Contains(action))
                return;          
            CallbackActions.Remove(action);
            
            // unregister the event hook if there are no more actions
            if (CallbackActions.Count == 0)
                UnregisterHook();
        }

        /// <summary>
        /// Triggers all the event callbak action in the list
        /// </summary>
        /// <param name="hwnd">The window the event refers to</param>
        private void InvokeCallbacks(IntPtr hwnd)
        {
            // Callbacks run synchronously in the order they were added. The list is enumerated
            // directly, so a callback must not add or remove callbacks on this notifier while it
            // runs.
            foreach (var action in CallbackActions)
                action(hwnd);
        }

        /// <summary>
        /// Registers the event hook
        /// </summary>
        private void RegisterHook()
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() => 
            {
                // EventId and the dictionary entry are both set inside this action, not directly
                // in AddCallback.
                EventId = WindowNative.CombineRectangles(EventMinimum, EventMaximum, Del);
                // A zero handle means CombineRectangles failed. The error is logged without a user
                // notification, no dictionary entry is made, and an exception naming both event
                // types is thrown.
                if (EventId == IntPtr.Zero)
                {
                    Logger.ErrorAndNotify("Failed to register event", false);
                    throw new Exception("Failed to register event " + EventMinimum.ToString() + ", " + EventMaximum.ToString());
                }
                Logger.DebugMessage($"Event hook: {EventId}");
                // HandleWinEvent drops every event whose hook handle has no entry, so the entry
                // must be added before callbacks can run.
                dicionary[EventId] = this;
            }, "IZC9H", true, DispatcherPriority.ApplicationIdle);
        }
        
        /// <summary>
        /// Unregisters the event hook
        /// </summary>
        private void UnregisterHook()
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() => 
            {
                // UnhookWinEvent receives the current hook handle, and a result of 0 is treated as failure.
                // On failure the dictionary entry and EventId are kept and an exception is thrown.
                int ok = Interop2.NativeMethods.UnhookWinEvent(EventId);
                Logger.DebugMessage($"Event unhook: {ok}");
                if (ok == 0)
                {
                    Logger.ErrorAndNotify("Failed to unregister event", false);
                    throw new Exception("Failed to unregister event " + EventMinimum.ToString() + ", " + EventMaximum.ToString());
                }
                // The entry is removed under the old handle before EventId is reset to zero, so a
                // later first callback registers a fresh hook.
                dicionary.Remove(EventId);
                EventId = IntPtr.Zero;
            }, "Z5L23", true, DispatcherPriority.ApplicationIdle);
        }
        /// <summary>
        /// Holds the one delegate shared by every notifier. The Del field initializer creates it on
        /// the first construction and reuses it afterwards, so it stays referenced from a static
        /// field for the life of the process.
        /// </summary>
        private static class SharedHookHolder
        {
            public static Interop2.NativeMethods.WinEventProc SharedHookProc;
        }

        /// <summary>
        /// Called by Windows when the event occurs
        /// </summary>
        private static void HandleWinEvent(IntPtr eventHook, int evt, IntPtr hwnd, int idObject, int idChild, int dwEventThread, int dwmsEventTime)
        {
            // Only handle events that refer to the window itself
            if (idObject != 0)
                return;

            // Skip events while the application is shutting down
            if (ShellApplication.IsExiting())
                return;

            // Find the event notifier based on the event hook and trigger the callback actions
            if (!dicionary.TryGetValue(eventHook, out var notifier))
            {
                // An event whose hook handle has no entry is logged through NLog and dropped
                // without invoking anything.
                NLog.LogManager.GetCurrentClassLogger().Error($"Failed to get notifier for event hook {eventHook}");
                return;
            }
            notifier.InvokeCallbacks(hwnd);
        }
        /// <summary>
        /// Maps each registered hook handle to its notifier. It is written in RegisterHook and
        /// UnregisterHook and read by HandleWinEvent.
        /// </summary>
        static Dictionary<IntPtr, WinEventNotifier> dicionary = new();
    }
}
