/*
 * The coloured frame drawn around a window that is set on top. ManagedWindow creates, places,
 * sizes and closes it; the frame itself is a topmost, transparent, click-through tool window that
 * never takes focus, with a border in the set-on-top highlight colour and thickness. Its handle is
 * made in the constructor, as ManagedWindow may place it before it is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace HighlighterBoxes
{
    public class HighlighterBoxWindow : Window
    {
        /// <summary>Corner radius of a rounded (Windows 11) window frame, in DIPs.</summary>
        private const double RoundedCornerRadius = 8;

        private readonly Border border = new Border();
        private bool isRounded;

        public HighlighterBoxWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            IsHitTestVisible = false;
            Content = border;
            ApplyThemeColors();
            // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: clicks pass through to the
            // window underneath and the frame stays out of Alt+Tab.
            SourceInitialized += (s, e) => Platform.WindowNative.AddWindowExStyle(GetWindowHandle(), 0x20u | 0x80u | 0x8000000u);
            new WindowInteropHelper(this).EnsureHandle();
        }

        public IntPtr GetWindowHandle() => new WindowInteropHelper(this).Handle;

        public bool GetIsRounded() => isRounded;

        public void ApplyRoundedCorners()
        {
            border.CornerRadius = new CornerRadius(RoundedCornerRadius);
            isRounded = true;
        }

        public void RemoveRoundedCorners()
        {
            border.CornerRadius = new CornerRadius(0);
            isRounded = false;
        }

        /// <summary>Takes the colour and thickness from the set-on-top settings.</summary>
        public void ApplyThemeColors()
        {
            var setTop = BriroTix.Settings.Instance.Features.SetTop;
            border.BorderBrush = new SolidColorBrush(setTop.HighLightColor.AsWindowsMediaColor());
            border.BorderThickness = new Thickness(setTop.BorderThickness);
        }
    }
}
