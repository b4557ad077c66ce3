/*
 * Hosts a sequence of pages in one frame and steps through them with Back, Next and Finish, while
 * Cancel closes at any time. CurrentStep indexes WizardPages, and every move navigates the frame
 * before refreshing which buttons show, so the two always agree. After the window closes, the
 * caller reads GetFinished to tell a finished run from a cancelled one. The scroll area's height
 * is recomputed from element positions whenever the frame resizes. A render helper is reapplied on
 * load, resize and activation, and the process-wide render mode is reset to Default on close.
 */
using SourceChord.FluentWPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Wizard
{
    /// <summary>
    /// Interaction logic for WizardWindow.xaml
    /// </summary>
    public partial class WizardWindow : AcrylicWindow
    {

        /// <summary>
        /// Bound to the ScrollViewer's Height in the XAML, so assigning it resizes the scroll area
        /// around the frame.
        /// </summary>
        public double ScrollViewerHeight
        {
            get { return (double)GetValue(ScrollViewerHeightProperty); }
            set { SetValue(ScrollViewerHeightProperty, value); }
        }

        public static readonly DependencyProperty ScrollViewerHeightProperty =
            DependencyProperty.Register("ScrollViewerHeight", typeof(double), typeof(WizardWindow), new PropertyMetadata(0.0));

        /// <summary>
        /// Set only by FinishButton_Click; closing through Cancel or the window frame leaves it
        /// false.
        /// </summary>
        bool WasFinished = false;
        List<Page> WizardPages;
        int CurrentStep = 0;

        public bool GetFinished()
        {
            return WasFinished;
        }

        public void SetFinished(bool value)
        {
            WasFinished = value;
        }

        public List<Page> GetPages()
        {
            return WizardPages;
        }

        public void SetPages(List<Page> value)
        {
            WizardPages = value;
        }

        public WizardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null pages become an empty list, but Wizard_Loaded indexes step 0, so at least one page
        /// must be present before the window loads.
        /// </summary>
        public WizardWindow(string title, List<Page>? wizardPages = null)
            : this()
        {
            Title.Text = title;
            WizardPages = (wizardPages == null) ? new List<Page>() : wizardPages;
            UpdateNavigationButtons();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Back is Hidden rather than Collapsed, so it keeps its space. Finish appears exactly when
        /// Next is collapsed, which is on the last step: with three pages at step 2, 2 + 1 &lt; 3
        /// fails, so Next collapses and Finish shows.
        /// </summary>
        public void UpdateNavigationButtons()
        {
            BackButton.Visibility = CurrentStep > 0 ? Visibility.Visible : Visibility.Hidden;
            NextButton.Visibility = CurrentStep + 1 < WizardPages.Count ? Visibility.Visible : Visibility.Collapsed;
            FinishButton.Visibility = NextButton.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Wizard_Loaded(object sender, RoutedEventArgs e)
        {
            NavigateToCurrentStep();
            UpdateScrollViewerHeight();
            WpfExtensions.WindowExtensions.DisableHardwareRendering(this);
        }

        private void NavigateToCurrentStep()
        {
            ContentFrame.Navigate(WizardPages[CurrentStep]);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentStep <= 0)
                return;

            --CurrentStep;
            NavigateToCurrentStep();
            UpdateNavigationButtons();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentStep + 1 >= WizardPages.Count)
                return;

            ++CurrentStep;
            NavigateToCurrentStep();
            UpdateNavigationButtons();
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            WasFinished = true;
            Close();
        }

        /// <summary>
        /// The height is the buttons' top minus the frame's top minus the top container's offset.
        /// With the container at 0, the frame at 40 and the buttons at 400, the height becomes 360.
        /// </summary>
        public void UpdateScrollViewerHeight()
        {
            var topContainerPos = TopContainer.TranslatePoint(new Point(0, 0), this);
            var contentPos = ContentFrame.TranslatePoint(new Point(0, 0), this);
            var buttonsPos = ButtonsSection.TranslatePoint(new Point(0, 0), this);

            ScrollViewerHeight = buttonsPos.Y - contentPos.Y - topContainerPos.Y;
        }

        /// <summary>
        /// On the last step only Finish is toggled; on earlier steps Next is toggled together with
        /// its text and icon.
        /// </summary>
        public void SetNavigationEnabled(bool isEnabled)
        {
            if (CurrentStep + 1 == WizardPages.Count)
            {
                FinishButton.IsEnabled = isEnabled;
            }
            else
            {
                NextButton.IsEnabled = NextBtnText.IsEnabled = NextBtnIcon.IsEnabled = isEnabled;
            }
        }

        private void ContentFrame_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateScrollViewerHeight();
        }

        private void Wizard_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WpfExtensions.WindowExtensions.DisableHardwareRendering(this);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            WpfExtensions.WindowExtensions.DisableHardwareRendering(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
        }
    }
}
