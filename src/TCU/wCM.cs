using System;
using System.Runtime.InteropServices;
using B4WF;
using x4Aw;

namespace TCU
{
    /// <summary>
    ///     Holds the information of a single monitor
    /// </summary>
    public class wCM
    {
        /// <summary>
        /// Writes log messages to the log file
        /// </summary>
        private readonly R4AV logger = new R4AV("FGA1F");

        /// <summary>
        /// The MONITORINFO for the monitor.
        /// </summary>
        private a4WH.N45T info;

        /// <summary>
        /// The MONITORINFOEX for the monitor.
        /// </summary>
        private a4WH.M45b monitorInfoEx;

        /// <summary>
        /// The scaling factor for the X co-ordinate.
        /// </summary>
        private double scaleX;

        /// <summary>
        /// The scaling factor for the Y co-ordinate.
        /// </summary>
        private double scaleY;

        /// <summary>
        ///     Gets the handle for the monitor
        /// </summary>
        public nint UCJ()
        {
            return handle;
        }

        /// <summary>
        ///     Sets the handle for the monitor
        /// </summary>
        /// <param name="value"></param>
        private void SetHandle(nint value)
        {
            handle = value;
        }

        /// <summary>
        /// The handle for the monitor.
        /// </summary>
        private nint handle = IntPtr.Zero;

        /// <summary>
        ///     Gets the MONITORINFO for the monitor
        /// </summary>
        public a4WH.N45T Info {
            get => info;
            private set => info = value;
        }

        /// <summary>
        ///     Gets the MONITORINFOEX for the monitor
        /// </summary>
        public a4WH.M45b NCI()
        {
            return monitorInfoEx;
        }

        /// <summary>
        ///     Sets the MONITORINFOEX for the monitor
        /// </summary>
        private void SetMonitorInfoEx(a4WH.M45b value)
        {
            monitorInfoEx = value;
        }

        /// <summary>
        ///     Gets the scaling factor for the X co-ordinate
        /// </summary>
        public double QCd()
        {
            return scaleX;
        }

        /// <summary>
        ///     Sets the scale for the X co-ordinate
        /// </summary>
        private void SetScaleX(double value)
        {
            scaleX = value;
        }

        /// <summary>
        ///     Gets the scaling factor for the Y co-ordinate
        /// </summary>
        public double yCv()
        {
            return scaleY;
        }

        /// <summary>
        ///     Sets the scale for the Y co-ordinate
        /// </summary>
        private void SetScaleY(double value)
        {
            scaleY = value;
        }

        /// <summary>
        ///     Used for initial loading of Monitor Settings
        /// </summary>
        /// <param name="monitorHandle">Handle of the monitor</param>
        public wCM(nint monitorHandle)
        {
            logger.Info($"Loading monitor {monitorHandle}");
            SetHandle(monitorHandle);
            // LoadMonitor reads the handle through UCJ, so it must be set first.
            LoadMonitor();
            logger.Info($"Monitor loaded: {this}");
        }

        /// <summary>
        ///     Performs the obtaining of the monitor
        /// </summary>
        private void LoadMonitor()
        {
            Info = new a4WH.N45T();
            a4WH.d4Ww(UCJ(), Info);

            // The size field must be set before the call, because the structure's size is given by
            // its caller.
            var infoEx = new a4WH.M45b
            {
                N451 = (short)Marshal.SizeOf(typeof(a4WH.M45b))
            };
            a4WH.s4ap(Info.E45g, -1, ref infoEx);
            SetMonitorInfoEx(infoEx);

            // scaleX is S458 over the width of X45Z, and scaleY is the inverse. Example: S458 2560
            // over a width of 1707 gives 1.5 and about 0.667.
            SetScaleX((double)NCI().S458 / (Info.X45Z.Right - Info.X45Z.Left));
            // The division is in double, so a zero width or a zero S458 yields Infinity or NaN,
            // not an exception.
            SetScaleY((double)(Info.X45Z.Right - Info.X45Z.Left) / NCI().S458);
        }

        /// <summary>
        ///     ToString that returns the X,Y,W and H values
        /// </summary>
        public override string ToString()
        {
            // Info is read with ?. so ToString does not throw when Info is null.
            return
                $"[Handle: {UCJ()} X: {NCI().f45M}, Y: {NCI().W45U}, W: {NCI().S458}, H: {NCI().f45C}, rcMonitor: {Info?.X45Z.Left},{Info?.X45Z.Top},{Info?.X45Z.Right},{Info?.X45Z.Bottom}]";
        }
    }
}
