/*
 * Declares the Windows display, GDI, memory and power calls the display library makes, with the
 * structures and flags they exchange. Display work goes through EnumDisplayDevices to find
 * adapters and their monitors by index, EnumDisplaySettings(Ex) to fill a DEVMODE for one mode or
 * the current one, and ChangeDisplaySettingsEx to apply a DEVMODE whose dmFields mark the members
 * to use. Callers set DISPLAY_DEVICE.cb and DEVMODE.dmSize to the marshalled struct size before
 * each call, since Windows reads the struct's size from them. EnableSleep is the one member with
 * logic of its own.
 */
using System;
using System.Runtime.InteropServices;

namespace telviVia
{
    /// <summary>
    /// The Windows calls, structures and constants of the display library.
    /// </summary>
    public static unsafe class Win32
    {
        /// <summary>
        /// Passed as modeNum to EnumDisplaySettings(Ex) to get the mode in use. The mode list
        /// itself is walked from 0 upward until the call returns false.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;
        public const uint CDS_UPDATEREGISTRY = 0x00000001;
        public const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x00000001;
        public const uint DISPLAY_DEVICE_PRIMARY_DEVICE = 0x00000004;
        public const int DMDO_DEFAULT = 0;
        /// <summary>
        /// These are counterclockwise rotations from DMDO_DEFAULT. Moving between 0/180 and 90/270
        /// needs dmPelsWidth and dmPelsHeight swapped in the DEVMODE passed to
        /// ChangeDisplaySettingsEx.
        /// </summary>
        public const int DMDO_90 = 1;
        public const int DMDO_180 = 2;
        public const int DMDO_270 = 3;
        public const uint DM_DISPLAYORIENTATION = 0x00000080;
        /// <summary>
        /// These are dmFields bits, and ChangeDisplaySettingsEx takes only the members whose bit is
        /// set. For example, DM_PELSWIDTH | DM_PELSHEIGHT changes the resolution and keeps the
        /// refresh rate.
        /// </summary>
        public const uint DM_PELSWIDTH = 0x00080000;
        public const uint DM_PELSHEIGHT = 0x00100000;
        public const uint DM_DISPLAYFREQUENCY = 0x00400000;
        /// <summary>
        /// GetDeviceCaps index for pixels per logical inch across. Divided by
        /// USER_DEFAULT_SCREEN_DPI it gives the scale, e.g. 144 / 96 = 1.5 for 150%.
        /// </summary>
        public const int LOGPIXELSX = 88;
        public const int USER_DEFAULT_SCREEN_DPI = 96;

        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        /// <summary>
        /// Results of ChangeDisplaySettingsEx. Restart means the mode takes effect only after a
        /// restart, and negative values mean nothing was changed.
        /// </summary>
        public enum DISP_CHANGE : int
        {
            Successful = 0,
            Restart = 1,
            Failed = -1,
            BadMode = -2,
            NotUpdated = -3,
            BadFlags = -4,
            BadParam = -5
        }

        /// <summary>
        /// Display-device form of DEVMODEW, with dmPosition, dmDisplayOrientation and
        /// dmDisplayFixedOutput in the union. Windows reads it by offset, so the order and widths
        /// of the fields must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public uint dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            public uint dmDisplayFrequency;
            public uint dmICMMethod;
            public uint dmICMIntent;
            public uint dmMediaType;
            public uint dmDitherType;
            public uint dmReserved1;
            public uint dmReserved2;
            public uint dmPanningWidth;
            public uint dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public uint StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            /// <summary>
            /// Registry path in \Registry\Machine\ form, which Reg.ConvertSymbolicLink turns into a
            /// key name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsExW", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplaySettingsEx(string deviceName, int modeNum, ref DEVMODE devMode, uint flags);

        [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
        public static extern DISP_CHANGE ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplayDevices(string device, uint devNum, ref DISPLAY_DEVICE displayDevice, uint flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(HandleRef hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(HandleRef hWnd, HandleRef hDC);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(HandleRef hdc, int index);

        /// <summary>
        /// RtlMoveMemory copies length bytes and allows the two ranges to overlap.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(byte* dest, byte* src, int length);

        /// <summary>
        /// Size in bytes of a global memory block; 0 when the handle is not valid.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GlobalSize(IntPtr hMem);

        /// <summary>
        /// Trims the given process's working set, moving its pages out of physical memory.
        /// </summary>
        [DllImport("psapi.dll")]
        public static extern bool EmptyWorkingSet(IntPtr hProcess);

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Lets the system and the display sleep again, or keeps both awake until allowed again.
        /// </summary>
        public static void EnableSleep(bool enable)
        {
            // ES_CONTINUOUS alone clears an earlier requirement. Together with the two REQUIRED
            // flags it holds them until the next call, instead of resetting the idle timer once.
            // The request belongs to the calling thread.
            SetThreadExecutionState(enable ? ES_CONTINUOUS : ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }
    }
}
