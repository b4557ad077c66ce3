// Stand-in for ModernWpfUI's icon elements (ModernWpf.Controls.IconElement, SymbolIcon, Symbol,
// BitmapIcon): SymbolIcon draws its glyph from the Segoe MDL2 Assets font that Windows ships.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    public class IconElement : ContentControl
    {
        public IconElement()
        {
            Focusable = false;
        }
    }

    /// <summary>The values are the glyphs' code points in Segoe MDL2 Assets.</summary>
    public enum Symbol
    {
        Cancel = 0xE711,
        Refresh = 0xE72C,
        Remove = 0xE738,
        FullScreen = 0xE740,
        Home = 0xE80F,
        View = 0xE890,
        SelectAll = 0xE8B3,
        Accept = 0xE8FB,
    }

    public class SymbolIcon : IconElement
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol), typeof(Symbol), typeof(SymbolIcon),
            new PropertyMetadata(default(Symbol), (d, e) => ((SymbolIcon)d).glyph.Text = ((char)(Symbol)e.NewValue).ToString()));

        private readonly TextBlock glyph = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16 };

        public SymbolIcon()
        {
            Content = glyph;
        }

        public SymbolIcon(Symbol symbol) : this()
        {
            Symbol = symbol;
        }

        public Symbol Symbol { get => (Symbol)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    }

    /// <summary>The code sets no image on it, so it is an empty icon of the given size.</summary>
    public class BitmapIcon : IconElement
    {
    }
}
