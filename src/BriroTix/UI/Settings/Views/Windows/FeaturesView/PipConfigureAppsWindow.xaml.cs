using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SourceChord.FluentWPF;
using Unclassified.TxLib;
using BriroTix.Features.Pip.MouseInteract.ProcessSelector;
using BriroTix.Ui.Settings.Views.Windows.FeaturesView.MouseControl;
using BriroTix.Ui.Settings.Windows;
using static BriroTix.ConstH;

namespace BriroTix.Ui.Settings.Views.Windows.FeaturesView
{
  /// <summary>
  ///   Interaction logic for PipConfigureAppsWindow.xaml
  /// </summary>
  public partial class PipConfigureAppsWindow
  {
    private Action? _onNoAppSelected;
    public Action? OnNoAppSelected { get => _onNoAppSelected; set => _onNoAppSelected = value; }
    private ProcessSelectorWindow? _processSelectorWindow;
    private ContentDialog? _noAppWarningDialog;

    public PipConfigureAppsWindow()
    {
      this.InitializeComponent();
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
      if (Settings.Gb().Features.Shrink.EnableInteractForSpecificApps)
      {
        EnableForSpecificCheckbox.IsChecked = true;
      }
      else
      {
        EnableForAllCheckbox.IsChecked = true;
      }
      LoadConfiguration();
    }

    private void LoadConfiguration()
    {
      // Clear first so reloading after a restore does not append to the existing rows.
      ProgramsListView.Items.Clear();
      foreach (var process in Settings.Gb().Features.Shrink.MouseInteractApps)
      {
        AddToListView(process);
      }
    }

    private void OnAddProcessButtonClick(object sender, RoutedEventArgs e)
    {
      // Only one selector window at a time; the field is cleared when that window closes, allowing
      // a new one.
      if (null != _processSelectorWindow)
      {
        return;
      }
      _processSelectorWindow = new ProcessSelectorWindow(Settings.Gb().Features.Shrink.MouseInteractApps)
      {
        Owner = Window.GetWindow(this)
      };
      _processSelectorWindow.Closed += OnProcessSelectorWindowClose;
      _processSelectorWindow.ProcessSelected += OnProcessSelected;
      _processSelectorWindow.Show();
    }

    private void OnProcessSelected(object? sender, EventArgs e)
    {
      var window = sender as ProcessSelectorWindow;
      if (null == window)
      {
        return;
      }
      // Skip names already in the set so the list shows no duplicate rows.
      if (Settings.Gb().Features.Shrink.MouseInteractApps.Contains(window.ProcessName))
      {
        return;
      }
      AddToListView(window.ProcessName);
      Settings.Gb().Features.Shrink.MouseInteractApps.Add(window.ProcessName);
      Settings.Save();
    }

    private void OnRemoveConfigurationButtonClick(object? sender, EventArgs e)
    {
      if (sender is not AccountButton button)
      {
        return;
      }
      // button.Parent is the ListViewItem that wraps it in AddToListView, so this removes the
      // whole row.
      ProgramsListView.Items.Remove(button.Parent);
      Settings.Gb().Features.Shrink.MouseInteractApps.Remove(button.ProcessName);
      Settings.Save();
      App? app = App.GetApp();
      // Only removal asks for a PiP restart; adding an app does not.
      app?.DispatchRequest(new Request(eRequest.kRestartPip));
    }

    private void AddToListView(string processName)
    {
      AccountButton accountButton = new(processName)
      {
        MinWidth = 350
      };
      accountButton.RemoveButtonClick += OnRemoveConfigurationButtonClick;
      ProgramsListView.Items.Add(new ListViewItem { Content = accountButton });
    }

    private void OnShrinkSpecificAppsChecked(object sender, RoutedEventArgs e)
    {
      Settings.Gb().Features.Shrink.EnableInteractForSpecificApps = true;
    }

    private void OnShrinkAllAppsChecked(object sender, RoutedEventArgs e)
    {
      Settings.Gb().Features.Shrink.EnableInteractForSpecificApps = false;
    }

    private void OnRestoreDefaultButtonClick(object sender, RoutedEventArgs e)
    {
      // ToHashSet builds a new set, so later edits leave the predefined list untouched.
      Settings.Gb().Features.Shrink.MouseInteractApps = Settings.Hc.Predefined.MouseInteractApps.ToHashSet();
      LoadConfiguration();
      Settings.Save();
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
      // Closing is allowed in all-apps mode or with a non-empty list; specific mode with no apps
      // shows the warning instead.
      if (!Settings.Gb().Features.Shrink.EnableInteractForSpecificApps
          || Settings.Gb().Features.Shrink.MouseInteractApps.Count > 0)
      {
        Close();
        return;
      }

      // While the warning is open, further clicks do nothing; the field resets when it closes.
      if (null == _noAppWarningDialog)
      {
        _noAppWarningDialog = new ContentDialog
        {
          Message = { Text = Tx.T("_PIP_DIALOG_NO_APPS_SELECTED_MESSAGE_") },
          Owner = Window.GetWindow(this)
        };
        _noAppWarningDialog.DoneButtonClick += OnNoAppWarningDialogButtonClick;
        _noAppWarningDialog.Closed += OnNoAppWarningDialogClosed;
        _noAppWarningDialog.Show();
      }
    }

    private void OnProcessSelectorWindowClose(object? sender, EventArgs e)
    {
      _processSelectorWindow = null;
    }

    private void OnNoAppWarningDialogButtonClick(object? sender, EventArgs e)
    {
      Close();
      // Confirming the warning closes the window and turns mouse interaction off before notifying
      // the owner.
      Settings.Gb().Features.Shrink.EnableMouseInteract = false; // Disable interact when user close the config window
      OnNoAppSelected?.Invoke();
    }

    private void OnNoAppWarningDialogClosed(object? sender, EventArgs e)
    {
      _noAppWarningDialog = null;
    }
  }
}
