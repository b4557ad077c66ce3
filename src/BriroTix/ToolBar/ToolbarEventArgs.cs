using System.Runtime.InteropServices;

namespace BriroTix.ToolBar
{
    /// <summary>
    /// The per-window toolbar message sent over the "WINTOP_ADMINHELPER_TB" pipe by the elevated
    /// helper (ManagedWindow.SaveWindowConfig/DeleteWindowConfig) and read by
    /// WindowManager.OnAdminHelperMessage. The pipe classes marshal it as a fixed-size struct, so
    /// it holds only blittable-sized fields. Each message carries the window's full state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ToolbarEventArgs
    {
        public bool OpenToolbarSettings;    // open the toolbar settings page
        public nint WindowHandle;    // window handle
        public bool DeleteConfig;    // delete the window's configuration

        public bool SetTopEnable;    // SetTop.Enable

        public bool DarkModeEnable;    // DarkMode.Enable
        public bool DarkModeAutoDisable;    // DarkMode.AutoDisable
        public bool DarkModeFilterImagesV2;    // DarkMode.FilterImagesV2
        public bool DarkModeFixColors;    // DarkMode.FixColors

        public bool GlassModeEnable;    // GlassMode.Enable
        public double GlassModeBackgroundLevel;  // GlassMode.BackgroundLevel
        public int GlassModeBlurLevel;     // GlassMode.BlurLevel
        public double GlassModeBrightnessLevel;  // GlassMode.BrightnessLevel
        public bool GlassModeDarkBackground;    // GlassMode.DarkBackground
        public double GlassModeImagesLevel;  // GlassMode.ImagesLevel
        public double GlassModeTextsLevel;  // GlassMode.TextsLevel
        public bool GlassModeFilterImages;    // GlassMode.FilterImages

        public bool ShrinkModeKeepResizeRatio;    // ShrinkMode.KeepResizeRatio
        public bool ShrinkModeEnableLivePreview;    // ShrinkMode.EnableLivePreview

        public bool OpacityEnable;    // Opacity.Enable
        public byte OpacityLevel;    // Opacity.OpacityLevel
        public bool OpacityEnableClickThrough;    // Opacity.EnableClickThrough
        public bool OpacityDisableWhenMouseAbove;    // Opacity.DisableWhenMouseAbove
    }
}
