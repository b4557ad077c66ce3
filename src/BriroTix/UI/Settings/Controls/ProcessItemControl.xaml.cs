/*
 * Shows one process entry, the file name of a process path, with a button that asks the owner to
 * delete the entry. The full path is kept for GetProcessName. Owners subscribe through
 * AddDeleteRequested and RemoveDeleteRequested instead of a public event.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace BriroTix.UI.Settings.Controls
{
    public partial class ProcessItemControl : UserControl
    {
        #region Events
        /// <summary>
        /// Backing delegate for the delete request; it is null until a handler is added.
        /// </summary>
        private EventHandler _DeleteRequested;

        public void AddDeleteRequested(EventHandler handler)
        {
            _DeleteRequested += handler;
        }

        public void RemoveDeleteRequested(EventHandler handler)
        {
            _DeleteRequested -= handler;
        }
        #endregion

        #region Class variables
        //Starting the process file path
        private string _ProcessPath;
        #endregion

        #region Constructors
        /// <summary>
        /// The path is stored in full, and only its file name is displayed: "tools\app.exe" shows
        /// as "app.exe".
        /// </summary>
        public ProcessItemControl(string processPath)
        {
            InitializeComponent();
            SetProcessName(processPath);
            ProcessNameTextBlock.Text = Path.GetFileName(processPath);
        }

        /// <summary>
        /// This constructor leaves _ProcessPath null, so GetProcessName returns null.
        /// </summary>
        public ProcessItemControl() => InitializeComponent();
        #endregion

        #region Event processing
        private void RemoveButtonClick(object sender, RoutedEventArgs e)
        {
            // The control passes itself as sender so the owner can tell which entry to remove;
            // nothing happens when no handler is attached.
            _DeleteRequested?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Defaults to true, so the delete button setting is on unless the markup or the owner
        /// turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowDeleteButtonProperty = DependencyProperty.Register("ShowDeleteButton", typeof(bool), typeof(ProcessItemControl), new PropertyMetadata(true));
        public bool ShowDeleteButton
        {
            get { return (bool)GetValue(ShowDeleteButtonProperty); }
            set { SetValue(ShowDeleteButtonProperty, value); }
        }

        #region Properties
        //Starting the process file path
        public string GetProcessName()
        {
            return _ProcessPath;
        }

        private void SetProcessName(string value)
        {
            _ProcessPath = value;
        }
        #endregion
    }
}
