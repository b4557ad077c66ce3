/*
 * Edits the stored mouse-wheel opacity hotkey. A set of selectable items picks the modifier (none,
 * Alt, Shift, Alt+Shift), and a number box sets the scroll sensitivity. OnLoaded fills both from
 * settings and only then sets _IsLoaded, which every change handler checks, so filling the UI
 * never writes back to settings. Modifier choices go through HotKeyUpdate, which creates, changes
 * or clears the hotkey and then enables the number box only for a wheel hotkey. Focus in the
 * number box is tracked so a click elsewhere in the window can clear it, and an empty box is
 * refilled when it loses focus.
 */
using ModernWpf;
using ModernWpf.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriroTix.DataUnits;
using WpfExtensions;

namespace BriroTix.UI.Settings.Controls.FeatureHotKeys
{
    /// <summary>
    /// Mouse wheel hotkey for changing the window opacity
    /// </summary>
    public partial class OpacityMouseScrollHotKeyControl : UserControl
    {
        #region Class Variables
        //Is the control loaded?
        private bool _IsLoaded = false;

        //Main window
        private Window _MainWindow;

        //Text box of the number box that has the focus
        private TextBox _NumericTextBox;
        #endregion

        #region Constructors
        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public OpacityMouseScrollHotKeyControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// window load complete
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            MouseHotKey hotKey = BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey;
            // These selections happen while _IsLoaded is still false, so the Selected handlers
            // return early and the stored hotkey is not rewritten.
            if (hotKey == null || hotKey.Key == MouseKeys.None)
            {
                NoneBoxItem.IsSelected = true;
            }
            else if (hotKey.Modifiers == ModifierKeys.Alt)
            {
                AltBoxItem.IsSelected = true;
            }
            else if (hotKey.Modifiers == ModifierKeys.Shift)
            {
                ShiftBoxItem.IsSelected = true;
            }
            else if (hotKey.Modifiers == (ModifierKeys.Alt | ModifierKeys.Shift))
            {
                AltShiftBoxItem.IsSelected = true;
            }
            else
            {
                NoneBoxItem.IsSelected = true;
            }

            UpdateUI();

            // With no stored hotkey the box starts at 10.
            OpacitySensitivityNumberBox.Value = hotKey?.ScrollSensitivity ?? 10;

            // The window's MouseDown lets a click anywhere clear the number box focus; OnUnloaded
            // removes this handler again.
            _MainWindow = Window.GetWindow(this);
            if (_MainWindow != null)
            {
                _MainWindow.MouseDown += MainWindowMouseDown;
                if (WindowExtensions.HasLightForeground(_MainWindow))
                {
                    ThemeManager.SetRequestedTheme(OpacitySensitivityNumberBox, ElementTheme.Dark);
                }
            }

            // Set last, after all values are filled in, so the change handlers start acting only
            // on user input.
            _IsLoaded = true;
        }

