/*
 * Code-behind for the advanced features settings page; it only loads the page's XAML.
 */
using System.Windows.Controls;

namespace BriroTix.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for FeaturesView.xaml
    /// </summary>
    public partial class FeaturesView : Page
    {
        public FeaturesView()
        {
            InitializeComponent();
        }
    }
}
