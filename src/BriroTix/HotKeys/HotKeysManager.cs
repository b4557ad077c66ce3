using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Unclassified.TxLib;
using BriroTix.DataUnits;
using BriroTix.UI.Settings.Controls.HotKeyControl;
using Logging;
namespace BriroTix.HotKeys
{
    public class HotKeysManager
    {
        /// <summary>
        /// True between a completed LoadHotKeys and the next UnloadHotKeys; this is what stops
        /// double registration and needless unloads.
        /// </summary>
        private static bool hotKeysLoaded;
        /// <summary>
        /// Never shown; it exists only to own the handle that receives hotkey messages.
        /// </summary>
        private static Window hiddenWindow;
        private static IntPtr hiddenWindowHandle;
        private static readonly AppLogger Log = new AppLogger("G4TFO");

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Must run before LoadHotKeys. The hotkeys are registered against the hidden window's
        /// handle, so presses arrive only through the hook added here.
        /// </summary>
        public static void Init()
        {
            Log.Info("Init hotkeys manager");
            hiddenWindow = new Window
            {
                Title = "_BRIROTIX_INTERNAL_UI_"
            };
            // EnsureHandle creates the native window without showing it, which is all
            // RegisterHotKey and the hook need.
            hiddenWindowHandle = new WindowInteropHelper(hiddenWindow).EnsureHandle();
            // The hook must be attached before any registration, or presses arriving in between
            // would go unhandled.
            HwndSource.FromHwnd(hiddenWindowHandle)?.AddHook(WndProc);
            Log.Info("Loading hotkeys");
            LoadHotKeys();
        }

        /// <summary>
        /// A null key means the action is unbound and is skipped silently.
        /// </summary>
        private static void RegisterActionHotKey(HotKeyAction action, HotKey hotKey, bool showError)
        {
            if (hotKey == null)
                return;
            // Fails when the combination is already held, for example by another program. The
            // error is shown only when showError is set; otherwise the failure is silent.
            if (!RegisterHotKey(hiddenWindowHandle, (int)action, (uint)hotKey.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(hotKey.Key)))
            {
                if (showError)
                    AppCore.ShellApplication.GetNotifier().ShowError(string.Format("{0} {1}. {2}", Tx.T("Failed to register hot-key"), hotKey, Tx.T("This hot-key may be in use by another program")));
            }
        }

