// Stand-in for SourceChord.FluentWPF (FluentWPF.dll): AcrylicWindow is a plain WPF Window and
// AcrylicPopup a plain Popup whose panel gets the window background in place of the acrylic blur.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SourceChord.FluentWPF
{
    public class AcrylicWindow : Window
    {
    }

    public class AcrylicPopup : Popup
    {
        protected override void OnOpened(EventArgs e)
        {
            if (Child is Panel panel && panel.Background == null)
                panel.Background = SystemColors.WindowBrush;
            base.OnOpened(e);
        }
    }
}