        /// <summary>
        /// When the window is unloaded
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_MainWindow != null)
            {
                _MainWindow.MouseDown -= MainWindowMouseDown;
            }
        }

        /// <summary>
        /// Update UI content
        /// </summary>
        private void UpdateUI()
        {
            // The null-conditional makes a missing hotkey compare unequal, so the box is disabled
            // when there is no hotkey.
            OpacitySensitivityNumberBox.IsEnabled = BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey?.Key == MouseKeys.ScrollWheel;
        }

        /// <summary>
        /// Number of values changed
        /// </summary>
        private void OpacitySensitivityNumberBoxValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (!_IsLoaded)
            {
                return;
            }

            // Zero, negative values and NaN (NaN > 0 is false) leave the setting unchanged.
            if (args.NewValue > 0)
            {
                MouseHotKey hotKey = BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey;
                // The cast truncates: 7.9 is stored as 7.
                hotKey.ScrollSensitivity = (int)args.NewValue;
                BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey = hotKey;
            }
        }

        /// <summary>
        /// Update roller shortcut keys
        /// </summary>
        private void HotKeyUpdate(ModifierKeys? modifier)
        {
            // A null modifier leaves hotKey null, which clears the stored hotkey.
            MouseHotKey hotKey = null;

            if (modifier != null)
            {
                hotKey = BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey;
                // With no stored hotkey, a new wheel hotkey takes the number box's current value
                // as its sensitivity; an existing one keeps its key and sensitivity.
                if (hotKey == null)
                {
                    //No hotkey is not configured, create a roller hotkey
                    hotKey = MouseHotKey.CreateScrollHotKey(modifier.Value, (int)OpacitySensitivityNumberBox.Value);
                }
                else
                {
                    //Hotkeys that have been configured are only modified for shortcut keys
                    hotKey.Modifiers = modifier.Value;
                }
            }

            //No modifier keys, clear shortcut keys
            BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey = hotKey;
            // Refreshed after every change so the number box is enabled only while a wheel hotkey
            // exists.
            UpdateUI();
        }

        /// <summary>
        /// Hotkeys have not been configured
        /// </summary>
        private void NoneBoxSelected(object sender, RoutedEventArgs e)
        {
            // Same guard as in the other Selected handlers: selections made by OnLoaded do not
            // count as user choices.
            if (!_IsLoaded)
            {
                return;
            }

            HotKeyUpdate(null);
        }

        /// <summary>
        /// Configure ALT key + wheel hot key
        /// </summary>
        private void AltBoxSelected(object sender, RoutedEventArgs e)
        {
            if (!_IsLoaded)
            {
                return;
            }

            HotKeyUpdate(ModifierKeys.Alt);
        }

        /// <summary>
        /// Configure Shift+wheel roller hot keys
        /// </summary>
        private void ShiftBoxSelected(object sender, RoutedEventArgs e)
        {
            if (!_IsLoaded)
            {
                return;
            }

            HotKeyUpdate(ModifierKeys.Shift);
        }

        /// <summary>
        /// Configure alt+shift+roller hotkey
        /// </summary>
        private void AltShiftBoxSelected(object sender, RoutedEventArgs e)
        {
            if (!_IsLoaded)
            {
                return;
            }

            HotKeyUpdate(ModifierKeys.Alt | ModifierKeys.Shift);
        }

        private void NumberBoxKeyDown(object sender, KeyEventArgs e)
        {
            //Any key except digits, delete, backspace and tab is invalid input
            e.Handled = !IsDigitKey(e.Key) && !IsClearKey(e.Key);
        }

        /// <summary>
        /// Mouse click event. When the mouse is clicked, the focus of the number box is cleared
        /// </summary>
        private void MainWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Nothing to clear unless a text box inside the number box currently has focus.
            if (_NumericTextBox == null)
            {
                return;
            }

            // Both the logical focus in the box's focus scope and the keyboard focus are cleared,
            // so the box loses focus fully.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(_NumericTextBox), null);
            Keyboard.ClearFocus();
        }

        private void NumberBoxGotFocus(object sender, RoutedEventArgs e)
        {
            // The as-cast yields null when the focused source is not a TextBox, and then the mouse
            // and lost-focus handlers do nothing.
            _NumericTextBox = e.OriginalSource as TextBox;
        }

        private void NumberBoxLostFocus(object sender, RoutedEventArgs e)
        {
            //If the text box was left empty, the current value is shown again
            if (_NumericTextBox == null)
            {
                return;
            }

            if (_NumericTextBox.Text.Trim() == string.Empty)
            {
                // _IsLoaded is dropped so the two assignments below do not reach the ValueChanged
                // handler. Setting NaN and then the old value forces a real change, so the box
                // shows the value again: an emptied box at 10 goes to NaN and back to 10.
                _IsLoaded = false;
                double currentValue = OpacitySensitivityNumberBox.Value;
                OpacitySensitivityNumberBox.Value = double.NaN;
                OpacitySensitivityNumberBox.Value = currentValue;
                _IsLoaded = true;
            }

            // Cleared so a later window click does nothing until the box gets focus again.
            _NumericTextBox = null;
        }
        #endregion

        #region Tool method
        /// <summary>
        /// Relies on D0 to D9 and NumPad0 to NumPad9 each being consecutive in the Key enum.
        /// </summary>
        internal static bool IsDigitKey(Key key)
        {
            //0-9 English number keyboard key value (domain value)
            if (key >= Key.D0 && key <= Key.D9)
            {
                return true;
            }

            //0-9 Number key value of the main number keypad region (number domain value)
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return true;
            }

            return false;
        }

        internal static bool IsClearKey(Key key)
        {
            //Delete / Back / Tab are allowed
            return key == Key.Delete || key == Key.Back || key == Key.Tab;
        }
        #endregion
    }
}
