/*
 * Code-behind for the anchor drag tips page; it only loads the page's XAML, which declares no
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace AnchorsDragTips
{
    /// <summary>
    /// Interaction logic for AnchorsDragTipsView.xaml
    /// </summary>
    public partial class AnchorsDragTipsPage : Page
    {
        public AnchorsDragTipsPage()
        {
            InitializeComponent();
        }
    }
}
