using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriroTix;
using static BriroTix.Settings;
using System.Linq;
namespace BriroTix.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for ExclusionsView.xaml
    /// </summary>
    public partial class ExclusionsView : Page
    {
        private Windows.SelectProcessesWindow? _addProcessesWindow;
        private bool _isClosing;
        private bool _isLoaded;
        private SettingsWindow _settingsWindow;
        /// <summary>
        /// Hidden rather than Collapsed, so the marker keeps its space in the layout.
        /// </summary>
        public Visibility ProVersionMarkerVisibility => !AppCore.ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Visible : Visibility.Hidden;
        public ExclusionsView()
        {
            InitializeComponent();
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                AddProcessButton.IsEnabled = false;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _settingsWindow = SettingsWindow.GetSettingsWindow(this);
            _settingsWindow.Activated += SettingsWindow_Activated;
            foreach (string item in BriroTix.Settings.Instance.Exclusions.Items)
            {
                AddManagedProgram(item);
            }

            if (BriroTix.Settings.Instance.Exclusions.ExclusionMode == ExclusionsType.ExclusionModeType.BlackList)
            {
                BlackListCheckbox.IsChecked = true;
            }
            else
            {
                WhiteListCheckbox.IsChecked = true;
            }

            DisableInGameModeToggleSwitch.IsOn = BriroTix.Settings.Instance.Exclusions.DisableOnGameMode;
            UpdateControls();

            // Set last because setting IsChecked and IsOn above raises the Checked and Toggled
            // handlers. Until this flag is set they return early, so loading never writes settings
            // or re-runs the dim checks.
            _isLoaded = true;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded can arrive before Loaded has set the window. Then there is no handler to
            // detach.
            if (_settingsWindow == null)
            {
                return;
            }

            _settingsWindow.Activated -= SettingsWindow_Activated;
        }

        private void SettingsWindow_Activated(object? sender, EventArgs e)
        {
            // Activating the settings window closes the add window, except while that window is
            // already closing, which avoids a second Close call from inside its own Closing, or
            // while it asks to stay open.
            if (_isClosing || (_addProcessesWindow?.BrowserOpened ?? false))
            {
                return;
            }

            _addProcessesWindow?.Close();
            _addProcessesWindow = null;
        }

        private void AddProcessButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one add window at a time. The field is reset to null when that window closes,
            // which allows a new one.
            if (_addProcessesWindow != null)
            {
                return;
            }

            // The window receives a new set built from the current items, not the settings list
            // itself.
            _addProcessesWindow = new Windows.SelectProcessesWindow(
                BriroTix.Settings.Instance.Exclusions.Items?.ToHashSet())
            {
                Owner = Window.GetWindow(this)
            };

            _addProcessesWindow.Closing += AddProcessesWindow_Closing;
            _addProcessesWindow.Closed += AddProcessesWindow_Closed;

            _addProcessesWindow.SelectedProgramFileChanged += AddProcessesWindow_ProcessesAdded;
            _addProcessesWindow.Show();
        }

        private void UpdateControls()
        {
            // Choosing a mode needs at least one program. With an empty list the mode choice is
            // disabled and the hint is shown.
            if (BriroTix.Settings.Instance.Exclusions.Items.Any())
            {
                RequestAddProcessesNote.Visibility = Visibility.Collapsed;
                ExclusionModes.IsEnabled = true;
            }
            else
            {
                RequestAddProcessesNote.Visibility = Visibility.Visible;
                ExclusionModes.IsEnabled = false;
            }
        }

        public bool ContainsInExclusionManagedPrograms(string programName)
        {
            return BriroTix.Settings.Instance.Exclusions.Items.Any(exclusionsItem => programName == exclusionsItem);
        }

        private void AddManagedProgram(string programName)
        {
            Controls.ProcessItemControl exclusionSetting = new Controls.ProcessItemControl(programName)
            {
                MinWidth = 460
            };

            exclusionSetting.AddDeleteRequested(ExclusionSetting_Deleted);

            ProgramsListView.Items.Add(new ListViewItem
            {
                Content = exclusionSetting
            });
        }

        private void
            ExclusionSetting_Deleted(object? sender, EventArgs e)
        {
            if (sender is not Controls.ProcessItemControl row)
            {
                return;
            }

            // The row's parent is the ListViewItem wrapper created in AddManagedProgram, so
            // removing it takes the whole entry out of the list.
            ProgramsListView.Items.Remove(row.Parent);
            BriroTix.Settings.Instance.Exclusions.Items.Remove(row.GetProcessName());

            UpdateControls();
            BriroTix.Settings.Save();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ApplyExclusionMode));
        }

        private void AddProcessesWindow_ProcessesAdded(object? sender, EventArgs e)
        {
            Windows.SelectProcessesWindow? allProcessesWindow = sender as Windows.SelectProcessesWindow;
            if (allProcessesWindow == null)
            {
                return;
            }

            // A program already in the list is ignored, so no duplicate row or settings entry is
            // added.
            if (ContainsInExclusionManagedPrograms(allProcessesWindow.SelectedProgramFile))
            {
                return;
            }

            AddManagedProgram(allProcessesWindow.SelectedProgramFile);
            BriroTix.Settings.Instance.Exclusions.Items.Add(allProcessesWindow.SelectedProgramFile);
            UpdateControls();
            WindowManagement.WindowManager.ApplyExclusionMode();
            BriroTix.Settings.Save();
        }

        private void BlackListCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
            {
                return;
            }

            BriroTix.Settings.Instance.Exclusions.ExclusionMode = ExclusionsType.ExclusionModeType.BlackList;
            WindowManagement.WindowManager.ApplyExclusionMode();
        }

        private void WhiteListCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
            {
                return;
            }

            BriroTix.Settings.Instance.Exclusions.ExclusionMode = ExclusionsType.ExclusionModeType.WhiteList;
            WindowManagement.WindowManager.ApplyExclusionMode();
        }

        private void DisableOnGameModeToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
            {
                return;
            }

            BriroTix.Settings.Instance.Exclusions.DisableOnGameMode = DisableInGameModeToggleSwitch.IsOn;
            if (BriroTix.Settings.Instance.Exclusions.DisableOnGameMode)
            {
                WindowManagement.WindowManager.EnableGameModeCheck();
            }
            else
            {
                WindowManagement.WindowManager.DisableGameModeCheck();
            }
        }

        private void GoPro_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _settingsWindow.ShowView(global::Views.WindowView.LicenseView);
        }

        private void AddProcessesWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Cleared again in AddProcessesWindow_Closed. Between the two events,
            // SettingsWindow_Activated leaves the window alone.
            _isClosing = true;
        }

        private void AddProcessesWindow_Closed(object? sender, EventArgs e)
        {
            _addProcessesWindow = null;
            _isClosing = false;
        }
    }
}
