/*
 * The Win32 layer: P/Invoke declarations of user32, dwmapi, gdi32, kernel32, psapi, advapi32 and
 * shell32 with the structs, enums and callbacks they take, split over NativeMethods*.cs.
 * Platform.WindowNative derives from this class and wraps the calls in plain helpers. Some
 * entry points are declared twice, with other parameter or return types or under a second name
 * (GetDpiForWindow and GetDpiForWindowUInt, SetForegroundWindow and FocusWindow, ...); both bind
 * the same export. Layouts follow the Win32 headers, so fields must not be reordered or retyped.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop2
{
    public partial class NativeMethods
    {
        #region Geometry

        /// <summary>RECT in screen pixels.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public NativeRect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        /// <summary>POINT.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativePoint
        {
            public int X;
            public int Y;

            public NativePoint(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>POINT with the lower-case fields the hover-preview code reads.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        public static IntPtr MakeLParam(int low, int high) => (IntPtr)((high << 16) | (low & 0xFFFF));

        /// <summary>MakeLParam taking the long coordinates the title-bar hit tests pass.</summary>
        public static IntPtr MakeLParam(long low, long high) => MakeLParam((int)low, (int)high);

        public static int LoWord(IntPtr value) => (int)((long)value & 0xFFFF);

        public static int HiWord(IntPtr value) => (int)(((long)value >> 16) & 0xFFFF);

        #endregion Geometry

        #region Monitors

        public enum MonitorDefault : uint
        {
            DefaultToNull = 0,
            DefaultToPrimary = 1,
            DefaultToNearest = 2,
            MONITOR_DEFAULTTONULL = DefaultToNull,
            MONITOR_DEFAULTTOPRIMARY = DefaultToPrimary,
            MONITOR_DEFAULTTONEAREST = DefaultToNearest,
            Nearest = DefaultToNearest
        }

        /// <summary>
        /// MONITORINFOEX, a class so it is passed by reference without ref. Monitor and rcMonitor
        /// are the other names of MonitorArea, Device of DeviceName; WorkArea is rcWork.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class MonitorInfo
        {
            public int Size = Marshal.SizeOf(typeof(MonitorInfo));
            public NativeRect MonitorArea;
            public NativeRect WorkArea;
            public int Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;

            public NativeRect Monitor => MonitorArea;
            public NativeRect rcMonitor => MonitorArea;
            public string Device => DeviceName;

            /// <summary>A copy, so the receiver can't change this monitor's data.</summary>
            public MonitorInfo Clone() => (MonitorInfo)MemberwiseClone();
        }

        /// <summary>
        /// DEVMODE (display fields), filled by EnumDisplaySettings. PositionX and PositionY are
        /// dmPosition, Width/PixelWidth is dmPelsWidth.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MonitorInfoEx
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int Width;
            public int Height;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int ICMMethod;
            public int ICMIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;

            public int PixelWidth => Width;
        }

        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref NativeRect monitorRect, IntPtr data);

        #endregion Monitors

        #region Windows

        /// <summary>WINDOWPLACEMENT.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowAttributeData
        {
            public int Length;
            public int Flags;
            public uint ShowCommand;
            public NativePoint MinPosition;
            public NativePoint MaxPosition;
            public NativeRect NormalPosition;

            public static WindowAttributeData Create() => new WindowAttributeData { Length = Marshal.SizeOf(typeof(WindowAttributeData)) };
        }

        /// <summary>WINDOWPOS, as carried by WM_WINDOWPOSCHANGING.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowPlacement
        {
            public IntPtr Handle;
            public IntPtr InsertAfter;
            public int X;
            public int Y;
            public int Cx;
            public int Cy;
            public uint Flags;
        }

        /// <summary>CURSORINFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowPlacement2
        {
            public int Size;
            public int Flags;
            public IntPtr Handle;
            public NativePoint Position;
        }

        /// <summary>TITLEBARINFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowPlacementInfo
        {
            public int Size;
            public NativeRect TitleBar;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public uint[] State;
        }

        /// <summary>TITLEBARINFOEX (WM_GETTITLEBARINFOEX): Values are rgstate, ElementRects are rgrect.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AppBarInfo
        {
            public uint Size;
            public NativeRect TitleBar;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public uint[] Values;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public NativeRect[] ElementRects;
        }

        /// <summary>WNDCLASSEX: Size cbSize, WindowProc lpfnWndProc, Instance hInstance, ClassName lpszClassName.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WindowClassEx
        {
            public int Size;
            public uint Style;
            public IntPtr WindowProc;
            public int ClassExtra;
            public int WindowExtra;
            public IntPtr Instance;
            public IntPtr Icon;
            public IntPtr Cursor;
            public IntPtr Background;
            public string MenuName;
            public string ClassName;
            public IntPtr SmallIcon;
        }

        /// <summary>MSG.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeMessage
        {
            public IntPtr Window;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public NativePoint Point;
        }

        /// <summary>MSLLHOOKSTRUCT; MouseData is mouseData, the wheel delta in the high word.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LowLevelMouseHookInfo
        {
            public NativePoint Point;
            public uint MouseData;
            public uint Flags;
            public uint Time;
            public UIntPtr ExtraInfo;
        }

        public static readonly IntPtr HwndTopmost = new IntPtr(-1);

        public static class HWNDInsertAfter
        {
            public static readonly IntPtr HWND_TOP = IntPtr.Zero;
        }

        /// <summary>SWP_* flags of SetWindowPos.</summary>
        public static class SetWindowPosFlags
        {
            public const uint SWP_NOSIZE = 0x0001;
            public const uint SWP_NOMOVE = 0x0002;
            public const uint SWP_NOZORDER = 0x0004;
            public const uint SWP_NOACTIVATE = 0x0010;
        }

        public enum SendMessageFlags : uint
        {
            SMTO_NORMAL = 0x0000,
            SMTO_ABORTIFHUNG = 0x0002
        }

        /// <summary>WndProc.</summary>
        public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>LowLevelMouseProc.</summary>
        public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        public delegate bool WindowEnumProc(IntPtr hWnd, IntPtr lParam);

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        #endregion Windows

        #region Events

        public enum WinEventType : uint
        {
            EVENT_SYSTEM_FOREGROUND = 0x0003,
            EVENT_OBJECT_SHOW = 0x8002,
            EVENT_OBJECT_HIDE = 0x8003
        }

        [Flags]
        public enum WinEventFlags : uint
        {
            OutOfContext = 0x0000
        }

        public delegate void WinEventProc(IntPtr hWinEventHook, int eventType, IntPtr hwnd, int idObject, int idChild, int eventThread, int eventTime);

        #endregion Events

        #region DWM

        /// <summary>DWM_THUMBNAIL_PROPERTIES; dwmapi.h packs its structs to 1 byte.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ThumbnailProperties
        {
            public uint Flags;
            public NativeRect Destination;
            public NativeRect Source;
            public byte Opacity;
            public bool Visible;
            public bool SourceClientAreaOnly;
        }

        /// <summary>DWM_THUMBNAIL_PROPERTIES with the field names the hover preview uses.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DwmThumbnailProperties
        {
            public int dwFlags;
            public NativeRect rcDestination;
            public NativeRect rcSource;
            public byte opacity;
            public bool fVisible;
            public bool fSourceClientAreaOnly;
        }

        #endregion DWM

        #region System

        /// <summary>SYSTEM_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessorInfo
        {
            public ushort ProcessorArchitecture;
            public ushort Reserved;
            public uint PageSize;
            public IntPtr MinimumApplicationAddress;
            public IntPtr MaximumApplicationAddress;
            public UIntPtr ActiveProcessorMask;
            public uint NumberOfProcessors;
            public uint ProcessorType;
            public uint AllocationGranularity;
            public ushort ProcessorLevel;
            public ushort ProcessorRevision;
        }

        /// <summary>
        /// QUERY_USER_NOTIFICATION_STATE; Active is QUNS_RUNNING_D3D_FULL_SCREEN, a full-screen
        /// game, which is what the game-mode check looks for.
        /// </summary>
        public enum SessionState
        {
            Active = 3
        }

        #endregion System
    }
}
