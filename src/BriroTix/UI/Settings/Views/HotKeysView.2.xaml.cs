using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BriroTix.UI.Settings;
namespace BriroTix.UI.Settings.Views
{
    /// <summary>
    ///     Interaction logic for HotKeysView.xaml
    /// </summary>
    public partial class HotKeysView
    {
        private readonly Brush defaultForeground;
        private BriroTix.UI.Settings.SettingsWindow settingsWindow;

        /// <summary>
        /// Static, so it can be read without a reference to this page. Set to true whenever the
        /// hook is suspended for editing, and to false whenever the hook is restarted from this
        /// page.
        /// </summary>
        public static bool IsEditingHotKeys { get; private set; }

        /// <summary>
        ///     A lookup table to find which HotKey controls report the specified key combination
        /// </summary>
        private readonly Dictionary<string, List<BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl>> hotKeyLookup =
            new Dictionary<string, List<BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl>>();

        private static readonly BriroTix.Logging.Logger Log = new BriroTix.Logging.Logger("3S8J5");

        /// <summary>
        /// Builds the page in two passes. First every control gets its stored hotkey, then every
        /// control is scanned, so that any pair of matching combinations is already in the lookup
        /// table and shown in red.
        /// </summary>
        public HotKeysView()
        {
            InitializeComponent();

            // Taken before any collision scan can turn a control red, so it holds the theme
            // colour. The colour of this one control is used to restore every control on the page.
            defaultForeground = HotKeySetTopEditControl.Foreground;

            // Load HotKeys from Settings
            HotKeySetTopEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetTop;
            HotKeyDisableAllSetTopEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableSetTop;
            HotKeyOpacityEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetOpacity;
            HotKeyToggleAnchorsHideEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.ToggleAnchorsHide;
            HotKeyClickThroughEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetClickThrough;
            HotKeyClickThroughAllEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.AllTransWinsSetClickThrough;
            HotKeyDisableAllClickThroughEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableClickThrough;
            HotKeyShrinkEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinShrink;
            HotKeyShrinkAllEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.AllWinsShrink;
            HotKeyShrinkInteractEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.ActiveShrinkMouseInteract;
            HotKeyPipCropEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinCrop;
            HotKeyMinimizeAllShrinkEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.AllWinsMinimizeShrinkWins;
            HotKeyDisableAllShrinkEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableShrink;
            HotKeyGlassEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetGlass;
            HotKeySetDarkEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetDark;
            HotKeyAllWinsMinimizeEditControl.HotKey = global::BriroTix.Settings.GetInstance().HotKeys.AllWinsMinimize;
            EnableDisableToolbarEditControl.HotKey =
                global::BriroTix.Settings.GetInstance().HotKeys.EnableDisableToolbar;

            // Scan for colliding hotkeys
            _ = RefreshHotKeys(HotKeySetTopEditControl);
            _ = RefreshHotKeys(HotKeyDisableAllSetTopEditControl);
            _ = RefreshHotKeys(HotKeyOpacityEditControl);
            _ = RefreshHotKeys(HotKeyToggleAnchorsHideEditControl);
            _ = RefreshHotKeys(HotKeyClickThroughEditControl);
            _ = RefreshHotKeys(HotKeyClickThroughAllEditControl);
            _ = RefreshHotKeys(HotKeyDisableAllClickThroughEditControl);
            _ = RefreshHotKeys(HotKeyShrinkEditControl);
            _ = RefreshHotKeys(HotKeyShrinkAllEditControl);
            _ = RefreshHotKeys(HotKeyShrinkInteractEditControl);
            _ = RefreshHotKeys(HotKeyPipCropEditControl);
            _ = RefreshHotKeys(HotKeyMinimizeAllShrinkEditControl);
            _ = RefreshHotKeys(HotKeyDisableAllShrinkEditControl);
            _ = RefreshHotKeys(HotKeyGlassEditControl);
            _ = RefreshHotKeys(HotKeySetDarkEditControl);
            _ = RefreshHotKeys(HotKeyAllWinsMinimizeEditControl);
            _ = RefreshHotKeys(EnableDisableToolbarEditControl);


            // This runs after the scans, although each scan already suspends the hook. The flag is
            // raised here too, so the page opens with shortcut handling paused.
            BriroTix.Helpers.Hooking.HotKeyHook.Suspend();
            IsEditingHotKeys = true;
        }

