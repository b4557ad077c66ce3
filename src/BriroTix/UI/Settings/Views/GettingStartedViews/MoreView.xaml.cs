using System.Windows;
using BriroTix;

namespace BriroTix.UI.Settings.Views.GettingStartedViews;

public partial class MoreView
{
    public MoreView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Several text blocks in the XAML share each handler, so clicking any of them passes the same
    /// page as the others in its group.
    /// </summary>
    private void ToolBarText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.ToolBarView);
    }

    private void HideInactiveText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.FeaturesView);
    }

    private void FeaturesText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.FeaturesView);
    }

    private void ExclusionsText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.ExclusionsView);
    }
}
