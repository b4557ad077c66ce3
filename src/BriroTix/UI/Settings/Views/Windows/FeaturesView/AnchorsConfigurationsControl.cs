/*
 * The per-app anchor settings: one check box per app that has its own window settings, on when
 * that app's anchors are enabled. CloseButton is handled by the hosting window or page.
 */
using System.Windows;
using System.Windows.Controls;

namespace BriroTix.Ui.Settings.Views.Windows.FeaturesView
{
    public partial class AnchorsConfigurationsControl : UserControl
    {
        public AnchorsConfigurationsControl()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            AppsListView.Items.Clear();
            foreach (var windowSettings in BriroTix.Settings.Instance.WindowsSettings)
            {
                var anchor = windowSettings.FeaturesSettings.Anchor;
                var checkBox = new CheckBox { Content = windowSettings.ProcessName, IsChecked = anchor.Enable };
                checkBox.Click += (_, _) =>
                {
                    anchor.Enable = checkBox.IsChecked == true;
                    BriroTix.Settings.Save();
                };
                AppsListView.Items.Add(checkBox);
            }
        }
    }
}