        /// <summary>
        ///     Registers to window's activation, deactivation and closing events
        /// </summary>
        private void HotKeysView_Loaded(object sender, RoutedEventArgs e)
        {
            // The window is stored so that Unloaded can unsubscribe from the same instance.
            // Unloaded depends on this having run first.
            settingsWindow = BriroTix.UI.Settings.SettingsWindow.GetParentWindow(this);
            // Switching away from the settings window restarts the hook, so shortcuts work in
            // other applications. Coming back suspends it again, so keys pressed while editing are
            // not acted on.
            settingsWindow.Activated += MainWindowActivated;
            settingsWindow.Deactivated += MainWindowDeactivated;
            settingsWindow.Closing += ParentWindowClosing;
        }

        /// <summary>
        ///     Unregisters window closing and deactivation event
        ///     and restarts the hotkey hook
        /// </summary>
        private void HotKeysView_Unloaded(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before the restart, so it is already false when the hook runs
            // again.
            IsEditingHotKeys = false;
            BriroTix.Helpers.Hooking.HotKeyHook.Restart(true);

            // The handlers are static, so removing them matches the delegates added in Loaded.
            // Without this, a closed page would keep toggling the hook each time the window is
            // activated.
            settingsWindow.Activated -= MainWindowActivated;
            settingsWindow.Deactivated -= MainWindowDeactivated;
            settingsWindow.Closing -= ParentWindowClosing;
        }

        /// <summary>
        ///     Window closing event handler:
        ///     restarts the hotkey hook
        /// </summary>
        private static void ParentWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the window closes while this page is shown, the hook is restarted here.
            // Unloaded may not have run yet at that point.
            IsEditingHotKeys = false;
            BriroTix.Helpers.Hooking.HotKeyHook.Restart(true);
        }

        /// <summary>
        ///     Window deactivated event handler:
        ///     restarts the hotkey hook
        /// </summary>
        private static void MainWindowDeactivated(object sender, EventArgs e)
        {
            IsEditingHotKeys = false;
            BriroTix.Helpers.Hooking.HotKeyHook.Restart(true);
        }

        /// <summary>
        ///     Window activated event handler:
        ///     suspends the hotkey hook
        /// </summary>
        private static void MainWindowActivated(object sender, EventArgs e)
        {
            IsEditingHotKeys = true;
            BriroTix.Helpers.Hooking.HotKeyHook.Suspend();
        }

        /// <summary>
        ///     Marks hotkeys that have the same key combination as another hotkey
        /// </summary>
        /// <param name="currControl">Hotkey control to check colliding hotkeys on</param>
        /// <returns>
        ///     <c>true</c>, if no colliding hotkeys were found;
        ///     <c>false</c>, if some kind of collision has been reported
        /// </returns>
        private bool RefreshHotKeys(BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl currControl)
        {
            // Suspend hook while hotkeys are changed
            BriroTix.Helpers.Hooking.HotKeyHook.Suspend();

            // Clean up lookup table (remove entries of changed hotkeys)
            foreach (KeyValuePair<string, List<BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl>> item in hotKeyLookup)
                if (item.Value != null)
                {
                    // The list is changed while it is being walked, so an index is used instead of
                    // foreach, and the index only moves forward when nothing is removed. Only the
                    // lists change, never the dictionary itself, so the outer foreach stays valid.
                    // Emptied keys stay in the table with zero members.
                    int idx = 0;
                    while (idx < item.Value.Count)
                        if (!item.Key.Equals(item.Value[idx].HotKey?.ToString()))
                            item.Value.RemoveAt(idx);
                        else
                            idx++;
                }

            // Look up current hotkey in lookup table
            if (currControl.HotKey != null)
            {
                if (!hotKeyLookup.ContainsKey(currControl.HotKey.ToString()))
                    hotKeyLookup.Add(currControl.HotKey.ToString(),
                        new List<BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl>());

                var keyList = hotKeyLookup[currControl.HotKey.ToString()];
                // Without this check, scanning the same control twice would give its key a count
                // of 2, and the control would collide with itself.
                if (!keyList.Contains(currControl))
                    keyList.Add(currControl);
            }
            else
            {
                currControl.Foreground = defaultForeground;
            }

            // Scan lookup table for hotkeys that occur more than once
            var newStatus = true;
            foreach (KeyValuePair<string, List<BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl>> item in hotKeyLookup)
                if (item.Value.Count > 1)
                // This hotkey combination occurs more than once: red color
                {
                    foreach (var hkEditControl in item.Value)
                    {
                        var control = hkEditControl as Control;
                        control.Foreground = Brushes.Red;
                        // The result is false only when the control being refreshed is itself in a
                        // duplicate group. Collisions between other controls still colour those
                        // controls but do not affect this result.
                        if (control == currControl) newStatus = false;
                    }
                }
                else
                // This hotkey is unique: normal color
                {
                    // Lists with 0 or 1 member are treated as unique.
                    foreach (var control in item.Value) control.Foreground = defaultForeground;
                }

            return newStatus;
        }

