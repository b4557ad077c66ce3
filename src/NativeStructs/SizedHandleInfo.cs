using System;
using System.Runtime.InteropServices;

namespace NativeStructs
{
    /// <summary>
    /// Sequential layout keeps size, handle and value in declared order when marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class SizedHandleInfo
    {
        public int size;
        public IntPtr handle;
        public int value;

        public SizedHandleInfo()
        {
        }

        public SizedHandleInfo(int size)
        {
            this.size = size;
        }
    }
}
