using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriroTix.DataUnits;
using SourceChord.FluentWPF;

namespace BriroTix.UI.Settings.Views.Windows
{
    /// <summary>
    /// Interaction logic for SelectProcessesWindow.xaml
    /// </summary>
    public partial class SelectProcessesWindow : AcrylicWindow
    {
        /// <summary>
        /// Notify caller that SelectedProgramFile changed.
        /// </summary>
        public event EventHandler SelectedProgramFileChanged;

        public string SelectedProgramFile { get; private set; }
        public bool BrowserOpened { get; private set; }

        private readonly HashSet<string> _programFiles = new HashSet<string>();

        public SelectProcessesWindow()
        {
            InitializeComponent();
        }
        public SelectProcessesWindow(HashSet<string> programFiles) : this()
        {
            if (programFiles != null && programFiles.Any())
            {
                // An empty or null set leaves the window's own empty set in place. The caller's
                // set is only read here.
                _programFiles = programFiles;
            }
        }


        private void CancelButtonOnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AddSelectedButtonOnClick(object sender, RoutedEventArgs e)
        {
            SelectedProgramFileChanged?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void BrowserButtonOnClick(object sender, RoutedEventArgs e)
        {
            var browser = new Microsoft.Win32.OpenFileDialog();
            browser.Filter = "EXE files (*.exe)|*.exe";

            // This is true only while the file dialog is open. It is reset below whether the user
            // picks a file or cancels.
            BrowserOpened = true;

            if (browser.ShowDialog() == true)
            {
                // Only the bare file name is kept, for example "C:\Tools\app.exe" becomes
                // "app.exe", so it has the same form as the names listed from running windows.
                SelectedProgramFile = Path.GetFileName(browser.FileName);

                SelectedProgramFileChanged?.Invoke(this, EventArgs.Empty);
                Close();
            }

            BrowserOpened = false;
        }

        private void FillListView()
        {
            var programs = new HashSet<string>();

            var windowList = new BriroTix.DataUnits.Windows();
            WindowManagement.WindowManager.EnumerateWindows(ref windowList, out _, out _, false, false, true, null);
            windowList.Refresh();

            var currentProc = Process.GetCurrentProcess();


            foreach (var window in windowList.GetList())
            {
                // Owned windows are skipped, so programs are listed only from their unowned
                // windows.
                if (window.ParentWindow() != null)
                {
                    continue;
                }

                // Exclude windows of this program
                if (window.AppKey().ToLower() == currentProc.ProcessName.ToLower() + ".exe")
                {
                    continue;
                }


                // Programs already in the caller's set are left out, compared ignoring case.
                var programExist = _programFiles.Any(p => string.Equals(p, window.AppKey(), StringComparison.CurrentCultureIgnoreCase));

                if (programExist)
                {
                    continue;
                }

                // Names are stored lowercased, so a program with several windows appears only
                // once.
                var programExists = programs.Contains(window.AppKey().ToLower());

                if (programExists)
                {
                    continue;
                }

                programs.Add(window.AppKey().ToLower());

                var listItem = new ListViewItem
                {
                    Content = new Controls.ProcessItemControl(window.AppKey()) { ShowDeleteButton = false }
                };
                ProgramsListView.Items.Add(listItem);
            }

        }


        private void SelectProcessesWindowOnLoaded(object sender, RoutedEventArgs e)
        {
            FillListView();
        }

        private void ProgramsListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listView = sender as ListView;
            var listItem = listView?.SelectedItem as ListViewItem;
            var panel = listItem?.Content as Controls.ProcessItemControl;

            // If the selection clears, SelectedProgramFile keeps its last value and the Add button
            // stays enabled.
            if (panel == null)
            {
                return;
            }

            SelectedProgramFile = panel.GetProcessName();

            AddSelectedButton.IsEnabled = true;
        }

        private void ProgramsListView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking before anything has been selected does nothing.
            if (SelectedProgramFile == null)
            {
                return;
            }

            SelectedProgramFileChanged?.Invoke(this, EventArgs.Empty);
            Close();
        }
    }
}
