using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Unclassified.TxLib;
using BriroTix.UI.Settings.Controls.HotKeyControl;

namespace BriroTix.UI.Settings.Views {
    /// <content>
    /// Settings window page to change shortcut keys.
    /// </content>
    public partial class HotKeysView: Page {

        #region Fields

        /// <summary>
        /// The brush of the text color.
        /// </summary>
        private readonly Brush DefaultForeground;

        /// <summary>
        /// The owning settings window.
        /// </summary>
        private SettingsWindow settingsWindow;

        /// <summary>
        /// The edit controls grouped by the text of their hotkey.
        /// </summary>
        private readonly Dictionary<string, List<HotKeyEditControl>> editKeyList = new Dictionary<string, List<HotKeyEditControl>>();

        /// <summary>
        /// The edit controls whose hotkey could not be registered.
        /// </summary>
        private HashSet<HotKeyEditControl> assignedKeysList = new HashSet<HotKeyEditControl>();

        private static readonly Logging.AppLogger LOG = new Logging.AppLogger("3S8J5");

        #endregion


        public HotKeysView() {
            // InitializeComponent has to run first because it creates the named controls used
            // below. DefaultForeground must also be captured before any check runs, since a check
            // can turn a control red and the original brush would then be lost.
            InitializeComponent();

            // Remember the default brush of the text color.
            DefaultForeground = HotKeySetTopEditControl.Foreground;

            // Load the hot keys into the controls
            HotKeySetTopEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop;
            HotKeyDisableAllSetTopEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllWinsDisableSetTop;
            HotKeyOpacityEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity;
            HotKeyToggleAnchorsHideEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ToggleAnchorsHide;
            HotKeyToggleAnchorForWindowEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor;
            HotKeyClickThroughEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough;
            HotKeyClickThroughAllEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllTransWinsSetClickThrough;
            HotKeyDisableAllClickThroughEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllWinsDisableClickThrough;
            HotKeyShrinkEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinShrink;
            HotKeyShrinkAllEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllWinsShrink;
            HotKeyShrinkInteractEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveShrinkMouseInteract;
            HotKeyPipCropEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinCrop;
            HotKeyMinimizeAllShrinkEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins;
            HotKeyDisableAllShrinkEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllWinsDisableShrink;
            HotKeyGlassEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass;
            HotKeySetDarkEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark;
            HotKeyAllWinsMinimizeEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.AllWinsMinimize;
            EnableDisableToolbarEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.EnableDisableToolbar;

            // check the assigned hotkeys
            HotKeyEditControl_OnHotKeyChanged(HotKeySetTopEditControl);
            // Each check files one control. A clash shows once its second control is checked, and
            // that check also turns the first one red. The results are ignored, so loading never
            // writes back to the settings.
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllSetTopEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyOpacityEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyToggleAnchorsHideEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyToggleAnchorForWindowEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyClickThroughEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyClickThroughAllEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllClickThroughEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkAllEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkInteractEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyPipCropEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyMinimizeAllShrinkEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllShrinkEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyGlassEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeySetDarkEditControl);
            HotKeyEditControl_OnHotKeyChanged(HotKeyAllWinsMinimizeEditControl);
            HotKeyEditControl_OnHotKeyChanged(EnableDisableToolbarEditControl);
        }

