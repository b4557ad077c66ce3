using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using B4WF;
using S3;
using BriroTix;
using BriroTix.DataUnits;
using x4Aw;
using y4eq;

namespace j89;

/// <summary>
///     Manages a thread for mouse hotkeys
/// </summary>
public static class V81
{
    /// <summary>
    ///     The logger
    /// </summary>
    private static readonly R4AV Logger = new("2TQV1");

    /// <summary>
    ///     A reference to the hotkey thread
    /// </summary>
    private static Thread hotkeyThread;

    /// <summary>
    ///     The low-level mouse hook procedure
    /// </summary>
    private static a4WH.W4pd hookProc = new a4WH.W4pd(MouseHookCallback);

    /// <summary>
    ///     Windows HHOOK handle to the low-level hook
    /// </summary>
    private static nint hookHandle = IntPtr.Zero;

    /// <summary>
    ///     Our actual thread id
    /// </summary>
    private static int threadId;

    /// <summary>
    ///     Whether to request an unload
    /// </summary>
    private static bool unloadRequested;

    /// <summary>
    ///     Gets whether the module is loaded
    /// </summary>
    /// <returns>Module is loaded</returns>
    public static bool U8F()
    {
        // Reports loaded from thread start until I8M clears its state. IsAlive covers the gap
        // before threadId is assigned.
        return (hotkeyThread?.IsAlive ?? false) || threadId > 0;
    }

    /// <summary>
    ///     Loads the module
    /// </summary>
    public static void B86()
    {
        if (YA.x4s())
        {
            Logger.Info("Avoid loading mouse hotkeys in admin helper instance");
            return;
        }

        if (d4ee.m4qB())
        {
            Logger.Info("Loading mouse hotkeys is blocked because game mode detected");
            return;
        }

        // hotkeyThread is cleared only at the end of I8M, so a load while the old thread is still
        // shutting down is refused rather than starting a second hook.
        if (hotkeyThread != null)
        {
            Logger.Info("No load needed or already starting thread to load hotkey");
            return;
        }

        if (!a8L())
        {
            Logger.Info("No mouse hotkeys found");
            return;
        }

        Logger.Info("Loading mouse hotkeys");
        // Reset here so an unload request from the previous run does not block unloading this one.
        unloadRequested = false;
        hotkeyThread = new Thread(I8M);
        hotkeyThread.Start();
    }

    /// <summary>
    ///     Hotkey thread method
    /// </summary>
    public static void I8M()
    {
        Logger.Info("Mouse hotkey thread started");

        // The id is stored so m8U can post the exit message to this exact thread.
        threadId = a4WH.S4at();
        // The hook belongs to this thread, and the loop below keeps the thread pumping messages so
        // hook callbacks keep arriving. hookProc is held in a static field so the delegate handed
        // to native code stays referenced.
        hookHandle = a4WH.u4S2(14, hookProc, a4WH.I4S5(IntPtr.Zero), 0u);
        while (!YA.v4A())
        {
            // A result of zero or less ends the loop, as does the exit message.
            if (a4WH.L4Wu(out var msg, IntPtr.Zero, 0u, 0u) <= 0) break;
            // Message 18 is what m8U posts; any other message just keeps the loop going.
            if (msg.h45A != 18u) continue;
            Logger.Info("Got message to exit hotkey thread");
            break;
        }

        // Unhooking happens before threadId and hotkeyThread are cleared, so U8F reports loaded
        // until the hook is gone.
        var unhooked = a4WH.W4SZ(hookHandle);
        Logger.Info($"Hotkey thread stopped, unhook result: {unhooked}");
        threadId = 0;
        hotkeyThread = null;
    }

