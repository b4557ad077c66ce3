/*
 * Displays a spinning icon in a plain window; the constructor applies the shell's language setting
 * before InitializeComponent builds the content.
 */
using SourceChord.FluentWPF;
using System.Windows;
using System.Windows.Controls;

namespace LicenseLoading
{
    /// <summary>
    /// Interaction logic for LoadingLicenseWindow.xaml
    /// </summary>
    public partial class LoadingLicenseWindow : AcrylicWindow
    {
        public LoadingLicenseWindow()
        {
            AppCore.ShellApplication.GetAppInstance()?.SetDefinedLanguage(false);
            InitializeComponent();
        }
    }
}
