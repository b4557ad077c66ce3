using System.Windows.Input;

namespace BriroTix.DataUnits
{
    public class MouseHotKey
    {
        public MouseKeys Key { get; set; }
        public ModifierKeys Modifiers { get; set; }
        public int ScrollSensitivity { get; set; }

        public MouseHotKey(MouseKeys key, ModifierKeys modifiers, int scrollSensitivity)
        {
            this.Key = key;
            this.Modifiers = modifiers;
            this.ScrollSensitivity = scrollSensitivity;
        }

        /// <summary>
        /// Always uses MouseKeys.ScrollWheel. The sensitivity is stored as given, with no range
        /// check.
        /// </summary>
        public static MouseHotKey CreateScrollHotKey(ModifierKeys modifierKeys, int sensitivity)
        {
            return new MouseHotKey(MouseKeys.ScrollWheel, modifierKeys, sensitivity);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is MouseHotKey hk))
                return false;

            // All three fields must match. Two hotkeys with the same button and modifiers but
            // different sensitivity are not equal.
            return Key == hk.Key && Modifiers == hk.Modifiers && ScrollSensitivity == hk.ScrollSensitivity;
        }
    }
}
