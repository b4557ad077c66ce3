/*
 * Shows a message with an OK button and a don't-show-again box. The box's latest state is kept in
 * a field that the caller reads after the window closes.
 */
using SourceChord.FluentWPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace CloseDialog
{
    /// <summary>
    /// Interaction logic for CloseDialog.xaml
    /// </summary>
    public partial class CloseDialogWindow : AcrylicWindow
    {
        /// <summary>
        /// Follows every Checked and Unchecked change, so it holds the last state however the
        /// window is closed, not only through OK.
        /// </summary>
        bool DontShowAgain = false;

        public bool GetDontShowAgain()
        {
            return DontShowAgain;
        }

        private void SetDontShowAgain(bool value)
        {
            DontShowAgain = value;
        }

        public event System.EventHandler DoneButtonClick;

        public CloseDialogWindow()
        {
            InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SetDontShowAgain(true);
        }

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SetDontShowAgain(false);
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            DoneButtonClick?.Invoke(this, System.EventArgs.Empty);
            Close();
        }
    }
}
