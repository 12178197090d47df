/*
 * Talks DDC/CI to the monitors behind the display manager's displays and publishes the control
 * display's VCP features as data items. The constructor runs EnumMonitors once. For each display,
 * it finds the HMONITOR at the display's position, picks one physical monitor, reads its
 * capabilities string and keeps the parsed codes in m_Monitors by display ID. It then adds one
 * VCPWraper per code of the control display. The IDdc methods and the wrappers look the monitor up
 * by display ID on each call, so a display that failed enumeration just reports nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DTuneInterface;
using DTuneInterface.DataService;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using DTuneInterface.VM;

namespace DDCPlugIn
{
    /// <summary>
    /// The monitors' DDC/CI through Windows' monitor configuration API (dxva2): for each display,
    /// the physical monitor of its HMONITOR and the VCP codes its capabilities string lists. The
    /// control display's codes are data items "VCP&lt;decimal code, two digits at least&gt;".
    /// </summary>
    public class DdcPlugin : PlugInBase, IDdc
    {
        #region Windows
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;
            /// <summary>
            /// The description is a fixed 128-character UTF-16 buffer inside the structure; Pack =
            /// 1 and the Unicode char set give the layout dxva2 fills in.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }

        private const uint MONITOR_DEFAULTTONULL = 0;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint count);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetCapabilitiesStringLength(IntPtr hMonitor, out uint length);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool CapabilitiesRequestAndCapabilitiesReply(IntPtr hMonitor, byte[] capabilities, uint length);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetVCPFeatureAndVCPFeatureReply(IntPtr hMonitor, byte code, IntPtr type, out uint current, out uint maximum);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool SetVCPFeature(IntPtr hMonitor, byte code, uint value);
        #endregion

        /// <summary>
        /// A display's monitor: its handle and its VCP codes, each with the values it lists.
        /// </summary>
        private class Monitor
        {
            /// <summary>
            /// A physical-monitor handle from GetPhysicalMonitorsFromHMONITOR; every DDC call of
            /// this class goes through it.
            /// </summary>
            public IntPtr Handle;
            /// <summary>
            /// Keyed by VCP code; each list holds the values the capabilities string gave in
            /// parentheses after that code, and is empty when there were none.
            /// </summary>
            public Dictionary<int, List<int>> Codes;
        }

        /// <summary>
        /// Keyed by the display manager's DispID; it holds only displays whose monitor and
        /// capabilities were read.
        /// </summary>
        private readonly Dictionary<uint, Monitor> m_Monitors = new Dictionary<uint, Monitor>();
        /// <summary>
        /// Published as "EnumProgress": the percent of displays handled, set to 100 when
        /// enumeration ends.
        /// </summary>
        private readonly pelbenexIntBase m_EnumProgress = new pelbenexIntBase(0);

        /// <summary>
        /// Enumeration runs synchronously here, so by the time Status becomes Ready the VCP data
        /// items exist. Register comes first, so the plug-in's data collection is known to the
        /// configuration manager before its items are added.
        /// </summary>
        public DdcPlugin(IConfigurationManager iConfigMgr)
            : base(PluginNames.DDCPlugin, iConfigMgr)
        {
            Status = PluginStatus.Started;
            m_Datas.Add("EnumProgress", m_EnumProgress);
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);

            EnumMonitors();
            Status = PluginStatus.Ready;
        }

        /// <summary>
        /// The display manager's control display, 0 without one.
        /// </summary>
        internal uint ControlDisplayID
        {
            get
            {
                // The display manager is looked up under StudioPlugin's name and read on every
                // access. The wrappers therefore address whichever display is the control display
                // now, although their VCP items were made from the one at enumeration.
                IDisplayManager displays = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
                IDisplayInfo control = displays != null ? displays.GetControlDisplayInfo() : null;
                return control != null ? control.DispID : 0;
            }
        }

        private void EnumMonitors()
        {
            try
            {
                IDisplayManager displays = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
                List<IDisplayInfo> infos = displays != null ? displays.GetDisplaysInfo() : new List<IDisplayInfo>();
                int done = 0;
                foreach (IDisplayInfo info in infos)
                {
                    Monitor monitor = OpenMonitor(info);
                    if (monitor != null)
                    {
                        m_Monitors[info.DispID] = monitor;
                    }
                    // Integer percent of displays done: with 3 displays it goes 33, 66, 100. The
                    // division sits inside the loop, so an empty list never reaches it.
                    m_EnumProgress.Value = ++done * 100 / infos.Count;
                }

                Monitor control;
                // Only the control display's codes become data items, each keyed by the code in
                // decimal with at least two digits, e.g. 10h gives "VCP16" and 14h gives "VCP20".
                if (m_Monitors.TryGetValue(ControlDisplayID, out control))
                {
                    foreach (int code in control.Codes.Keys)
                    {
                        m_Datas.Add("VCP" + code.ToString("D2"), new VCPWraper(this, code));
                    }
                }
            }
            catch (Exception e)
            {
                // A failure stops enumeration and keeps the monitors found so far. Progress is
                // still set to 100 below, both then and when there are no displays.
                pelbenexLog.Add(e);
            }
            m_EnumProgress.Value = 100;
        }

        /// <summary>
        /// The physical monitor of the display's HMONITOR (the n-th for monitor n of a clone).
        /// </summary>
        private Monitor OpenMonitor(IDisplayInfo info)
        {
            // The display's Position is used as a point. With MONITOR_DEFAULTTONULL,
            // MonitorFromPoint returns a zero handle when no monitor contains it, and null is
            // returned, as on each failed call below, leaving the display out of m_Monitors.
            POINT pt = new POINT();
            pt.x = info.Position.x;
            pt.y = info.Position.y;
            IntPtr hMonitor = MonitorFromPoint(pt, MONITOR_DEFAULTTONULL);
            uint count;
            if (hMonitor == IntPtr.Zero || !GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out count) || count == 0)
                return null;

            PHYSICAL_MONITOR[] physical = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(hMonitor, count, physical))
                return null;

            Monitor monitor = new Monitor();
            // The display's monitor index picks among the physical monitors and is clamped to the
            // last one: with 1 physical monitor, an index of 2 picks entry 0.
            monitor.Handle = physical[Math.Min(info.GetMonitorIndex(info.DispID), count - 1)].hPhysicalMonitor;
            uint length;
            if (!GetCapabilitiesStringLength(monitor.Handle, out length))
                return null;
            byte[] caps = new byte[length];
            if (!CapabilitiesRequestAndCapabilitiesReply(monitor.Handle, caps, length))
                return null;
            // The reply is read as ASCII, and trailing NUL bytes are trimmed before parsing.
            monitor.Codes = ParseCapabilities(System.Text.Encoding.ASCII.GetString(caps).TrimEnd('\0'));
            return monitor;
        }

        /// <summary>
        /// The codes of the capabilities string's vcp(...) section, e.g. "vcp(10 14(05 08) 60)"
        /// gives 10h, 14h with 05h and 08h, and 60h.
        /// </summary>
        internal static Dictionary<int, List<int>> ParseCapabilities(string caps)
        {
            Dictionary<int, List<int>> codes = new Dictionary<int, List<int>>();
            // The search for the first "vcp(" ignores case, so "VCP(" also matches; without it the
            // dictionary comes back empty.
            int start = caps.IndexOf("vcp(", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return codes;

            // depth counts open parentheses, starting at 1 for the one after "vcp". The loop stops
            // when depth falls to 0 or the string ends, and last stays -1 until a top-level code
            // is seen.
            int depth = 1;
            int last = -1;
            for (int i = start + 4; i < caps.Length && depth > 0; )
            {
                char c = caps[i];
                // A run of hex digits is one value. Tracing "vcp(10 14(05 08) 60)": 10 and 14 at
                // depth 1 become codes 16 and 20, 05 and 08 at depth 2 go into code 20's list, 60
                // becomes code 96, and the final ')' ends the loop.
                if (Uri.IsHexDigit(c))
                {
                    int end = i;
                    while (end < caps.Length && Uri.IsHexDigit(caps[end]))
                        end++;
                    int value = Convert.ToInt32(caps.Substring(i, end - i), 16);
                    // Depth 1 values are codes and depth 2 values belong to the last code; deeper
                    // values are skipped. A top-level code listed twice starts again with an empty
                    // list.
                    if (depth == 1)
                    {
                        last = value;
                        codes[value] = new List<int>();
                    }
                    else if (depth == 2 && last >= 0)
                    {
                        codes[last].Add(value);
                    }
                    i = end;
                    continue;
                }
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                i++;
            }
            return codes;
        }

        /// <summary>
        /// Null for a display that was not enumerated or whose monitor could not be read, and every
        /// IDdc member checks for that.
        /// </summary>
        private Monitor GetMonitor(uint dispId)
        {
            Monitor monitor;
            m_Monitors.TryGetValue(dispId, out monitor);
            return monitor;
        }

        #region IDdc
        public List<int> GetCapSupportedValues(uint dispId, int vcp)
        {
            Monitor monitor = GetMonitor(dispId);
            List<int> values;
            if (monitor != null && monitor.Codes.TryGetValue(vcp, out values))
                return new List<int>(values);
            return new List<int>();
        }

        public bool IsCapSupported(uint dispId, int vcp)
        {
            Monitor monitor = GetMonitor(dispId);
            return monitor != null && monitor.Codes.ContainsKey(vcp);
        }

        /// <summary>
        /// The feature's current and maximum values; min is 0.
        /// </summary>
        public bool GetDdcRange(uint dispId, int vcp, ref int min, ref int max, ref int cur)
        {
            Monitor monitor = GetMonitor(dispId);
            uint current, maximum;
            // The code-type pointer is zero, so only current and maximum come back. On failure,
            // false is returned and min, max and cur keep the caller's values.
            if (monitor == null || !GetVCPFeatureAndVCPFeatureReply(monitor.Handle, (byte)vcp, IntPtr.Zero, out current, out maximum))
                return false;

            min = 0;
            max = (int)maximum;
            cur = (int)current;
            return true;
        }

        /// <summary>
        /// The value goes out as its 16 bits, so 0xE079 arrives as 0xE079 whatever its sign here.
        /// </summary>
        public void SendVCPCommand(uint dispId, int vcp, short value)
        {
            Monitor monitor = GetMonitor(dispId);
            if (monitor != null)
            {
                // The short becomes its 16 bits and widens to uint with no sign, e.g. -1 goes out
                // as 65535. The reply of SetVCPFeature is ignored, and nothing is sent for an
                // unknown display.
                SetVCPFeature(monitor.Handle, (byte)vcp, (ushort)value);
            }
        }

        /// <summary>
        /// "SendCommand" with { code, value } writes the feature and reports whether the monitor
        /// took it.
        /// </summary>
        public bool CallDdc(string cmd, uint dispId, object param, out WorkItemResult result)
        {
            // result is always null. False also comes for any other command name, fewer than two
            // arguments or an unknown display.
            result = null;
            object[] args = param as object[];
            Monitor monitor = GetMonitor(dispId);
            if (cmd != "SendCommand" || args == null || args.Length < 2 || monitor == null)
                return false;

            // args[0] must convert to a byte (0 to 255) and args[1] to a short (-32768 to 32767),
            // or Convert throws. A negative value goes out as its 16 bits, e.g. -2 as 65534.
            return SetVCPFeature(monitor.Handle, Convert.ToByte(args[0]), (ushort)Convert.ToInt16(args[1]));
        }
        #endregion
    }

    /// <summary>
    /// A VCP feature of the control display as a data item: Value is its current value, read
    /// again by Update and written to the monitor when set; Max and Values (the values the
    /// capabilities list) come from the monitor. The colour preset (14h) is a ColorTemp, its
    /// Values their names.
    /// </summary>
    public class VCPWraper : DataServiceBase<object, object>
    {
        /// <summary>
        /// VCP 14h, select color preset, whose values are shown as ColorTemp names.
        /// </summary>
        private const int ColorPreset = 0x14;
        private readonly DdcPlugin m_Ddc;
        private readonly int m_Code;
        private int m_Max;

        /// <summary>
        /// Values are fixed here from the capabilities; for 14h, a list of 05 and 08 becomes
        /// "NATIVE_6500" and "K9300". Update then reads Max and the current value; if that read
        /// fails, Max stays 0 and Value keeps its default.
        /// </summary>
        public VCPWraper(DdcPlugin ddc, int code)
        {
            m_Ddc = ddc;
            m_Code = code;
            List<int> values = ddc.GetCapSupportedValues(ddc.ControlDisplayID, code);
            Values = code == ColorPreset ? values.Select(v => (object)((ColorTemp)v).ToString()).ToList() : values.Cast<object>().ToList();
            Update();
        }

        public override bool IsValid
        {
            // Checked against the current control display on each read, so it turns false when the
            // control display becomes one without this code.
            get { return m_Ddc.IsCapSupported(m_Ddc.ControlDisplayID, m_Code); }
        }

        public override object Max
        {
            get { return m_Max; }
        }

        public override object Value
        {
            get { return base.Value; }
            set
            {
                // For 14h, a name is accepted in any letter case, e.g. "k9300" gives 8; ints, and
                // every value of other features, go through Convert.ToInt32. The value stored
                // afterwards is the one requested, not one read back from the monitor.
                int code = m_Code == ColorPreset && !(value is int) ? (int)Enum.Parse(typeof(ColorTemp), value.ToString(), true) : Convert.ToInt32(value);
                // In the default unchecked context, the short cast keeps the 16 bits: 40000
                // becomes -25536 here and still reaches the monitor as 40000.
                m_Ddc.SendVCPCommand(m_Ddc.ControlDisplayID, m_Code, (short)code);
                base.Value = ToValue(code);
            }
        }

        public override bool Update()
        {
            int min = 0, max = 0, cur = 0;
            // On a failed read, Max and Value keep what they had and false is returned.
            if (!m_Ddc.GetDdcRange(m_Ddc.ControlDisplayID, m_Code, ref min, ref max, ref cur))
                return false;

            m_Max = max;
            base.Value = ToValue(cur);
            return true;
        }

        private object ToValue(int code)
        {
            // Boxes 14h values as ColorTemp so the item's value matches the names in Values; other
            // codes stay int.
            return m_Code == ColorPreset ? (object)(ColorTemp)code : code;
        }
    }
}
