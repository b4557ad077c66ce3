/*
 * Records a hotkey from key presses and shows it as text. Every key press is marked handled.
 * Delete, Backspace or Escape with no modifier clears the hotkey, lone modifier keys are ignored,
 * and any other key is stored with the modifiers held at that moment. Both paths set HotKey, whose
 * setter refreshes the text, and then raise HotKeyChanged with the new hotkey, or null, as the
 * sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Unclassified.TxLib;
using Translator = Unclassified.TxLib.Tx;
using BriroTix.DataUnits;

namespace BriroTix.UI.Settings.Controls.HotKeyControl
{
    /// <summary>
    /// Text box that records a hotkey
    /// </summary>
    public partial class HotKeyEditControl : UserControl
    {
        #region Events

        /// <summary>
        /// Hotkey changes
        /// </summary>
        public event EventHandler HotKeyChanged;
        #endregion

        #region Class Variables
        //Current hotkey
        private HotKey _HotKey;
        #endregion

        #region Constructors
        /// <summary>
        /// Parameterless constructor
        /// Initialize any component
        /// </summary>
        public HotKeyEditControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Handle hotkeys of window or control key press events
        /// </summary>
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            //Handle this event
            e.Handled = true;

            // Modifiers come from the live keyboard state, not from the event, so they are the
            // keys held when this key went down.
            ModifierKeys modifiers = Keyboard.Modifiers;
            Key key = e.Key;
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+F gives F here.
            if (key == Key.System)
            {
                key = e.SystemKey;
            }

            if (modifiers == ModifierKeys.None)
            {
                // Only without modifiers: Ctrl+Delete does not clear and is recorded below as a
                // hotkey.
                if (key == Key.Delete || key == Key.Back || key == Key.Escape)
                {
                    //Delete, backspace and escape without modifiers clear the hotkey
                    HotKey = null;
                    HotKeyChanged?.Invoke(null, EventArgs.Empty);
                    return;
                }
            }

            // Pressing Ctrl and then Shift changes nothing; the hotkey is recorded only when a
            // non-modifier key such as K arrives.
            if (key == Key.LeftShift || key == Key.RightShift || key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt || key == Key.LWin || key == Key.RWin ||
                key == Key.Clear || key == Key.Apps || key == Key.OemClear)
            {
                //Modifier keys and other invalid keys are not considered main keys
                return;
            }

            // Example: holding Ctrl and Shift and pressing K stores HotKey(Key.K, Control |
            // Shift).
            HotKey = new HotKey(key, modifiers);
            HotKeyChanged?.Invoke(HotKey, EventArgs.Empty);
        }

        /// <summary>
        /// A null hotkey is shown as the translated "None".
        /// </summary>
        private void ShowHotKey(HotKey value) => HotKeyTextBox.Text = value != null ? value.ToString() : Translator.T("None");
        #endregion

        #region Properties
        public HotKey HotKey
        {
            get { return _HotKey; }
            // Setting the property only updates the stored value and text and does not raise
            // HotKeyChanged; only key presses raise it.
            set
            {
                _HotKey = value;
                ShowHotKey(value);
            }
        }
        #endregion
    }
}
