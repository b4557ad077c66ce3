/*
 * Button that picks a settings file and imports it through ShellApplication.ImportSettingsAsync
 * (which restarts the program on success). ImportingSettings is raised before the import starts,
 * ImportSettingsFailed when the file could not be imported.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Settings.Controls
{
    public partial class ImportSettingsButtonControl : UserControl
    {
        public event EventHandler ImportingSettings;
        public event EventHandler ImportSettingsFailed;

        public ImportSettingsButtonControl()
        {
            InitializeComponent();
        }

        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "(*.json)|*.json" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;

            ImportingSettings?.Invoke(this, EventArgs.Empty);
            ImportButton.IsEnabled = false;
            if (!await AppCore.ShellApplication.GetAppInstance().ImportSettingsAsync(dialog.FileName))
            {
                ImportButton.IsEnabled = true;
                ImportSettingsFailed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
