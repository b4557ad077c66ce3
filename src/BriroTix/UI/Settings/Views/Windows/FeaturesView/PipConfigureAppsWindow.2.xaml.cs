using System.Windows;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace BriroTix.Ui.Settings.Views.Windows.FeaturesView
{
  /// <summary>
  ///   Interaction logic for AnchorsConfigurationsWindow.xaml
  /// </summary>
  public partial class AnchorsConfigurationsWindow : AcrylicWindow
  {
    public AnchorsConfigurationsWindow()
    {
      InitializeComponent();
      // Pressing the control's close button closes the window.
      MainControl.CloseButton.MouseLeftButtonDown += OnMouseLeftButtonDown;
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
      // Only presses within the top 50 pixels start a drag; lower ones are ignored.
      if (e.GetPosition(this).Y > 50)
      {
        return;
      }
      DragMove();
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Close();
    }
  }
}
