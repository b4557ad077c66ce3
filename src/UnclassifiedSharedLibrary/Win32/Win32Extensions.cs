using System;
using System.Windows.Forms;

namespace UnclassifiedSharedLibrary.Win32
{
    public static class Win32Extensions
    {
        public static int ZeroIfNegative(this int a)
        {
            if (a < 0) { return 0; }
            return a;
        }
        public static double ZeroIfNegative(this double a)
        {
            // Negated so NaN also yields 0; a plain a < 0 test would pass NaN through.
            if (!(a >= 0)) { return 0; }
            return a;
        }
        public static bool IsCloseTo(this double a, double b)
        {
            // Fixed absolute tolerance of 1e-7, not scaled to the size of a or b.
            return Math.Abs(a - b) < 0.0000001;
        }
    }
}