        /// <summary>
        /// Checks only against this app's own settings, not other programs. A key equal to the
        /// action's own current binding counts as free, and a null key is always free.
        /// </summary>
        public static bool IsHotKeyFreeForAction(HotKeyAction action, HotKey hotKey)
        {
            if (hotKey == null)
                return true;
            if (action != HotKeyAction.SetTop && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetTop))
                return false;
            if (action != HotKeyAction.Opacity && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetOpacity))
                return false;
            if (action != HotKeyAction.ToggleAnchorsHide && hotKey.Equals(Settings.Instance.HotKeys.ToggleAnchorsHide))
                return false;
            if (action != HotKeyAction.Anchor && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetAnchor))
                return false;
            if (action != HotKeyAction.ClickThrough && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetClickThrough))
                return false;
            if (action != HotKeyAction.AllTransWinsClickThrough && hotKey.Equals(Settings.Instance.HotKeys.AllTransWinsSetClickThrough))
                return false;
            if (action != HotKeyAction.Shrink && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinShrink))
                return false;
            if (action != HotKeyAction.ShrinkLeaveCursor && hotKey.Equals(Settings.Instance.HotKeys.ActiveShrinkMouseInteract))
                return false;
            if (action != HotKeyAction.CropInteractive && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinCrop))
                return false;
            if (action != HotKeyAction.AllWinsShrink && hotKey.Equals(Settings.Instance.HotKeys.AllWinsShrink))
                return false;
            if (action != HotKeyAction.Glass && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetGlass))
                return false;
            if (action != HotKeyAction.Dark && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetDark))
                return false;
            if (action != HotKeyAction.AllWinsDisableClickThrough && hotKey.Equals(Settings.Instance.HotKeys.AllWinsDisableClickThrough))
                return false;
            if (action != HotKeyAction.AllWinsDisableSetTop && hotKey.Equals(Settings.Instance.HotKeys.AllWinsDisableSetTop))
                return false;
            if (action != HotKeyAction.AllWinsDisableShrink && hotKey.Equals(Settings.Instance.HotKeys.AllWinsDisableShrink))
                return false;
            if (action != HotKeyAction.AllWinsMinimizeShrinkWins && hotKey.Equals(Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins))
                return false;
            if (action != HotKeyAction.AllWinsMinimize && hotKey.Equals(Settings.Instance.HotKeys.AllWinsMinimize))
                return false;
            if (action != HotKeyAction.EnableDisableToolbar && hotKey.Equals(Settings.Instance.HotKeys.EnableDisableToolbar))
                return false;
            return true;
        }

        /// <summary>
        /// Unlike IsHotKeyFreeForAction, this asks the OS, so it catches keys held by other
        /// programs. On failure the control is turned red and false is returned; a missing control
        /// or key counts as available.
        /// </summary>
        public static bool CheckHotKeyAvailable(HotKeyEditControl hotKeyEditControl)
        {
            if (hotKeyEditControl?.HotKey == null)
                return true;
            if (IsHotKeyAvailable(hotKeyEditControl.HotKey))
                return true;
            // HOTKEY fills the placeholder in the translated message.
            AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("The current hotkey is not available because another software uses it",
                new Dictionary<string, string>
                {
                    { "HOTKEY", hotKeyEditControl.HotKey.ToString() }
                }));
            hotKeyEditControl.Foreground = Brushes.Red;
            return false;
        }

        /// <summary>
        /// Asks before taking a key away from actionId. Actions in excludedActions return true with
        /// no dialog and without running unloadAction, so their binding is left as it is. On
        /// decline, the edit control gets savedHotKey back and false is returned. On accept,
        /// unloadAction clears the other action's setting; nothing here re-registers keys.
        /// </summary>
        private static async Task<bool> ConfirmReassignAsync(IntPtr parentHwnd, HotKeyEditControl hotKeyEditControl, HotKeyAction actionId, string actionDescription, HotKey savedHotKey,
            Action unloadAction, HashSet<HotKeyAction> excludedActions)
        {
            if (excludedActions.Contains(actionId))
                return true;
            var popup = new ConfirmDialogs.ConfirmDialog
            {
                Message =
                {
                    Text = Tx.T("_ADVANCED_HOTKEY_USED_CONTINUE_MESSAGE_",
                        new Dictionary<string, string>
                        {
                            { "ACTION_DESCRIPTION", Tx.T(actionDescription) }
                        })
                }
            };
            // These calls on parentHwnd surround the awaited popup; keep them paired so the later
            // ones run only after the popup closes.
            Interop2.NativeMethods.EnableWindow(parentHwnd, false);
            await Wpf.Helpers.WpfHelpers.ShowPopupAsync(popup);
            Interop2.NativeMethods.EnableWindow(parentHwnd, true);
            Interop2.NativeMethods.SetForegroundWindow(parentHwnd);
            if (!popup.IsConfirmed())
            {
                hotKeyEditControl.HotKey = savedHotKey;
                return false;
            }
            unloadAction();
            return true;
        }

        /// <summary>
        /// Only the first action found with the same key is handled, and the method returns its
        /// answer. Any later action holding the same key is not checked in this call. A null key,
        /// or a key matching only actionId's own binding, resolves to true.
        /// </summary>
        public static async Task<bool> ResolveHotKeyConflictAsync(IntPtr parentHwnd, HotKeyEditControl hotKeyEditControl, HotKeyAction actionId, HotKey savedHotKey, HashSet<HotKeyAction> actionsWithUnloadDialog)
        {
            var hotKey = hotKeyEditControl.HotKey;
            if (hotKey == null)
                return true;
            // Each description is passed to Tx.T as a text key, so it must match the dictionary
            // entry exactly, including the leading space of the AllWinsShrink entry.
            if (actionId != HotKeyAction.SetTop && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetTop))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.SetTop, "Set window on top", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinSetTop = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.Anchor && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetAnchor))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.Anchor, "Toggle window anchor", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinSetAnchor = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.Opacity && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetOpacity))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.Opacity, "Set window opacity", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinSetOpacity = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.ToggleAnchorsHide && hotKey.Equals(Settings.Instance.HotKeys.ToggleAnchorsHide))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.ToggleAnchorsHide, "Hide_Unhide anchors", savedHotKey,
                    () => { Settings.Instance.HotKeys.ToggleAnchorsHide = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.ClickThrough && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetClickThrough))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.ClickThrough,
                    "Set Click-Through mode for the currently active window", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinSetClickThrough = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllTransWinsClickThrough && hotKey.Equals(Settings.Instance.HotKeys.AllTransWinsSetClickThrough))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllTransWinsClickThrough,
                    "Enable Click-Through mode for the all transparent windows", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllTransWinsSetClickThrough = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.Shrink && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinShrink))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.Shrink, "Shrink window", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinShrink = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.ShrinkLeaveCursor && hotKey.Equals(Settings.Instance.HotKeys.ActiveShrinkMouseInteract))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.ShrinkLeaveCursor,
                    "Shrink feature _ Enable or disable mouse interact mode", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveShrinkMouseInteract = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.CropInteractive && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinCrop))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.CropInteractive,
                    "Choose the crop region in picture-in-picture mode or directly in the window", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinCrop = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllWinsShrink && hotKey.Equals(Settings.Instance.HotKeys.AllWinsShrink))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllWinsShrink, " Shrink all non minimized windows", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllWinsShrink = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.Glass && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetGlass))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.Glass,
                    "Enable Glass (Smart Transparency) mode for the currently active window", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinSetGlass = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.Dark && hotKey.Equals(Settings.Instance.HotKeys.ActiveWinSetDark))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.Dark, "Set window dark", savedHotKey,
                    () => { Settings.Instance.HotKeys.ActiveWinSetDark = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllWinsDisableClickThrough && hotKey.Equals(Settings.Instance.HotKeys.AllWinsDisableClickThrough))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllWinsDisableClickThrough,
                    "Disable Click-Through mode for all windows", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllWinsDisableClickThrough = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllWinsDisableSetTop && hotKey.Equals(Settings.Instance.HotKeys.AllWinsDisableSetTop))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllWinsDisableSetTop, "Disable Set-Top mode for all windows", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllWinsDisableSetTop = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllWinsDisableShrink && hotKey.Equals(Settings.Instance.HotKeys.AllWinsDisableShrink))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllWinsDisableShrink, "Disable Shrink mode for all windows", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllWinsDisableShrink = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllWinsMinimizeShrinkWins && hotKey.Equals(Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllWinsMinimizeShrinkWins,
                    "Minimize all shrunk windows to the taskbar", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.AllWinsMinimize && hotKey.Equals(Settings.Instance.HotKeys.AllWinsMinimize))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.AllWinsMinimize, "Minimize all windows", savedHotKey,
                    () => { Settings.Instance.HotKeys.AllWinsMinimize = null; }, actionsWithUnloadDialog);
            if (actionId != HotKeyAction.EnableDisableToolbar && hotKey.Equals(Settings.Instance.HotKeys.EnableDisableToolbar))
                return await ConfirmReassignAsync(parentHwnd, hotKeyEditControl, HotKeyAction.EnableDisableToolbar,
                    "Temporary enable or disable toolbar menu", savedHotKey,
                    () => { Settings.Instance.HotKeys.EnableDisableToolbar = null; }, actionsWithUnloadDialog);
            return true;
        }

        /// <summary>
        /// Guards run in order: helper instance, game mode, then already loaded. The first two
        /// return without touching hotKeysLoaded.
        /// </summary>
        public static void LoadHotKeys(bool showErrors = true)
        {
            if (AppCore.ShellApplication.HasIpcClient())
            {
                Log.Info("Avoid loading hotkeys in admin helper instance");
                return;
            }
            if (WindowManagement.WindowManager.IsGameMode())
            {
                Log.Info("Loading hotkeys is blocked because game mode detected");
                return;
            }
            if (hotKeysLoaded)
            {
                Log.Info("No load needed");
                return;
            }
            // A failed registration does not stop the others, and hotKeysLoaded is still set
            // afterwards. A failed key is only retried after UnloadHotKeys followed by another
            // load.
            Log.Info("Loading hotkeys");
            RegisterActionHotKey(HotKeyAction.SetTop, Settings.Instance.HotKeys.ActiveWinSetTop, showErrors);
            RegisterActionHotKey(HotKeyAction.Anchor, Settings.Instance.HotKeys.ActiveWinSetAnchor, showErrors);
            RegisterActionHotKey(HotKeyAction.Opacity, Settings.Instance.HotKeys.ActiveWinSetOpacity, showErrors);
            RegisterActionHotKey(HotKeyAction.ToggleAnchorsHide, Settings.Instance.HotKeys.ToggleAnchorsHide, showErrors);
            RegisterActionHotKey(HotKeyAction.ClickThrough, Settings.Instance.HotKeys.ActiveWinSetClickThrough, showErrors);
            RegisterActionHotKey(HotKeyAction.AllTransWinsClickThrough, Settings.Instance.HotKeys.AllTransWinsSetClickThrough, showErrors);
            RegisterActionHotKey(HotKeyAction.Shrink, Settings.Instance.HotKeys.ActiveWinShrink, showErrors);
            RegisterActionHotKey(HotKeyAction.CropInteractive, Settings.Instance.HotKeys.ActiveWinCrop, showErrors);
            RegisterActionHotKey(HotKeyAction.ShrinkLeaveCursor, Settings.Instance.HotKeys.ActiveShrinkMouseInteract, showErrors);
            RegisterActionHotKey(HotKeyAction.AllWinsShrink, Settings.Instance.HotKeys.AllWinsShrink, showErrors);
            RegisterActionHotKey(HotKeyAction.Glass, Settings.Instance.HotKeys.ActiveWinSetGlass, showErrors);
            RegisterActionHotKey(HotKeyAction.Dark, Settings.Instance.HotKeys.ActiveWinSetDark, showErrors);
            RegisterActionHotKey(HotKeyAction.AllWinsDisableClickThrough, Settings.Instance.HotKeys.AllWinsDisableClickThrough, showErrors);
            RegisterActionHotKey(HotKeyAction.AllWinsDisableSetTop, Settings.Instance.HotKeys.AllWinsDisableSetTop, showErrors);
            RegisterActionHotKey(HotKeyAction.AllWinsDisableShrink, Settings.Instance.HotKeys.AllWinsDisableShrink, showErrors);
            RegisterActionHotKey(HotKeyAction.AllWinsMinimizeShrinkWins, Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins, showErrors);
            RegisterActionHotKey(HotKeyAction.AllWinsMinimize, Settings.Instance.HotKeys.AllWinsMinimize, showErrors);
            RegisterActionHotKey(HotKeyAction.EnableDisableToolbar, Settings.Instance.HotKeys.EnableDisableToolbar, showErrors);
            // Queued at ApplicationIdle, so it runs after pending dispatcher work instead of
            // inside this call.
            ActionQueue.QueueManager.EnsureRunInUiThread(() => { BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup().UpdateTooltips(); }, "T2P5Q", false, DispatcherPriority.ApplicationIdle);
            hotKeysLoaded = true;
        }

        /// <summary>
        /// Every id is unregistered, whether or not its registration succeeded. The call just
        /// returns false for an id that is not registered, and that result is ignored.
        /// </summary>
        public static void UnloadHotKeys()
        {
            // In the helper instance this returns without clearing hotKeysLoaded.
            if (AppCore.ShellApplication.HasIpcClient())
            {
                Log.Info("Avoid hotkeys logic in admin helper instance");
                return;
            }
            if (!hotKeysLoaded)
            {
                Log.Info("No unload needed");
                return;
            }
            Log.Info("Unloading hotkeys");
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.SetTop);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.Anchor);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.ClickThrough);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllTransWinsClickThrough);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.Glass);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.Opacity);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.ToggleAnchorsHide);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.Dark);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.Shrink);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.CropInteractive);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.ShrinkLeaveCursor);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllWinsShrink);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllWinsDisableClickThrough);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllWinsDisableSetTop);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllWinsDisableShrink);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllWinsMinimizeShrinkWins);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.AllWinsMinimize);
            UnregisterHotKey(hiddenWindowHandle, (int)HotKeyAction.EnableDisableToolbar);
            hotKeysLoaded = false;
        }

        /// <summary>
        /// Probes the OS by registering the key under id 0, which no HotKeyAction uses, then
        /// releasing it at once. Our own registrations are dropped first so that a key this app
        /// already holds is not reported as taken by another program. They are reloaded with
        /// showErrors false, so the probe never shows registration-failure popups. hotKey must not
        /// be null.
        /// </summary>
        public static bool IsHotKeyAvailable(HotKey hotKey)
        {
            var wasLoaded = hotKeysLoaded;
            if (hotKeysLoaded)
                UnloadHotKeys();
            var registered = RegisterHotKey(hiddenWindowHandle, 0, (uint)hotKey.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(hotKey.Key));
            if (registered)
                UnregisterHotKey(hiddenWindowHandle, 0);
            // Restores the previous state only if keys were loaded before the probe. The reload
            // runs the same guards as a normal load.
            if (wasLoaded)
                LoadHotKeys(false);
            return registered;
        }

        /// <summary>
        /// handled is never set, so every message, including the ones acted on here, still reaches
        /// WPF's default processing.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any other message passes through untouched with a zero result.
            if (msg != 786)
                return IntPtr.Zero;
            // wParam carries the id given to RegisterHotKey. Id 0 from the availability probe and
            // any unknown id fall through the switch with no action.
            switch ((HotKeyAction)(int)wParam.ToInt64())
            {
                case HotKeyAction.SetTop:
                    WindowManagement.WindowManager.ToggleActiveBriroTix();
                    break;
                case HotKeyAction.Anchor:
                    WindowManagement.WindowManager.ToggleActiveWindowAnchor();
                    break;
                case HotKeyAction.ClickThrough:
                    WindowManagement.WindowManager.ApplyToActiveWindow();
                    break;
                case HotKeyAction.AllTransWinsClickThrough:
                    WindowManagement.WindowManager.EnableClickThroughAll();
                    break;
                case HotKeyAction.Glass:
                    WindowManagement.WindowManager.ToggleActiveWindowOpacity();
                    break;
                case HotKeyAction.Opacity:
                    WindowManagement.WindowManager.ToggleActiveWindowShrink();
                    break;
                case HotKeyAction.ToggleAnchorsHide:
                    WindowManagement.WindowManager.ToggleAnchorMode();
                    break;
                case HotKeyAction.Dark:
                    WindowManagement.WindowManager.ToggleActiveWindowLock();
                    break;
                case HotKeyAction.Shrink:
                    WindowManagement.WindowManager.DockActiveWindow();
                    break;
                case HotKeyAction.ShrinkLeaveCursor:
                    WindowManagement.WindowManager.ToggleForegroundTop();
                    break;
                case HotKeyAction.CropInteractive:
                    WindowManagement.WindowManager.ToggleForegroundLock();
                    break;
                case HotKeyAction.AllWinsShrink:
                    WindowManagement.WindowManager.EnableShrinkAll();
                    break;
                case HotKeyAction.AllWinsDisableClickThrough:
                    WindowManagement.WindowManager.DisableClickThroughAll();
                    break;
                case HotKeyAction.AllWinsDisableSetTop:
                    WindowManagement.WindowManager.UntopAllWindows();
                    break;
                case HotKeyAction.AllWinsDisableShrink:
                    WindowManagement.WindowManager.UnshrinkAllWindows();
                    break;
                case HotKeyAction.AllWinsMinimizeShrinkWins:
                    WindowManagement.WindowManager.MinimizeAllShrunkWindows();
                    break;
                case HotKeyAction.AllWinsMinimize:
                    WindowManagement.WindowManager.MinimizeAllWindows();
                    break;
                case HotKeyAction.EnableDisableToolbar:
                    WindowManagement.WindowManager.ToggleToolbar();
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Each value is the id passed to RegisterHotKey and read back from wParam in WndProc, so
        /// values must stay unique and nonzero; 0 is kept for the probe in IsHotKeyAvailable.
        /// Declaration order is not numeric order. A new action needs matching entries in
        /// IsHotKeyFreeForAction, ResolveHotKeyConflictAsync, LoadHotKeys, UnloadHotKeys and
        /// WndProc.
        /// </summary>
        public enum HotKeyAction
        {
            SetTop = 1,
            Anchor = 2,
            Opacity = 3,
            ToggleAnchorsHide = 4,
            Shrink = 7,
            ShrinkLeaveCursor = 9,
            CropInteractive = 18,
            AllWinsShrink = 8,
            Glass = 10,
            Dark = 11,
            ClickThrough = 5,
            AllTransWinsClickThrough = 6,
            AllWinsDisableClickThrough = 12,
            AllWinsDisableSetTop = 13,
            AllWinsDisableShrink = 14,
            AllWinsMinimizeShrinkWins = 15,
            AllWinsMinimize = 16,
            EnableDisableToolbar = 17
        }
    }
}
