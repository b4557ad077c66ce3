/*
 * Shows the paid-versus-free comparison table and has no logic beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Settings.Controls
{
    public partial class ProvsFreeTableControl : UserControl
    {
        public ProvsFreeTableControl()
        {
            InitializeComponent();
        }
    }
}
