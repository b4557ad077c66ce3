using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SourceChord.FluentWPF;
using Unclassified.TxLib;
using BriroTix.UI.Settings.Controls;
using ProcessSelectorWindow = BriroTix.UI.Settings.Views.Windows.SelectProcessesWindow;
using ContentDialog = CloseDialog.CloseDialogWindow;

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
      if (BriroTix.Settings.Instance.Features.Shrink.EnableInteractForSpecificApps)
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
      foreach (var process in BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps)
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
      _processSelectorWindow = new ProcessSelectorWindow(BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps)
      {
        Owner = Window.GetWindow(this)
      };
      _processSelectorWindow.Closed += OnProcessSelectorWindowClose;
      _processSelectorWindow.SelectedProgramFileChanged += OnProcessSelected;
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
      if (BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps.Contains(window.SelectedProgramFile))
      {
        return;
      }
      AddToListView(window.SelectedProgramFile);
      BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps.Add(window.SelectedProgramFile);
      BriroTix.Settings.Save();
    }

    private void OnRemoveConfigurationButtonClick(object? sender, EventArgs e)
    {
      if (sender is not ProcessItemControl button)
      {
        return;
      }
      // button.Parent is the ListViewItem that wraps it in AddToListView, so this removes the
      // whole row.
      ProgramsListView.Items.Remove(button.Parent);
      BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps.Remove(button.GetProcessName());
      BriroTix.Settings.Save();
      // Only removal reapplies mouse interaction to the windows; adding an app does not.
      WindowManagement.WindowManager.SetCompactMode();
    }

    private void AddToListView(string processName)
    {
      ProcessItemControl accountButton = new(processName)
      {
        MinWidth = 350
      };
      accountButton.AddDeleteRequested(OnRemoveConfigurationButtonClick);
      ProgramsListView.Items.Add(new ListViewItem { Content = accountButton });
    }

    private void OnShrinkSpecificAppsChecked(object sender, RoutedEventArgs e)
    {
      BriroTix.Settings.Instance.Features.Shrink.EnableInteractForSpecificApps = true;
    }

    private void OnShrinkAllAppsChecked(object sender, RoutedEventArgs e)
    {
      BriroTix.Settings.Instance.Features.Shrink.EnableInteractForSpecificApps = false;
    }

    private void OnRestoreDefaultButtonClick(object sender, RoutedEventArgs e)
    {
      // ToHashSet builds a new set, so later edits leave the predefined list untouched.
      BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps = BriroTix.Settings.FeaturesType.ShrinkType.DefaultMouseInteractApps.ToHashSet();
      LoadConfiguration();
      BriroTix.Settings.Save();
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
      // Closing is allowed in all-apps mode or with a non-empty list; specific mode with no apps
      // shows the warning instead.
      if (!BriroTix.Settings.Instance.Features.Shrink.EnableInteractForSpecificApps
          || BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps.Count > 0)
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
      BriroTix.Settings.Instance.Features.Shrink.EnableMouseInteract = false; // Disable interact when user close the config window
      OnNoAppSelected?.Invoke();
    }

    private void OnNoAppWarningDialogClosed(object? sender, EventArgs e)
    {
      _noAppWarningDialog = null;
    }
  }
}
