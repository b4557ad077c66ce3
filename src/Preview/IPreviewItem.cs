using System;
using System.Windows;

namespace Preview
{
    /// <summary>
    /// Read-only view of a preview: its WPF window and handle, the source window's original size,
    /// and crop edges with offset corrections.
    /// </summary>
    public interface IPreviewItem
    {
        Window PreviewItemWpfWindow { get; }
        IntPtr PreviewItemHwnd { get; }
        WindowManagement.ManagedWindow WindowItem { get; }
        int OriginalWindowXSize { get; }
        int OriginalWindowYSize { get; }
        bool PreviewWithBigOffset { get; }
        bool ShowMousePreview { get; }
        bool ShowCropPreview { get; }
        int DwmCropLeftOffsetFix { get; }
        int DwmCropTopOffsetFix { get; }
        int CropLeft { get; }
        int CropTop { get; }
        int CropRight { get; }
        int CropBottom { get; }
        bool TrackWithMouse { get; }
        IntPtr CurrentMonitorHandle { get; }
        Interop2.NativeMethods.MonitorInfo CurrentMonitorInfoEx { get; }
    }
}
