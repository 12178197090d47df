using System.Security.Principal;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace melbeRel
{
    /// <summary>
    /// Fixed-size char buffers; arrays assigned here must have exactly 300, 100 and 100 elements to
    /// marshal.
    /// </summary>
    public struct RUN_APP_INFO_EX
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 300)]
        public char[] szAppFilePath;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public char[] szAppFileName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public char[] szCmdLineParam;
    }

    // Many of the following referenced/based on either of:
    // ..\DTune\DtuneInterface\DTsrvInterface.h (includes DTuneSrvcLib.h)
    // ..\DTune\DTuneSrvcLib
    //
    // Enumarator has valid DTuneSrvcType values (hence the capital) for every SsrvType
    internal enum DTuneSrvcType
    {
	    /// <summary>
	    /// Values are sent to the service as SrvcType, so members must not be reordered or inserted
	    /// mid-list; each value is its predecessor plus one.
	    /// </summary>
	    Undefined = 0,
	    UAC_Track = 1,  // TrackUACInfo
	    WMI_Brightness_Get,
	    WMI_Brightness_Set,
	    WMI_Brightness_Levels,
	    WMI_Brightness_Supported,
	    Pivot_HPOrientation_start,
	    Pivot_HPOrientation_stop,
	    Pivot_HPOrientation_info,
	    Run_As_Admin, // RunAppInEx
	    Run_As_User, // RunAppInEx
	    TurnOffBIOSBrightnessHandling,
	    SyncDisplayMode,
	    TouchScreen_OnOff
    }

    // <summary>
    // Contains the information returned when the UAC (EUR) series of tracking functions are called
    // See: DTune/DTsrvInterface.h
    // </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TrackUACInfo
    {
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public int cbSize;
        // SrvcType == Defined value for EUR type dtune tools
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint result;
        /// <summary>
        /// Kept as 8 bytes on every platform so the packed layout matches the service regardless of
        /// process bitness.
        /// </summary>
        [MarshalAs(UnmanagedType.U8)] // an 8 byte pointer-sized hwnd
        public ulong hDTuneWnd;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint uiDTuneMsg;
    }

    // See: ..\DTune\DtuneInterface\DTsrvInterface.h
    internal struct WMI_BRIGHTNESS_LEVELS
    {
        /// <summary>
        /// No Pack attribute here, unlike the other structs, so default alignment applies.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public int cbSize;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint result;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        // WMI_BRIGHTNESS_LEVEL has 101 elements max (0-100)
        public uint count;
        /// <summary>
        /// Holds up to 101 levels (0-100); count says how many entries are valid.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=101, ArraySubType=UnmanagedType.I4)]
        public int[] levels;
    };

    /// <summary>
    /// A request that carries one DWORD, in value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MARSHAL_DWORD
    {
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public int cbSize;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint result;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint value;
    }

    /// <summary>
    /// A Run_As_Admin request: the program to run, in appInfoEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RUN_APP_INFO_EX_REQ
    {
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public int cbSize;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint result;
        public RUN_APP_INFO_EX appInfoEx;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HP_ORIENTATION
    {
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public int cbSize;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint SrvcType;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint result;
        /// <summary>
        /// Carries the request for the Pivot_HPOrientation calls; orientations and
        /// currentOrientation are filled in by the reply.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint pivotReq;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint orientations;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint currentOrientation;
        [MarshalAs(UnmanagedType.U8)] // an 8 byte pointer-sized hwnd
        public ulong hDTuneWnd;
        [MarshalAs(UnmanagedType.U4)] // 4 bytes
        public uint uiDTuneMsg;
    };
}
