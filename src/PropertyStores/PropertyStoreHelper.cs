/*
 * The shell property store of a window (SHGetPropertyStoreForWindow), through which
 * WindowNative.SetAppUserModelId gives a window its own AppUserModelID and so its own taskbar
 * group.
 */
using System;
using System.Runtime.InteropServices;

namespace PropertyStores
{
    public static class PropertyStoreHelper
    {
        /// <summary>The window's property store, or null when the shell refuses it.</summary>
        public static IPropertyStore GetPropertyStore(IntPtr hWnd)
        {
            Guid iid = typeof(IPropertyStore).GUID;
            return SHGetPropertyStoreForWindow(hWnd, ref iid, out IPropertyStore store) == 0 ? store : null;
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetPropertyStoreForWindow(IntPtr hWnd, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);

        [DllImport("ole32.dll")]
        private static extern int PropVariantClear(ref PropVariant value);

        /// <summary>IPropertyStore; member order fixes the vtable slots.</summary>
        [ComImport]
        [Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IPropertyStore
        {
            [PreserveSig]
            int GetCount(out uint count);

            [PreserveSig]
            int GetAt(uint index, out PropertyKey key);

            [PreserveSig]
            int GetValue(ref PropertyKey key, out PropVariant value);

            [PreserveSig]
            int SetValue(ref PropertyKey key, ref PropVariant value);

            [PreserveSig]
            int Commit();
        }

        /// <summary>PROPERTYKEY.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct PropertyKey
        {
            public Guid FormatId;
            public uint PropertyId;

            /// <summary>PKEY_AppUserModel_ID.</summary>
            public static PropertyKey AppIdKey => new PropertyKey { FormatId = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), PropertyId = 5 };
        }

        /// <summary>PROPVARIANT, used here only for strings (VT_LPWSTR).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PropVariant : IDisposable
        {
            public ushort VarType;
            public ushort Reserved1;
            public ushort Reserved2;
            public ushort Reserved3;
            public IntPtr Value;
            public IntPtr Value2;

            public static PropVariant FromString(string text) => new PropVariant { VarType = 31, Value = Marshal.StringToCoTaskMemUni(text) };

            /// <summary>Frees the string; a never-filled value is left as it is.</summary>
            public void Dispose() => PropVariantClear(ref this);
        }
    }
}
