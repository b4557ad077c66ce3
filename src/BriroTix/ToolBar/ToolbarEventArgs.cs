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
        public bool tcRz;    // open the toolbar settings page
        public nint NcBh;    // window handle
        public bool mcBc;    // delete the window's configuration

        public bool OcBx;    // SetTop.Enable

        public bool mcB2;    // DarkMode.Enable
        public bool JcBn;    // DarkMode.AutoDisable
        public bool zcBG;    // DarkMode.FilterImagesV2
        public bool OcBO;    // DarkMode.FixColors

        public bool XcBi;    // GlassMode.Enable
        public double vcB8;  // GlassMode.BackgroundLevel
        public int RcB9;     // GlassMode.BlurLevel
        public double rcBT;  // GlassMode.BrightnessLevel
        public bool kcBN;    // GlassMode.DarkBackground
        public double ecBS;  // GlassMode.ImagesLevel
        public double BcBL;  // GlassMode.TextsLevel
        public bool ccBQ;    // GlassMode.FilterImages

        public bool NcB7;    // ShrinkMode.KeepResizeRatio
        public bool GcBq;    // ShrinkMode.EnableLivePreview

        public bool dcBH;    // Opacity.Enable
        public byte vcBw;    // Opacity.OpacityLevel
        public bool XcBY;    // Opacity.EnableClickThrough
        public bool AcBK;    // Opacity.DisableWhenMouseAbove
    }
}
