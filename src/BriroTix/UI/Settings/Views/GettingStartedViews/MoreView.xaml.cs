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
    /// gal view value as the others in its group.
    /// </summary>
    private void ToolBarText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        S3.YA.J4W().lF(uaT.gal.ToolBarView);
    }

    private void HideInactiveText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        S3.YA.J4W().lF(uaT.gal.HideInactiveView);
    }

    private void FeaturesText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        S3.YA.J4W().lF(uaT.gal.FeaturesView);
    }

    private void ExclusionsText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        S3.YA.J4W().lF(uaT.gal.ExclusionsView);
    }
}
