using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using product.scalar;

namespace product
{
    /// <summary>
    /// A display mode with its picture settings; a profile of them is kept under the product's
    /// registry key of the user.
    /// </summary>
    public class DisplayModeItem
    {
        public static readonly string prof_current = "prof_current";
        public static readonly string prof_reset = "prof_reset";

        private DisplayMode _mode = DisplayMode.NORMAL;
        private double _brightness;
        private double _contrast;
        private ColorTemp _whitePoint = ColorTemp.NATIVE_6500;
        private double _volume = 50;

        public DisplayModeItem()
        {
        }

        public DisplayModeItem(DisplayMode mode, double brightness, double contrast, ColorTemp whitePoint)
        {
            _mode = mode;
            _brightness = brightness;
            _contrast = contrast;
            _whitePoint = whitePoint;
        }

        public DisplayModeItem(DisplayMode mode, double brightness, double contrast, ColorTemp whitePoint, double volume)
            : this(mode, brightness, contrast, whitePoint)
        {
            _volume = volume;
        }

        public DisplayMode Mode
        {
            get { return _mode; }
        }

        public double Brightness
        {
            get { return _brightness; }
        }

        public double Contrast
        {
            get { return _contrast; }
        }

        public ColorTemp WhitePoint
        {
            get { return _whitePoint; }
        }

        public double Volume
        {
            get { return _volume; }
        }

        public void SaveSettings(string profile)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SConsts.RegKeyBase + "\\" + profile))
            {
                key.SetValue("Mode", _mode.ToString());
                key.SetValue("Brightness", _brightness.ToString(CultureInfo.InvariantCulture));
                key.SetValue("Contrast", _contrast.ToString(CultureInfo.InvariantCulture));
                key.SetValue("WhitePoint", _whitePoint.ToString());
                key.SetValue("Volume", _volume.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// False, leaving this item as it was, when the profile is missing or incomplete.
        /// </summary>
        public bool LoadSettings(string profile)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SConsts.RegKeyBase + "\\" + profile))
                {
                    if (key == null)
                        return false;

                    DisplayMode mode = (DisplayMode)Enum.Parse(typeof(DisplayMode), (string)key.GetValue("Mode"));
                    double brightness = double.Parse((string)key.GetValue("Brightness"), CultureInfo.InvariantCulture);
                    double contrast = double.Parse((string)key.GetValue("Contrast"), CultureInfo.InvariantCulture);
                    ColorTemp whitePoint = (ColorTemp)Enum.Parse(typeof(ColorTemp), (string)key.GetValue("WhitePoint"));
                    _volume = double.Parse((string)key.GetValue("Volume"), CultureInfo.InvariantCulture);
                    _mode = mode;
                    _brightness = brightness;
                    _contrast = contrast;
                    _whitePoint = whitePoint;
                    return true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return false;
        }
    }

    /// <summary>
    /// The brightness, contrast and white point each display mode sets on a monitor that has no
    /// modes of its own (no VCP DCh), for a product line's section: "" or "zephir".
    /// </summary>
    public class PredefinedDisplayModesCollection
    {
        private static readonly Dictionary<string, DisplayModeItem[]> s_Sections = new Dictionary<string, DisplayModeItem[]>
        {
            { "", new DisplayModeItem[] {
                new DisplayModeItem(DisplayMode.NORMAL, 90, 50, ColorTemp.NATIVE),
                new DisplayModeItem(DisplayMode.GAME, 100, 60, ColorTemp.NATIVE_6500),
                new DisplayModeItem(DisplayMode.MOVIE, 80, 55, ColorTemp.NATIVE_6500),
                new DisplayModeItem(DisplayMode.BESTIMAGE, 70, 50, ColorTemp.NATIVE_6500) } },
            { "zephir", new DisplayModeItem[] {
                new DisplayModeItem(DisplayMode.NORMAL, 80, 50, ColorTemp.NATIVE),
                new DisplayModeItem(DisplayMode.GAME, 100, 70, ColorTemp.K9300),
                new DisplayModeItem(DisplayMode.MOVIE, 60, 60, ColorTemp.NATIVE_6500),
                new DisplayModeItem(DisplayMode.BESTIMAGE, 70, 50, ColorTemp.NATIVE_6500) } }
        };

        private readonly DisplayModeItem[] _modes;

        public PredefinedDisplayModesCollection(string section)
        {
            _modes = s_Sections[section];
        }

        /// <summary>
        /// The preset of the mode; null for a mode the section has none for.
        /// </summary>
        public DisplayModeItem GetPredefinedParameters(DisplayMode mode)
        {
            return _modes.FirstOrDefault(m => m.Mode == mode);
        }
    }

    /// <summary>
    /// DisplayMode values are the MCCS codes of VCP DCh.
    /// </summary>
    public static class DisplayModeExtension
    {
        public static int ToVesaCode(this DisplayMode mode)
        {
            return (int)mode;
        }

        public static DisplayMode FromVesaCode(this int code)
        {
            return (DisplayMode)code;
        }
    }

    public static class RALRALOR_SYSINFO
    {
        /// <summary>
        /// The display's scaler is a Blaster one, in ScalarInfo's order: it lists VCP E3h but not
        /// E2h (Vespoli); false without DDC. No Scalar is built, as one stays subscribed to the volume.
        /// </summary>
        public static bool IsBlasterSystem(IDisplayInfo disp, IConfigurationManager cfg)
        {
            try
            {
                IDdc ddc = cfg.GetPlugin(PluginNames.DDCPlugin.ToString()) as IDdc;
                return disp != null && ddc != null && !ddc.IsCapSupported(disp.DispID, ScalarConsts.kVCPxE2_VESPOLI)
                    && ddc.IsCapSupported(disp.DispID, ScalarConsts.kVCPxE3_BLASTER);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return false;
        }

        /// <summary>
        /// The files name no mark of a Zephyr system but its preset section, so this is a choice:
        /// a display whose monitor calls itself Zephyr in its EDID description.
        /// </summary>
        public static bool IsZephyrSystem(IDisplayInfo disp)
        {
            telviVia.DisplayDevInfo info = disp as telviVia.DisplayDevInfo;
            return info != null && info.Description != null && info.Description.IndexOf("zephyr", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
