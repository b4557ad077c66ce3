using System;

namespace Cdm
{
    public static class PdF
    {
        public static int Wdf(this int value)
        {
            return value < 0 ? 0 : value;
        }

        public static double KdI(this double value)
        {
            // NaN fails the test, so it also becomes 0.
            return value >= 0 ? value : 0;
        }

        public static bool wdi(this double value, double other)
        {
            // Uses a fixed absolute tolerance of 1e-7. NaN never compares equal.
            return Math.Abs(value - other) < 0.0000001;
        }
    }
}