        /// <summary>
        /// On a collision, the stored setting keeps its previous value and the hook stays
        /// suspended, while the control shows the new combination in red. This handler and Set-Top
        /// are the only ones that restart the hook after saving.
        /// </summary>
        private void HotKeyToggleAnchorsHideEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Anchors");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyToggleAnchorsHideEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ToggleAnchorsHide =
                HotKeyToggleAnchorsHideEditControl.HotKey;

            // Resume hook
            BriroTix.Helpers.Hooking.HotKeyHook.Restart(true);
        }

        private void HotKeySetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Set-Top");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeySetTopEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetTop =
                HotKeySetTopEditControl.HotKey;

            // Resume hook
            BriroTix.Helpers.Hooking.HotKeyHook.Restart(true);
        }
        /// <summary>
        /// This handler returns on a collision but does not restart the hook after saving. The same
        /// applies to Click-Through, Click-Through All, PiP, PiP mouse interact, PiP crop and PiP
        /// All.
        /// </summary>
        private void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Opacity");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyOpacityEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetOpacity = HotKeyOpacityEditControl.HotKey;
        }

        private void HotKeyClickThroughEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Click-Through");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyClickThroughEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetClickThrough =
                HotKeyClickThroughEditControl.HotKey;
        }

        private void HotKeyClickThroughAllEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Click-Through All");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyClickThroughAllEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllTransWinsSetClickThrough =
                HotKeyClickThroughAllEditControl.HotKey;
        }

        private void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - PiP");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyShrinkEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinShrink = HotKeyShrinkEditControl.HotKey;
        }

        private void HotKeyShrinkInteractEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - PiP enable/disable mouse interact");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyShrinkInteractEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveShrinkMouseInteract =
                HotKeyShrinkInteractEditControl.HotKey;
        }

        private void HotKeyPipCropEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - PiP crop");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyPipCropEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinCrop = HotKeyPipCropEditControl.HotKey;
        }

        private void HotKeyShrinkAllEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - PiP All");

            // Refresh Hotkey lookup table & scan for collisions
            if (!RefreshHotKeys(HotKeyShrinkAllEditControl))
                return;

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsShrink = HotKeyShrinkAllEditControl.HotKey;
        }

        /// <summary>
        /// The scan result is ignored, so the combination is saved even if it duplicates another
        /// one; it is only shown in red. The handlers that follow, through Enable/disable toolbar,
        /// work the same way.
        /// </summary>
        private void HotKeyGlassEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Glass");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeyGlassEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetGlass =
                HotKeyGlassEditControl.HotKey;
        }
        private void HotKeySetDarkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Set dark");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeySetDarkEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetDark =
                HotKeySetDarkEditControl.HotKey;
        }

        private void HotKeyDisableAllClickThroughEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Disable click-through for all windows");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeyDisableAllClickThroughEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableClickThrough =
                HotKeyDisableAllClickThroughEditControl.HotKey;
        }

        private void HotKeyDisableAllSetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Enable set-top mode for all windows");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeyDisableAllSetTopEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableSetTop =
                HotKeyDisableAllSetTopEditControl.HotKey;
        }

        private void HotKeyDisableAllShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Disable PiP mode for all windows");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeyDisableAllShrinkEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableShrink =
                HotKeyDisableAllShrinkEditControl.HotKey;
        }

        private void HotKeyMinimizeAllShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Minimize all PiP windows");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeyMinimizeAllShrinkEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsMinimizeShrinkWins =
                HotKeyMinimizeAllShrinkEditControl.HotKey;
        }

        private void HotKeyAllWinsMinimizeEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Minimize all windows");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(HotKeyAllWinsMinimizeEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsMinimize =
                HotKeyAllWinsMinimizeEditControl.HotKey;
        }

        private void EnableDisableToolbarEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            Log.Info("HotKey - Enable/disable toolbar");

            // Refresh Hotkey lookup table & scan for collisions
            _ = RefreshHotKeys(EnableDisableToolbarEditControl);

            // Assign hotkey
            global::BriroTix.Settings.GetInstance().HotKeys.EnableDisableToolbar =
                EnableDisableToolbarEditControl.HotKey;
        }

        /// <summary>
        ///     Resets Set-Top hotkey
        /// </summary>
        private void BT_ResetSetTop_Click(object sender, RoutedEventArgs e)
        {
            // Each reset clears the control before scanning. The scan then drops the control from
            // its old key and restores its colour, and a single partner left under that key turns
            // back to the default colour. The setting is cleared afterwards, and the hook stays
            // suspended.
            Log.Info("Unset Set-Top HotKey");

            HotKeySetTopEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeySetTopEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetTop = null;
        }

        /// <summary>
        ///     Resets Opacity hotkey
        /// </summary>
        private void BT_ResetWinTrans_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset Opacity HotKey");

            HotKeyOpacityEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyOpacityEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetOpacity = null;
        }

        /// <summary>
        ///     Resets Click-Through hotkey
        /// </summary>
        private void BT_ResetWinClickThrough_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset Click-Through HotKey");

            HotKeyClickThroughEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyClickThroughEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetClickThrough = null;
        }

        /// <summary>
        ///     Resets Click-Through hotkey for all windows with opacity
        /// </summary>
        private void BT_ResetAllWinClickThrough_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset Click-Through for all opacity windows HotKey");

            HotKeyClickThroughAllEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyClickThroughAllEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllTransWinsSetClickThrough = null;
        }

        /// <summary>
        ///     Resets Shrink-Window hotkey
        /// </summary>
        private void BT_ResetWinShrink_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset PiP HotKey");

            HotKeyShrinkEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyShrinkEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinShrink = null;
        }

        /// <summary>
        ///     Resets the Shrink-Window mouse interact hotkey
        /// </summary>
        private void BT_ResetWinShrinkInteract_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset PiP mouse interact HotKey");

            HotKeyShrinkInteractEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyShrinkInteractEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveShrinkMouseInteract = null;
        }

        /// <summary>
        ///     Resets Shrink-Window-Crop hotkey
        /// </summary>
        private void BT_ResetWinShrinkCrop_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset PiP crop HotKey");

            HotKeyPipCropEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyPipCropEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinCrop = null;
        }

        /// <summary>
        ///     Resets Shrink-Window hotkey for all windows
        /// </summary>
        private void BT_ResetAllWinShrink_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset PiP for all windows HotKey");

            HotKeyShrinkAllEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyShrinkAllEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsShrink = null;
        }

        /// <summary>
        ///     Resets Toggle-Glass hotkey for current window
        /// </summary>
        private void BT_ResetWinToggleGlass_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset Glass HotKey");

            HotKeyGlassEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyGlassEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetGlass = null;
        }

        /// <summary>
        ///     Resets Toggle-Dark hotkey for current window
        /// </summary>
        private void BT_ResetWinDark_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset Dark Mode HotKey");

            HotKeySetDarkEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeySetDarkEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ActiveWinSetDark = null;
        }

        /// <summary>
        ///     Resets Disable-Click-Through hotkey for all windows
        /// </summary>
        private void BT_ResetAllWinDisableClickThrough_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset disable click through mode for all windows HotKey");

            HotKeyDisableAllClickThroughEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyDisableAllClickThroughEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableClickThrough = null;
        }

        /// <summary>
        ///     Resets Disable-Set-Top hotkey for all windows
        /// </summary>
        private void BT_ResetAllWinDisableSetTop_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset untop all windows HotKey");

            HotKeyDisableAllSetTopEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyDisableAllSetTopEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableSetTop = null;
        }

        /// <summary>
        ///     Resets Disable-Shrink hotkey for all windows
        /// </summary>
        private void BT_ResetAllWinDisableShrink_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset unshrink all windows HotKey");

            HotKeyDisableAllShrinkEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyDisableAllShrinkEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsDisableShrink = null;
        }

        /// <summary>
        ///     Resets Minimize-All-Shrink hotkey for all windows
        /// </summary>
        private void BT_ResetMinAllWinShrink_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset minimize all PiP windows HotKey");

            HotKeyMinimizeAllShrinkEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyMinimizeAllShrinkEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsMinimizeShrinkWins = null;
        }

        private void BT_ResetWinAllMinimize_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Unset minimize all windows hotkey");

            HotKeyAllWinsMinimizeEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyAllWinsMinimizeEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.AllWinsMinimize = null;
        }

        /// <summary>
        ///     Removes hotKey for EnableDisableToolbar
        /// </summary>
        private void BT_RemoveEnableDisableToolbar_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Remove hotkey for enable/disable toolbar");

            EnableDisableToolbarEditControl.HotKey = null;
            _ = RefreshHotKeys(EnableDisableToolbarEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.EnableDisableToolbar = null;
        }

        /// <summary>
        ///     Removes hotKey for ToggleAnchorsHide
        /// </summary>
        private void BT_RemoveToggleAnchorsHide_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Remove hotkey for enable/disable anchors");

            HotKeyToggleAnchorsHideEditControl.HotKey = null;
            _ = RefreshHotKeys(HotKeyToggleAnchorsHideEditControl);

            global::BriroTix.Settings.GetInstance().HotKeys.ToggleAnchorsHide = null;
        }
    }
}
