using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using JPE0;
using NLog;
using Q5y;
using qH;
using rPDs;
using BriroTix;
using BriroTix.DataUnits;
using WPNp;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using sP3p;
using Control = System.Windows.Forms.Control;
using Keys = System.Windows.Forms.Keys;

namespace HotKeyHooks {
    public static class MouseHotKeyCore {
        private static readonly NPEL Log = new NPEL("2TQV1");
        private static Thread hookThread;
        /// <summary>
        /// Held in a static field so the delegate handed to XPfq stays referenced while the hook is
        /// installed.
        /// </summary>
        private static sP3p.aP3x.MPvt hookProc = HookCallback;
        private static IntPtr hookHandle = IntPtr.Zero;

        private static int hookThreadId;

        private static bool unloadRequested;

        /// <summary>
        /// Also true during startup, because the thread is alive before it records its id.
        /// </summary>
        public static bool IsLoaded() => (hookThread?.IsAlive ?? false) || hookThreadId > 0;

        public static void Load() {
            if (oE.fPF()) {
                Log.Info("Avoid loading mouse hotkeys in admin helper instance");
                return;
            }
            if (pPDA.wPVB()) {
                Log.Info("Loading mouse hotkeys is blocked because game mode detected");
                return;
            }

            // hookThread is cleared only when the hook thread ends, so this blocks starting a
            // second thread.
            if (hookThread != null) {
                Log.Info("No load needed or already starting thread to load hotkey");
                return;
            }

            if (!HasMouseHotKeys()) {
                Log.Info("No mouse hotkeys found");
                return;
            }

            Log.Info("Loading mouse hotkeys");
            unloadRequested = false;
            hookThread = new Thread(RunHookThread);
            hookThread.Start();
        }

        public static void RunHookThread() {
            Log.Info("Mouse hotkey thread started");
            // The id is recorded so Unload can post message 18 to this thread; the hook is set and
            // removed on this same thread.
            hookHandle = aP3x.XPfq(14, hookProc, aP3x.wPfS(IntPtr.Zero), 0);
            hookThreadId = aP3x.EP31();
            while (!oE.jPE()) {
                // A non-positive result ends the loop, as does message 18 posted by Unload.
                if (aP3x.wP33(out var msg, IntPtr.Zero, 0, 0) <= 0) break;
                if (msg.IPLQ == 18) {
                    Log.Info("Got message to exit hotkey thread");
                    break;
                }
            }

            var res = aP3x.yPfU(hookHandle);
            Log.Info($"Hotkey thread stopped, unhook result: {res}");
            hookThreadId = 0;
            hookThread = null;
        }

        public static void Unload() {
            // Stays zero until the hook thread has recorded its id.
            var thread = hookThread;
            if (hookThreadId == 0 && thread != null)
                SpinWait.SpinUntil(() => hookThreadId != 0 || !thread.IsAlive);
            if (hookThreadId == 0) {
                Log.Info("Already unloaded");
                return;
            }

            // Reset only by Load, so at most one exit message is posted per load.
            if (unloadRequested) {
                Log.Info("Already unload requested");
                return;
            }

            unloadRequested = true;
            if (!aP3x.bPfK((uint) hookThreadId, 18, UIntPtr.Zero, IntPtr.Zero))
                Log.NPEr("Post thread message failed");
        }

        public static bool HasMouseHotKeys() {
            return Settings.KV2().HotKeys.OpacityMouseScrollHotKey != null;
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
            // Negative codes are passed to gPfG without being inspected.
            if (nCode < 0)
                return aP3x.gPfG(hookHandle, nCode, wParam, lParam);
            // Settings are reread on every event, so a cleared hotkey is ignored without reloading
            // the hook.
            if (HandleHotKey(wParam, lParam, Settings.KV2().HotKeys.OpacityMouseScrollHotKey, pPDA.GPc1))
                return (IntPtr) 1;
            return aP3x.gPfG(hookHandle, nCode, wParam, lParam);
        }

        private static bool HandleHotKey(IntPtr wParam, IntPtr lParam, MouseHotKey hotKeyA, Func<MouseHotKey, bool, bool> func) {
            if (hotKeyA == null)
                return false;
            bool isDown;
            // Only wheel hotkeys are handled; any other key returns false, and gPfG is then called
            // as for an unhandled event.
            if (hotKeyA.Key == SuccinctMouseHookMsg.WM_MOUSEWHEEL) {
                if (wParam.ToInt32() != 522)
                    return false;
                var hookStruct = (aP3x.APvp) Marshal.PtrToStructure(lParam, typeof(aP3x.APvp));
                // The short cast keeps the sign of the high word: 0x0078 gives 120 (true), and
                // 0xFF88 gives -120 (false).
                int delta = (short) (hookStruct.IPv7 >> 16);
                isDown = delta > 0;
            } else {
                return false;
            }

            // Modifiers must match exactly, so Ctrl+Shift configured with Ctrl+Shift+Alt held does
            // not fire. With none configured, any modifiers pass.
            if (hotKeyA.Modifiers != 0) {
                ModifierKeys mKeyActual = 0;
                if ((Control.ModifierKeys & Keys.Control) != 0)
                    mKeyActual |= ModifierKeys.Control;
                if ((Control.ModifierKeys & Keys.Alt) != 0)
                    mKeyActual |= ModifierKeys.Alt;
                if ((Control.ModifierKeys & Keys.Shift) != 0)
                    mKeyActual |= ModifierKeys.Shift;
                if (hotKeyA.Modifiers != mKeyActual)
                    return false;
            }

            // prevent app crash if exception occurs and app is busy
            try {
                // A handler exception is kept inside the hook callback. It is logged, reported
                // later at ApplicationIdle priority, and the event goes on to gPfG as if
                // unhandled.
                return func(hotKeyA, isDown);
            } catch (Exception e) {
                var exception = e;
                Log.NPEr($"There was a fatal error by the mouse hotkey handler. Exception: {exception}");
                v5i.V5j(() => {
                    oE.gP3()?.nN(exception);
                }, "XVK9N", false, DispatcherPriority.ApplicationIdle);
                return false;
            }
        }
    }
}
