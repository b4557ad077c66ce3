using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Wizards.AnchorsTipsWizard.Views
{
    public partial class AnchorsDragTipsView : Page
    {
        /// <summary>
        /// Page holds no handlers and reads or writes no settings.
        /// </summary>
        public AnchorsDragTipsView()
        {
            InitializeComponent();
        }
    }
}