    /// <summary>
    ///     Unloads the module
    /// </summary>
    public static void m8U()
    {
        // Zero means the thread has not recorded its id yet or has already stopped; either way
        // there is no thread to post to.
        if (threadId == 0)
        {
            Logger.Info("Already unloaded");
            return;
        }

        if (unloadRequested)
        {
            Logger.Info("Already unload requested");
            return;
        }

        // Set before posting so a second call while the thread winds down posts nothing more.
        unloadRequested = true;
        if (!a4WH.u4S0((uint)threadId, 18u, UIntPtr.Zero, IntPtr.Zero)) Logger.r43X("Post thread message failed", false);
    }

    /// <summary>
    ///     A static method that returns a boolean value indicating whether the OpacityMouseScrollHotKey is not null.
    /// </summary>
    /// <returns>
    ///     A boolean value indicating whether the OpacityMouseScrollHotKey is not null.
    /// </returns>
    public static bool a8L()
    {
        return Settings.mqb().HotKeys.OpacityMouseScrollHotKey != null;
    }

    /// <summary>
    ///     A static function that is used to handle mouse hooks.
    /// </summary>
    /// <param name="nCode">The nCode.</param>
    /// <param name="wParam">The wParam.</param>
    /// <param name="lParam">The lParam.</param>
    /// <returns>A nint value representing the result of the hook.</returns>
    private static nint MouseHookCallback(int nCode, nint wParam, nint lParam)
    {
        // Negative codes must be passed on untouched.
        if (nCode < 0)
            return a4WH.F4SO(hookHandle, nCode, wParam, lParam);

        // Returning 1 swallows the wheel event so the window under the cursor does not scroll as
        // well; otherwise the event goes on to the next hook.
        return HandleHotkeyHook(wParam, lParam, Settings.mqb().HotKeys.OpacityMouseScrollHotKey, d4ee.B4q7)
            ? (nint)1
            : a4WH.F4SO(hookHandle, nCode, wParam, lParam);
    }

    /// <summary>
    ///     Handled a hotkey hook
    /// </summary>
    /// <param name="wParam">Hook wparam</param>
    /// <param name="lParam">Hook lparam</param>
    /// <param name="hotKey">The configured mouse hotkey</param>
    /// <param name="callback">Handler invoked with the hotkey and the wheel direction</param>
    private static bool HandleHotkeyHook(IntPtr wParam, nint lParam, MouseHotKey hotKey, Func<MouseHotKey, bool, bool> callback)
    {
        if (hotKey == null) return false;
        bool isWheelUp;
        if (hotKey.Key == MouseHotKeyId.Wheel)
        {
            // Any message other than 522 passes through, so only wheel events reach the handler.
            if (wParam.ToInt32() != 522) return false;

            var mslLowLevelHookStruct = (a4WH.m4pF)Marshal.PtrToStructure(lParam, typeof(a4WH.m4pF));
            // The wheel delta is the signed high word of P4pf: 0x00780000 gives 120 (up),
            // 0xFF880000 gives -120 (down).
            isWheelUp = (short)(mslLowLevelHookStruct.P4pf >> 16) > 0;
        }
        else
        {
            return false;
        }

        // A hotkey without modifiers fires on every wheel event whatever keys are held. With
        // modifiers the held set must match exactly: Ctrl+Shift does not match a Ctrl hotkey.
        if (hotKey.Modifiers != ModifierKeys.None)
        {
            var modifierKeys = ModifierKeys.None;
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
                modifierKeys |= ModifierKeys.Control;
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) != 0)
                modifierKeys |= ModifierKeys.Alt;
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0)
                modifierKeys |= ModifierKeys.Shift;
            if (hotKey.Modifiers != modifierKeys)
                return false;
        }

        try
        {
            // An exception must not escape the hook callback. It is logged, reported on the UI
            // dispatcher at idle priority, and the event is passed through.
            return callback.Invoke(hotKey, isWheelUp);
        }
        catch (Exception ex)
        {
            Logger.r43X($"There was a fatal error by the mouse hotkey handler. Exception: {ex}", false);
            OBS.cBa.xBP(delegate { YA.J4W()?.co(ex); }, "XVK9N", false, DispatcherPriority.ApplicationIdle);
            return false;
        }
    }
}
