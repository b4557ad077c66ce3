/*
 * Holds the export and import buttons: export writes the settings to a chosen file (with the
 * licence key only when asked), import is ImportSettingsButtonControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BriroTix.UI.Settings.Controls.ExportImportControls
{
    public partial class ExportImportButtonsControl : UserControl
    {
        #region Various attributes
        /// <summary>
        /// Cursor shape
        /// </summary>
        public static readonly DependencyProperty ButtonsCursorProperty = DependencyProperty.RegisterAttached
          (
              "ButtonsCursor", typeof(Cursor), typeof(ExportImportButtonsControl),
              new FrameworkPropertyMetadata(Cursors.Arrow, FrameworkPropertyMetadataOptions.Inherits)
          );
        /// <summary>
        /// The property is registered as attached with the Inherits option, so a cursor set on this
        /// control flows down to its descendant elements; it defaults to Arrow, and this wrapper
        /// reads and writes it on the control itself.
        /// </summary>
        public Cursor ButtonsCursor
        {
            get => (Cursor)GetValue(ButtonsCursorProperty);
            set => SetValue(ButtonsCursorProperty, value);
        }
        #endregion
        public ExportImportButtonsControl()
        {
            InitializeComponent();
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "BriroTix_settings.json", Filter = "(*.json)|*.json" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            try
            {
                AppCore.ShellApplication.ExportSettings(dialog.FileName, IncludeLicenseKeyCheckBox.IsChecked == true);
            }
            catch (System.Exception)
            {
                // ExportSettings has already logged and shown the failure.
            }
        }
    }
}
