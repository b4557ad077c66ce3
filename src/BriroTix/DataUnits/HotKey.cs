using System.Windows.Input;

namespace BriroTix.DataUnits
{
    public class HotKey
    {
        public Key Key { get; set; }
        public ModifierKeys Modifiers { get; set; }

        public HotKey(Key key, ModifierKeys modifiers)
        {
            this.Key = key;
            this.Modifiers = modifiers;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is HotKey hk))
                return false;

            return Key == hk.Key && Modifiers == hk.Modifiers;
        }

        /// <summary>
        /// Shown in the editors and used by the settings pages to group equal hotkeys, e.g.
        /// "Ctrl + Shift + K".
        /// </summary>
        public override string ToString()
        {
            var text = "";
            if (Modifiers.HasFlag(ModifierKeys.Control))
                text += "Ctrl + ";
            if (Modifiers.HasFlag(ModifierKeys.Shift))
                text += "Shift + ";
            if (Modifiers.HasFlag(ModifierKeys.Alt))
                text += "Alt + ";
            if (Modifiers.HasFlag(ModifierKeys.Windows))
                text += "Win + ";
            return text + Key;
        }
    }
}