        /// <summary>
        /// HotKeyEditControl updates check for dublicates in App
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        private bool HotKeyEditControl_OnHotKeyChanged(HotKeyEditControl sender) {
            // Find keyEditControl with dublicated keys and remove unnecessary keyEditControl's
            foreach (KeyValuePair<string, List<HotKeyEditControl>> pair in editKeyList) {
                // On return, editKeyList holds every checked control under the text of its current
                // key. The result is false when sender shares its key with another checked control
                // or fails to register. Only controls passed to this method are tracked, so a
                // clash with a control that has never been checked is not seen. Emptied lists stay
                // in the dictionary and count as 0 in the loops below.
                if (pair.Value != null) {
                    // The index only advances when nothing is removed, because RemoveAt shifts the
                    // next control into slot i. For example, in [A, B] with A stale, A is removed,
                    // B moves to index 0 and is checked next.
                    for (int i = 0; i < pair.Value.Count;) {
                        // Groups are keyed by the hotkey's ToString text. A control whose key
                        // changed since it was filed, or was cleared (null?.ToString() never
                        // equals a key), no longer matches and is dropped. Without this pass its
                        // old group would still count it and keep its former partner red.
                        if (!pair.Key.Equals(pair.Value[i].HotKey?.ToString())) {
                            pair.Value.RemoveAt(i);
                        }
                        else {
                            i++;
                        }
                    }
                }
            }
            // Update editKeyList
            if (sender.HotKey != null) {
                // This must use the same ToString text as the pruning pass above, or controls
                // would never match their own group.
                if (editKeyList.ContainsKey(sender.HotKey.ToString()) == false) {
                    editKeyList.Add(sender.HotKey.ToString(), new List<HotKeyEditControl>());
                }
                List<HotKeyEditControl> tempList = editKeyList[sender.HotKey.ToString()];
                // A control re-checked with an unchanged key must not be filed twice, or its own
                // group would count 2 and mark it red as clashing with itself.
                if (tempList.Contains(sender) == false) {
                    tempList.Add(sender);
                }
            }
            else {
                // HotKey is null
                sender.Foreground = DefaultForeground;
            }

            bool ret = true;
            // Color dublicated textControl to red
            foreach (KeyValuePair<string, List<HotKeyEditControl>> pair in editKeyList) {
                // Every member of a group of two or more turns red, including controls checked
                // earlier, so both sides of a clash show it. For example, A and B both on the same
                // key text form a group of count 2: both turn red, and if B is the sender the
                // result is false.
                if (pair.Value.Count > 1) {
                    foreach (HotKeyEditControl hk in pair.Value) {
                        Control text = hk as Control;
                        text.Foreground = System.Windows.Media.Brushes.Red;
                        if (text == sender) {
                            // Only the sender's own membership in a clash decides the result;
                            // other red controls do not.
                            ret = false;
                        }
                    }
                }
                else {
                    // Set normal Foreground-Color for other HotKeyEditControl
                    foreach (HotKeyEditControl hk in pair.Value) {
                        // A single control is only reset when it is not in assignedKeysList.
                        // Otherwise a red mark from a failed registration would be wiped whenever
                        // some other control is checked.
                        if (!assignedKeysList.Contains(hk)) {
                            hk.Foreground = DefaultForeground;
                        }
                    }
                }
            }
            // Registration is only tested when there is no clash, so a duplicate is reported as
            // such and never enters assignedKeysList.
            if (ret == true) {
                bool isHotkeyRegistered = BriroTix.HotKeys.HotKeysManager.CheckHotKeyAvailable(sender);
                if (isHotkeyRegistered == false) {
                    // The red brush is applied at ApplicationIdle priority, so it runs after work
                    // queued at higher priorities rather than within this call. The brush the
                    // lambda returns is not used here.
                    Dispatcher.InvokeAsync(() => {
                        Brush checkBrush = Brushes.Red;
                        sender.Foreground = checkBrush;
                        return checkBrush;
                    }, DispatcherPriority.ApplicationIdle);
                    // Recording the control keeps it red through later checks of other controls
                    // until it registers.
                    if (assignedKeysList.Contains(sender) == false) {
                        assignedKeysList.Add(sender);
                    }
                    ret = false;
                }
                else {
                    // hotkey check is ok
                    if (assignedKeysList.Contains(sender) == true) {
                        // The foreground is only reset here for a control that was marked as
                        // failed before. In every other case the color set by the loops above
                        // stands.
                        assignedKeysList.Remove(sender);
                        sender.Foreground = DefaultForeground;
                    }
                }
            }
            return ret;
        }

        private void HotKeyToggleAnchorsHideEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Anchors");
            // A clash or failed registration returns before saving. The stored setting then keeps
            // its previous value while the control shows the rejected key in red. The other
            // handlers that test the result work the same way.
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyToggleAnchorsHideEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ToggleAnchorsHide = HotKeyToggleAnchorsHideEditControl.HotKey;
        }
        private void HotKeyToggleAnchorForWindowEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Anchor for window");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyToggleAnchorForWindowEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor = HotKeyToggleAnchorForWindowEditControl.HotKey;
        }
        private void HotKeySetTopEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Set-Top");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeySetTopEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop = HotKeySetTopEditControl.HotKey;
        }
        private void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Opacity");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyOpacityEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity = HotKeyOpacityEditControl.HotKey;
        }
        private void HotKeyClickThroughEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Click-Through");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyClickThroughEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough = HotKeyClickThroughEditControl.HotKey;
        }

        private void HotKeyClickThroughAllEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Click-Through All");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyClickThroughAllEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.AllTransWinsSetClickThrough = HotKeyClickThroughAllEditControl.HotKey;
        }
        private void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - PiP");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveWinShrink = HotKeyShrinkEditControl.HotKey;
        }
        private void HotKeyShrinkInteractEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - PiP enable/disable mouse interact");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkInteractEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveShrinkMouseInteract = HotKeyShrinkInteractEditControl.HotKey;
        }

        private void HotKeyPipCropEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - PiP crop");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyPipCropEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.ActiveWinCrop = HotKeyPipCropEditControl.HotKey;
        }
        private void HotKeyShrinkAllEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - PiP All");
            if (!HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkAllEditControl)) {
                return;
            }
            BriroTix.Settings.Instance.HotKeys.AllWinsShrink = HotKeyShrinkAllEditControl.HotKey;
        }

        private void HotKeyGlassEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Glass");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeyGlassEditControl);
            // The check result is ignored here, so the key is saved even when it is shown in red
            // as a duplicate or unregistered.
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass = HotKeyGlassEditControl.HotKey;
        }

        private void HotKeySetDarkEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Set dark");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeySetDarkEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark = HotKeySetDarkEditControl.HotKey;
        }

        private void HotKeyDisableAllClickThroughEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Disable click-through for all windows");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllClickThroughEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsDisableClickThrough = HotKeyDisableAllClickThroughEditControl.HotKey;
        }

        private void HotKeyDisableAllSetTopEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Enable set-top mode for all windows");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllSetTopEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsDisableSetTop = HotKeyDisableAllSetTopEditControl.HotKey;
        }

        private void HotKeyDisableAllShrinkEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Disable PiP mode for all windows");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllShrinkEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsDisableShrink = HotKeyDisableAllShrinkEditControl.HotKey;
        }


        private void HotKeyMinimizeAllShrinkEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Minimize all PiP windows");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeyMinimizeAllShrinkEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins = HotKeyMinimizeAllShrinkEditControl.HotKey;
        }

        private void HotKeyAllWinsMinimizeEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Minimize all windows");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(HotKeyAllWinsMinimizeEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsMinimize = HotKeyAllWinsMinimizeEditControl.HotKey;
        }

        private void EnableDisableToolbarEditControl_OnHotKeyChanged(object sender, System.EventArgs e) {
            LOG.Info("HotKey - Enable/disable toolbar");
            // This function has no dublicate check
            HotKeyEditControl_OnHotKeyChanged(EnableDisableToolbarEditControl);
            BriroTix.Settings.Instance.HotKeys.EnableDisableToolbar = EnableDisableToolbarEditControl.HotKey;
        }

        private void BtnUnsetHotKeySetTop_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset Set-Top HotKey");
            HotKeySetTopEditControl.HotKey = null;
            // The control is cleared before the check so the pruning pass drops it from its old
            // group, and a former partner left alone there returns to its default color. The
            // setting is cleared whatever the check returns.
            HotKeyEditControl_OnHotKeyChanged(HotKeySetTopEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop = null;
        }

        private void BtnUnsetHotKeyOpacity_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset Opacity HotKey");
            HotKeyOpacityEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyOpacityEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity = null;
        }

        private void BtnUnsetHotKeyClickThrough_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset Click-Through HotKey");
            HotKeyClickThroughEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyClickThroughEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough = null;
        }

        private void BtnUnsetHotKeyClickThroughAll_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset Click-Through for all opacity windows HotKey");
            HotKeyClickThroughAllEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyClickThroughAllEditControl);
            BriroTix.Settings.Instance.HotKeys.AllTransWinsSetClickThrough = null;
        }

        private void BtnUnsetHotKeyShrink_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset PiP HotKey");
            HotKeyShrinkEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinShrink = null;
        }

        private void BtnUnsetHotKeyShrinkInteract_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset PiP mouse interact HotKey");
            HotKeyShrinkInteractEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkInteractEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveShrinkMouseInteract = null;
        }

        private void BtnUnsetPipCropHotKey_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset PiP crop HotKey");
            HotKeyPipCropEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyPipCropEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinCrop = null;
        }

        private void BtnUnsetHotKeyShrinkAll_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset PiP for all windows HotKey");
            HotKeyShrinkAllEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyShrinkAllEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsShrink = null;
        }

        private void BtnUnsetHotKeyGlass_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset Glass HotKey");
            HotKeyGlassEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyGlassEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass = null;
        }

        private void BtnUnsetHotKeySetDark_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset Dark Mode HotKey");
            HotKeySetDarkEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeySetDarkEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark = null;
        }
        private void BtnUnsetHotKeyDisableAllClickThrough_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset disable click through mode for all windows HotKey");
            HotKeyDisableAllClickThroughEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllClickThroughEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsDisableClickThrough = null;
        }

        private void BtnUnsetDisableAllTopHotKey_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset untop all windows HotKey");
            HotKeyDisableAllSetTopEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllSetTopEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsDisableSetTop = null;
        }

        private void BtnUnsetDisableAllShrinkHotKey_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset unshrink all windows HotKey");
            HotKeyDisableAllShrinkEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyDisableAllShrinkEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsDisableShrink = null;
        }

        private void BtnUnsetMinimizeAllShrinkHotKey_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset minimize all PiP windows HotKey");
            HotKeyMinimizeAllShrinkEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyMinimizeAllShrinkEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsMinimizeShrinkWins =null;
        }

        private void BtnUnsetMinimizeAllWinsHotKey_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Unset minimize all windows hotkey");
            HotKeyAllWinsMinimizeEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyAllWinsMinimizeEditControl);
            BriroTix.Settings.Instance.HotKeys.AllWinsMinimize = null;
        }

        private void BtnUnsetEnableDisableToolbarHotKey_Click(object sender, RoutedEventArgs e) {
            LOG.Info("Remove hotkey for enable/disable toolbar");
            EnableDisableToolbarEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(EnableDisableToolbarEditControl);
            BriroTix.Settings.Instance.HotKeys.EnableDisableToolbar = null;
        }

        private void BtnUnsetToggleAnchorsHide_OnClick(object sender, RoutedEventArgs e) {
            LOG.Info("Remove hotkey for enable/disable anchors");
            HotKeyToggleAnchorsHideEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyToggleAnchorsHideEditControl);
            BriroTix.Settings.Instance.HotKeys.ToggleAnchorsHide = null;
        }

        private void BtnUnsetToggleAnchorForWindow_OnClick(object sender, RoutedEventArgs e) {
            LOG.Info("Remove hotkey for toggle anchor for window");
            HotKeyToggleAnchorForWindowEditControl.HotKey = null;
            HotKeyEditControl_OnHotKeyChanged(HotKeyToggleAnchorForWindowEditControl);
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor = null;
        }
    }
}
