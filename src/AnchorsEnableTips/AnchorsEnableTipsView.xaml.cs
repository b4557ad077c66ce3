/*
 * Code-behind for the anchor enable tips page; it only loads the page's XAML, which declares no
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace AnchorsEnableTips
{
    /// <summary>
    /// Interaction logic for AnchorsEnableTipsView.xaml
    /// </summary>
    public partial class AnchorsEnableTipsPage : Page
    {
        public AnchorsEnableTipsPage()
        {
            InitializeComponent();
        }
    }
}
