using ModernWpf.Controls;
using System;
using System.Linq;
using System.Windows.Controls;
using BriroTix;

namespace BriroTix.UI.Settings.Views
{
    public partial class GettingStartedView : System.Windows.Controls.Page
    {
        private static readonly Logging.AppLogger Log = new Logging.AppLogger("7T5A6");
        private BriroTix.UI.Settings.SettingsWindow settingsWindow;

        public GettingStartedView()
        {
            this.InitializeComponent();
        }

        private void _this_Loaded(object a, System.Windows.RoutedEventArgs b)
        {
            this.settingsWindow = BriroTix.UI.Settings.SettingsWindow.GetSettingsWindow(this);

            // A failed lookup is only logged, and the field stays null.
            if (this.settingsWindow == null)
            {
                Log.ErrorAndNotify("settingsWindow is null", false);
                return;
            }
        }

        private void switchView(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            // SelectionChanged can fire with nothing added, for instance when a selection is
            // cleared.
            if (b.AddedItems.Count <= 0) return;

            System.Windows.Controls.TabItem tabItem = b.AddedItems[0] as System.Windows.Controls.TabItem;
            if (tabItem == null) return;

            System.Windows.Controls.Page page;

            // Every selection builds a new page, so a tab's page state is not kept between visits.
            // An unknown tab leaves the frame as it is.
            if (tabItem == this.SetTopTab) page = new GettingStartedViews.SetTopView();
            else if (tabItem == this.PipTab) page = new BriroTix.PipView();
            else if (tabItem == this.AnchorsTab) page = new BriroTix.Views.GettingStartedViews.AnchorsView();
            else if (tabItem == this.OpacityTab) page = new GettingStartedViews.OpacityView();
            else if (tabItem == this.DarkModeTab) page = new GettingStartedViews.DarkModeView();
            else if (tabItem == this.MoreTab) page = new GettingStartedViews.MoreView();
            else return;

            this.ContentFrame.Navigate(page);
        }

        private void ContentFrame_ContentRendered(object a, System.EventArgs b)
        {
        }
    }
}
