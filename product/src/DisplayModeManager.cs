/*
 * Exposes the monitor's display mode, white point ("colortemp"), brightness, contrast and volume,
 * plus a combined init progress, as named data services, and adds Reset, CheckWhitePointSupported
 * and SyncRALRALORSettings commands. The constructor builds these wrappers and then asks for the
 * DDC plugin. Once that plugin is ready, OnDDCPluginReady picks the control display and binds each
 * wrapper to the first valid provider from an ordered plugin list. It also captures reset values
 * and hooks the change and session-switch handlers. A mode change runs mode_PropertyChanged, then
 * ChangeDisplayMode, then a single background worker that writes VCP220 or applies preset values
 * and then saves the mode to app settings and the registry. Brightness, contrast and white point
 * changes are saved to the current profile on a second worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows;
using DTuneInterface;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using DTuneInterface.Plugin;
using GdiPlugin;
using DTuneInterface.VM;
using DTuneInterface.DataService;

namespace product
{
    /// <summary>
    /// Works as a plugin under PluginNames.DisplayManager; m_Datas and m_Commands come from
    /// PlugInBase and hold what this class publishes.
    /// </summary>
    public class DisplayModeManager : PlugInBase
    {
        #region Global Variable Definition
        /// <summary>
        /// VCP code passed to GetDdcRange in ResetProc; its decimal value matches the "VCP98" data
        /// name used for the same control, which TryGetVcp0x62Value reads as volume.
        /// </summary>
        private const int        Vcp98  = 0x62;
        /// <summary>
        /// VCP code used for mode capability and range queries; it matches the "VCP220" data name,
        /// and its values are converted to DisplayMode with FromVesaCode.
        /// </summary>
        private const int        Vcp220 = 0xDC;

        /// <summary>
        /// Mode wrapper whose "Value" change starts a hardware mode switch, so code that only
        /// mirrors the monitor or registry sets it through UpdateModeDisablePropChangeEvent.
        /// </summary>
        private IDataService _mode;
        /// <summary>
        /// Created in InitData with no provider; CreateDisplayData later attaches the DDC or GDI
        /// "VCP20" service when one is valid.
        /// </summary>
        private IDataService _colortemp;
        /// <summary>
        /// These three wrappers stay unbound until CreateDisplayData finds a provider, so their
        /// Value can be null before that, which LoadResetValue checks.
        /// </summary>
        private IDataService _brightness;
        private IDataService _contrast;
        private IDataService _volume;
        /// <summary>
        /// Published as "InitProgress"; always set to _DdcProgress + _PivotProgress, which spans 0
        /// to 100.
        /// </summary>
        private IDataService _iInitProgress;

        /// <summary>
        /// Filled by LoadResetValue from the prof_reset profile, or built and saved on first run;
        /// while null, GetResetValues returns built-in defaults.
        /// </summary>
        DisplayModeItem     _resetValues;
        /// <summary>
        /// Per-mode brightness, contrast and white point presets, applied only when the monitor has
        /// no valid VCP220 service.
        /// </summary>
        PredefinedDisplayModesCollection _PredefinedModes;
        /// <summary>
        /// Both workers are created lazily on first use and released in Dispose; each receives one
        /// argument array per BeginInvoke.
        /// </summary>
        pelbenexSingleWorkThread _ModeChangeThread;
        pelbenexSingleWorkThread _SaveSettingsThread;
        /// <summary>
        /// Kept so that a second CreateDisplayData call and Dispose can detach the handler from the
        /// static SystemEvents.SessionSwitch event.
        /// </summary>
        SessionSwitchEventHandler _SessionSwitchHandler;

        // for init progress
        private int _PivotProgress;
        /// <summary>
        /// Pivot share is 0 or 20 and DDC share is 0 to 80; their sum is the published progress.
        /// </summary>
        private int _DdcProgress;

        /// <summary>
        /// Set in OnDDCPluginReady. When true, the monitor owns the mode: SetDisplayModeAppSettings
        /// skips the account-wide sync, and SyncUserSettings reads the mode back over DDC.
        /// </summary>
        bool _isVcp220Supported;
        /// <summary>
        /// Set on RemoteDisconnect, and cleared on RemoteConnect or once a console reconnect has
        /// pushed the normal size.
        /// </summary>
        bool _switch_from_remote_conection;

        static WorkHandlerDelegate t;

        /// <summary>
        /// Serves both as the request mask and the result mask of SyncDisplaySetting; ResetProc
        /// uses the result to see which values still need fallbacks.
        /// </summary>
        [Flags]
        private enum SyncUpdate
        {
            MODE       = 1 << 0,
            BRIGHTNESS = 1 << 1,
            CONTRAST   = 1 << 2,
            COLORTEMP  = 1 << 3,
            VOLUME     = 1 << 4,
            ALL = MODE | BRIGHTNESS | CONTRAST | COLORTEMP | VOLUME,
        }
        #endregion
        
        #region Public Methods and Properties
        /// <summary>
        /// RequestService comes last because it may call OnDDCPluginReady right away, and that
        /// needs the wrappers and mode list from InitData.
        /// </summary>
        public DisplayModeManager(IConfigurationManager iConfigMgr )
            : base(PluginNames.DisplayManager, iConfigMgr)
        {

            InitPredefinedModes();
            InitData();
            InitCommands(); 

            RequestService();
        }

        public override void Dispose()
        {
            // Interlocked.Exchange lets only the first caller, on any thread, release the workers
            // and the event subscription; base.Dispose still runs on every call.
            if (Interlocked.Exchange(ref m_disposed, 1) == 0)
            {

                if (_SaveSettingsThread != null)
                {
                    _SaveSettingsThread.Dispose();
                }

                if (_ModeChangeThread != null)
                {
                    _ModeChangeThread.Dispose();
                }
                // SystemEvents is static, so a handler left attached would keep this instance
                // alive and keep reacting to session switches.
                SystemEvents.SessionSwitch -= _SessionSwitchHandler;
            }

            base.Dispose();
        }

        /// <summary>
        /// Read fresh from the studio plugin on every access; 0 when that plugin is missing. Every
        /// DDC range and capability call uses it as the display ID.
        /// </summary>
        uint ControlDisplayID
        {
            get
            {
                var splugin = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as DTuneInterface.Plugin.IDisplayManager;
                if (splugin != null)
                    return splugin.GetControlDisplayInfo().DispID;

                return 0;
            }
        }

        #endregion

        #region Initialize predefined mode


        /// <summary>
        /// Uses "zephir" as the preset collection key on systems IsZephyrSystem accepts; otherwise,
        /// and when the studio plugin is absent, it uses an empty key.
        /// </summary>
        void InitPredefinedModes()
        {
            var splugin = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
            if (splugin != null)
            {
                var displayinfo = splugin.GetControlDisplayInfo();
                // zephyr RT - to create DMM section properly
                if (RALRALOR_SYSINFO.IsZephyrSystem( displayinfo))
                {
                    _PredefinedModes = new PredefinedDisplayModesCollection("zephir");
                }
                else
                {
                    _PredefinedModes = new PredefinedDisplayModesCollection(string.Empty);// 3A product
                }
            }
            else
            {
                _PredefinedModes = new PredefinedDisplayModesCollection(string.Empty);// 3A product - can't get information from DTuneStudio.
            }
        }
        #endregion

        #region Implement IDataCollection

        /// <summary>
        /// Progress is 80% of the DDC plugin's EnumProgress plus 20 for the pivot plugin. Example:
        /// EnumProgress 50 with pivot not ready gives 50*80/100 + 0 = 40; at EnumProgress 100 with
        /// pivot ready it gives 80 + 20 = 100.
        /// </summary>
        void InitData()
        {
            _iInitProgress =  new pelbenexIntBase( 0 );
            _PivotProgress = 20;      // DMM weight - 20% of the whole init progress; DDC - 80%
            var  splugin = m_iConfigMgr.GetPlugin(PluginNames.PivotPlugin.ToString());
            if( null != splugin )
            {
                // The pivot share starts at 0 only when that plugin exists but is not Ready. If
                // the plugin is absent, the 20 set above stays.
                if (splugin.Status != PluginStatus.Ready)
                {
                    PluginChanged pluginChangeHandler = delegate(object _sender, PluginChangedArgs _args)
                    {
                        if (_args.Status == PluginStatus.Ready)
                        {
                            _PivotProgress = 20;
                        }

                       // The total is recomputed on every pivot status change, not only on Ready.
                       _iInitProgress.Value = _DdcProgress + _PivotProgress;
                    };

                    splugin.m_PluginChanged += pluginChangeHandler;

                    _PivotProgress = 0;
                }
            }

            // update DDC progress
            var iDataService = m_iConfigMgr.GetData(PluginNames.DDCPlugin.ToString(), "EnumProgress");
            if (iDataService != null)
            {
                // Multiplying before the integer division keeps precision: 99 gives 7920 / 100 =
                // 79.
                _DdcProgress = (int)iDataService.Value * 80 / 100;
                if (_DdcProgress < 100) // not ready
                {
                    PropertyChangedEventHandler percentageChangeHandler = delegate(object _sender, PropertyChangedEventArgs _args)
                    {
                        if (_args.PropertyName == "Value")
                        {
                            pelbenexIntBase s = _sender as pelbenexIntBase;
                            try
                            {
                                _DdcProgress = (int)s.Value * 80 / 100;
                                _iInitProgress.Value = _DdcProgress + _PivotProgress;
                            }
                            catch (Exception e)
                            {
                                pelbenexLog.Add(e);
                            }

                            // Only this DDC handler checks for exactly 100, so the load timing is
                            // reported when a DDC update completes the total.
                            if ((int)_iInitProgress.Value == 100)
                            {
                                IPelbenexAppPerfMeter progress = System.Windows.Application.Current as IPelbenexAppPerfMeter;
                                if (null != progress)
                                {
                                    progress.StopAndReport("app loading", "DMM");
                                }
                            }
                        }

                    };
                    iDataService.PropertyChanged += percentageChangeHandler;
                }
            }
            else
            {
                // With no DDC progress service, the DDC share counts as finished.
                _DdcProgress = 80;
            }

            _iInitProgress.Value = _DdcProgress+ _PivotProgress;
            m_Datas.Add("InitProgress", _iInitProgress);

            // At startup the stored mode is written to the machine registry only; globalSync false
            // skips the account-wide sync.
            DisplayMode currentMode = GetCurrentDisplayMode();
            SyncModeRegistry( (uint)currentMode, false );
            _mode = new pelbenexEnumBase<DisplayMode>(currentMode);
            _mode.PropertyChanged += new PropertyChangedEventHandler(mode_PropertyChanged);
            // Default choices; OnDDCPluginReady replaces them with the monitor's capability list
            // when VCP220 is supported.
            _mode.Values = new DisplayMode[]{ DisplayMode.NORMAL, 
                        DisplayMode.GAME, DisplayMode.MOVIE, DisplayMode.BESTIMAGE };
            m_Datas.Add("mode", _mode);

            _colortemp = new pelbenexDataWrapper();
            m_Datas.Add("colortemp", _colortemp);

            _brightness = new pelbenexPercentage();
            m_Datas.Add("brightness", _brightness);

            _contrast = new pelbenexPercentage();
            m_Datas.Add("contrast", _contrast);

            _volume = new pelbenexPercentage();
            m_Datas.Add("volume", _volume);

            // Registration comes after all entries are added, so consumers see the full set of
            // keys.
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
        }
        #endregion

        #region Implement ICommandCollection

        void InitCommands() 
        {
            m_Commands.Add("CheckWhitePointSupported", new pelbenexCommand(CheckWhitePointSupportedProc));
            m_Commands.Add("Reset", new pelbenexCommand(ResetProc));
            // Re-reads brightness, contrast and white point from their providers, leaves mode and
            // volume alone, and always reports true.
            Func<object, object> actionSynchUserSettings = delegate(object __param)
                               {
                                   // Sync users settings
                                   SyncDisplaySetting(SyncUpdate.BRIGHTNESS | SyncUpdate.CONTRAST | SyncUpdate.COLORTEMP);
                                   return true;
                               };

            m_Commands.Add("SyncRALRALORSettings", new pelbenexCommand(actionSynchUserSettings));
            RegisterCommand(this);
        }

        #endregion

        #region DDC Plugin service

        /// <summary>
        /// Providers are tried in array order and the first one that exists and IsValid wins; null
        /// means none qualified. Example: DDC "VCP20" invalid and GDI "VCP20" valid gives the GDI
        /// service.
        /// </summary>
        private IDataService SelectDataProvider(PluginNames[] plugins, string dataname)
        {
            IDataService i_service = null;
            foreach (PluginNames name in plugins)
            {
                var iDataService = ConfigManager.GetData(name.ToString(), dataname);
                if (iDataService != null && iDataService.IsValid)
                {
                    i_service = iDataService;
                    break;
                }
            }

            return i_service;
        }

        /// <summary>
        /// If DDC is already Ready when the service is requested, setup runs now; later Ready
        /// notifications arrive through OnPluginChangeNotification.
        /// </summary>
        void RequestService()
        {
            var plugin = m_iConfigMgr.RequestPluginService(PluginNames.DDCPlugin, OnPluginChangeNotification);
            if(plugin.Status == PluginStatus.Ready)
            {
                OnDDCPluginReady();
            }
            
        }

        /// <summary>
        /// Selects the brightness step so that increase / decrease follows the levels
        /// supported by the brightness provider.
        /// </summary>
        private double SelectBrightnessInterval(IDataService source)
        {
            // The default step is 10. A VCPWraper on Windows 8 returns 1 at once, and on other
            // versions it falls through to the next check. A pelbenexDoubleBase gets 100/Count, so
            // 20 levels give a step of 5. An exception falls back to 10.
            double interval = 10d;
            if (source is DDCPlugIn.VCPWraper)
            {
                OperatingSystem os = Environment.OSVersion;
                if( os.IsWindowsEight() ) return 1 ;
            }

            // see if we need to calculate a custom interval
            if (source is pelbenexDoubleBase)
            {
                try
                {
                    interval = 100d / source.Count;
                }
                catch
                {
                    interval = 10d;
                }
            }

            return interval;
        }

        /// <summary>
        /// The order matters. Providers are bound first, the initial sync reads hardware values,
        /// and LoadResetValue may capture those values as reset values. The change handlers are
        /// attached only after that, so changes raised by the initial sync do not reach
        /// displaySettingChanged.
        /// </summary>
        private void CreateDisplayData()
        {
            var iDataService = SelectDataProvider(new PluginNames[] { PluginNames.DDCPlugin,  PluginNames.GDIPlugin }, "VCP20");
            if (iDataService != null)
            {
                // The cast relies on InitData having created _colortemp as a pelbenexDataWrapper.
                pelbenexDataWrapper dataservice = (pelbenexDataWrapper)_colortemp;
                dataservice.DataService = iDataService;
            }

            bool isUsePWMforBrightness = false;
            var splugin = m_iConfigMgr.GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
            if(null != splugin)
            {
                var displayinfo = splugin.GetControlDisplayInfo();
                // Systems that IsBlasterSystem accepts take brightness only from DDC; all others
                // try WMI, then WwanPWM, then DDC.
                if (RALRALOR_SYSINFO.IsBlasterSystem(displayinfo, m_iConfigMgr))
                {
                    isUsePWMforBrightness = true;
                }
            }

            IDataService brightness_service = null;
            if( isUsePWMforBrightness )
            {
                // 1. 14.0 device uses WWAN PWM / VCP10 to care brightness issue   - RALRALOR runs DDCPLUGIN VCP10
                //      this case happens only when DDC or GDI happens errors.  ( because there may be not vcp10  )
                brightness_service = SelectDataProvider(new PluginNames[] { PluginNames.DDCPlugin }, "VCP16");// for 14t, xt
            }
            else
            {
                // 2. 14.1 products , wmi > vcp10 - RALRALOR runs GDIPLUGIN VCP10  / WMI
                brightness_service = SelectDataProvider(new PluginNames[] { PluginNames.WmiPlugin, PluginNames.WwanPWMPlugin, PluginNames.DDCPlugin }, "VCP16");// for 14a
            }

            if(brightness_service != null)
            {
                var _percentageserivice = (_brightness as pelbenexPercentage);
                _percentageserivice.DataService = brightness_service;
                // The step depends on which provider won, so increase and decrease follow that
                // provider's levels.
                _percentageserivice.Interval = SelectBrightnessInterval(brightness_service);
            }


            iDataService = SelectDataProvider( new PluginNames[]{PluginNames.DDCPlugin, PluginNames.GDIPlugin},"VCP18");
            if (iDataService != null)
            {
                var _percentageserivice = (_contrast as pelbenexPercentage);
                _percentageserivice.DataService = iDataService;
            }

            iDataService = SelectDataProvider(new PluginNames[] { PluginNames.NotificationPlugin}, "MasterVolume");
            if (iDataService != null)
            {
                var _percentageserivice = (_volume as pelbenexPercentage);
                // Volume moves in steps of 1, unlike the brightness step chosen above.
                _percentageserivice.Interval = 1;
                _percentageserivice.DataService = iDataService;
            }

            SyncDisplaySetting(SyncUpdate.BRIGHTNESS | SyncUpdate.CONTRAST | SyncUpdate.COLORTEMP);
            LoadResetValue();
            _colortemp.PropertyChanged += new PropertyChangedEventHandler(displaySettingChanged);
            _brightness.PropertyChanged += new PropertyChangedEventHandler(displaySettingChanged);
            _contrast.PropertyChanged += new PropertyChangedEventHandler(displaySettingChanged);
            // On ConsoleConnect the handler re-reads settings. If a remote disconnect came first,
            // it also sends a 1024x768 size to the studio and pivot plugins. The remote events
            // only set or clear the flag.
            SessionSwitchEventHandler user_handler = delegate(object _sender, SessionSwitchEventArgs _args)
            {
                pelbenexLog.Info("Received SessionSwitch event, Reason={0}", _args.Reason);
                if (_args.Reason == SessionSwitchReason.ConsoleConnect) // user sign in normally.
                {
                    SyncUserSettings();

                    // disconnect DTune-R , then console connected, we need to re-init DTuneStudio due to:
                    // 1. if user enlarge DTuneStudio display in DTune-R mode, when session switch,
                    // re-initialize to normal(e.g. 1024 * 768)
                    if (_switch_from_remote_conection)
                    {
                        _switch_from_remote_conection = false;
                        DTuneInterface.Displays.Size normal_init_size = new DTuneInterface.Displays.Size(1024, 768);
                        // A fresh Size is passed to each Call because the argument goes by ref and
                        // the callee may replace it.
                        object _initSizeobj = new DTuneInterface.Displays.Size(normal_init_size);
                        m_iConfigMgr.Call(PluginNames.StudioPlugin.ToString(), "DisplayChanged", ref _initSizeobj);
                        _initSizeobj = new DTuneInterface.Displays.Size(normal_init_size);
                        m_iConfigMgr.Call(PluginNames.PivotPlugin.ToString(), "DisplayChanged", ref _initSizeobj);
                    }
                }
                else if (_args.Reason == SessionSwitchReason.RemoteConnect)
                {
                    _switch_from_remote_conection = false;
                }
                else if (_args.Reason == SessionSwitchReason.RemoteDisconnect)
                {
                    _switch_from_remote_conection = true;
                }
            };

            // The previous handler is removed first, so a repeated Ready notification does not
            // stack a second subscription.
            SystemEvents.SessionSwitch -= _SessionSwitchHandler;
            _SessionSwitchHandler = user_handler;
            SystemEvents.SessionSwitch += user_handler;
        }

        /// <summary>
        /// Looks for an attached display named \\.\DISPLAY1. A match with a non-empty manufacturer
        /// ends the search; otherwise later matches overwrite earlier ones. With no match, the
        /// control display is left unchanged.
        /// </summary>
        void SelectControlDisplay()
        {
            var splugin = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as DTuneInterface.Plugin.IDisplayManager;
            if (null != splugin)
            {
                uint? ControlDispID = null;
                var displays = splugin.GetDisplaysInfo();
                foreach (DTuneInterface.Displays.IDisplayInfo tdisp in displays)
                {
                    // check if this is the primary display
                    if ("\\\\.\\DISPLAY1".Equals(tdisp.DeviceName) && tdisp.IsAttachedToDektop)
                    {
                        ControlDispID = tdisp.DispID;
                        if (tdisp.Manufacturer.Length > 0) // prefer real, not generic monitor
                            break;
                    }
                }

                if (ControlDispID != null)
                {
                    splugin.SetControlDisplay(ControlDispID.Value);
                }
            }
        }

        void OnDDCPluginReady()
        {
            // The control display is chosen first because ControlDisplayID, used in the capability
            // checks below, reads it back from the studio plugin.
            SelectControlDisplay();
            CreateDisplayData();

            // Activate context menu
            ConfigManager_RALRALOR configManager = ConfigManager as ConfigManager_RALRALOR;
            if (configManager != null)
            {
                configManager.ActivateContextMenu();
            }

            _isVcp220Supported = IsSyncModeDDCSupported();
            if (_isVcp220Supported)
            {
                List<DisplayMode> convertedList = new List<DisplayMode>();
                DTuneInterface.Plugin.IDdc pddc = ConfigManager.GetPlugin(PluginNames.DDCPlugin.ToString()) as DTuneInterface.Plugin.IDdc;
                // The monitor reports VESA codes; each is converted to DisplayMode, so the mode
                // choices become exactly what the monitor advertises.
                List<int> capValuesHandle = pddc.GetCapSupportedValues(ControlDisplayID, Vcp220);
                foreach (int testItem in capValuesHandle)
                {
                    convertedList.Add(testItem.FromVesaCode());
                }
                _mode.Values = convertedList;
            }
        }

        void OnDDCPluginUpdate()
        {
        }

        /// <summary>
        /// Only DDC Ready and Updated notifications are acted on. Exceptions are logged here and do
        /// not propagate back to the notifying plugin.
        /// </summary>
        protected void OnPluginChangeNotification(object sender, PluginChangedArgs args)
        {
            try
            {
                if (args.Name == PluginNames.DDCPlugin)
                {
                    if (args.Status == PluginStatus.Ready)
                    {
                        OnDDCPluginReady();
                    }

                    if (args.Status == PluginStatus.Updated)
                    {
                        OnDDCPluginUpdate();
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }
        #endregion

        #region Display Mode setting

        private DisplayMode GetCurrentDisplayMode()
        {
            // Falls back to NORMAL when no "DisplayMode" setting is stored.
            return (DisplayMode)(ConfigManager.GetAppSettings("DisplayMode", DisplayMode.NORMAL));
        }

        private void SetDisplayModeAppSettings(DisplayMode mode)
        {
            ConfigManager.SetAppSettings("DisplayMode", mode);
            // The machine registry is always updated; the account-wide sync happens only when the
            // monitor does not handle the mode itself.
            SyncModeRegistry( (uint)mode, !_isVcp220Supported);// sync global settings when ddc is not supported.
        }
        #endregion


        #region Command Proc
        /// <summary>
        /// Returns true only for a ColorTemp parameter whose text matches an entry of
        /// _colortemp.Values. A null parameter, any other type, null Values or Values that do not
        /// convert give false.
        /// </summary>
        private object CheckWhitePointSupportedProc( object param )
        {
            if (param != null && param is ColorTemp)
            {
                ColorTemp test = (ColorTemp)param;
                if (_colortemp.Values != null)
                {
                    // Covariant conversion to IEnumerable<object> succeeds only for sequences of
                    // reference types, so a sequence of value types yields null here.
                    var ilist = _colortemp.Values as IEnumerable<object>;
                    if (ilist != null)
                    {
                        return IsWhitePointSupported(test, new List<object>(ilist));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matching is done by ToString, so a string entry "NATIVE_6500" matches
        /// ColorTemp.NATIVE_6500.
        /// </summary>
        private bool IsWhitePointSupported(ColorTemp test, List<object> ColorPresetList)
        {
            foreach (object o in ColorPresetList)
            {
                string preset = o.ToString();
                if (preset.Equals(test.ToString()))
                    return true;

            }
            return false;
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Calls Update on each requested wrapper and sets the flag of each one that returns true.
        /// Example: asking for ALL when only brightness and contrast update gives BRIGHTNESS |
        /// CONTRAST.
        /// </summary>
        private SyncUpdate SyncDisplaySetting(SyncUpdate UpdateFlags)
        {
            SyncUpdate SyncStatus = 0;

            if (UpdateFlags.HasFlag(SyncUpdate.BRIGHTNESS))
            {
                SyncStatus |= (_brightness.Update()) ? SyncUpdate.BRIGHTNESS : 0;
            }

            if (UpdateFlags.HasFlag(SyncUpdate.CONTRAST))
            {
                SyncStatus |= (_contrast.Update()) ? SyncUpdate.CONTRAST : 0;
            }

            if (UpdateFlags.HasFlag(SyncUpdate.VOLUME))
            {
                SyncStatus |= (_volume.Update()) ? SyncUpdate.VOLUME : 0;
            }

            if (UpdateFlags.HasFlag(SyncUpdate.COLORTEMP))
            {
                SyncStatus |= (_colortemp.Update()) ? SyncUpdate.COLORTEMP : 0;
            }

            if (UpdateFlags.HasFlag(SyncUpdate.MODE))
            {
                SyncStatus |= (_mode.Update()) ? SyncUpdate.MODE : 0;
            }

            return SyncStatus;
        }

        /// <summary>
        /// Leaves value untouched unless the DDC "VCP98" service exists, is valid and converts to
        /// double; errors are logged and give false.
        /// </summary>
        private bool TryGetVcp0x62Value(ref double value)
        {
            try
            {
                var volumeDataProvider = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP98");
                if ((null != volumeDataProvider) && (volumeDataProvider.IsValid))
                {
                    volumeDataProvider.Update();
                    value = Convert.ToDouble(volumeDataProvider.Value);
                    return true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return false;
        }

        /// <summary>
        /// A stored prof_reset profile is reused as is. Otherwise the current values are taken,
        /// with defaults of NORMAL, 90, 50 and 50 for unbound wrappers, and saved as the reset
        /// profile. Example: WMI Ready and brightness supported with Max 100 gives a reset
        /// brightness of 100 whatever the current value.
        /// </summary>
        private void LoadResetValue()
        {
            DisplayModeItem s_reset_dmmdata = new DisplayModeItem();
            if (!s_reset_dmmdata.LoadSettings(DisplayModeItem.prof_reset))
            {
                try
                {
                    DisplayMode modeval = this._mode.Value != null ? (DisplayMode)this._mode.Value : DisplayMode.NORMAL;
                    double brightnessval = this._brightness.Value != null ? (double)this._brightness.Value : 90d;

                    // for 14.1 product - update brightness max range to 100
                    var splugin = m_iConfigMgr.GetPlugin(PluginNames.WmiPlugin.ToString());
                    if ((null != splugin) && (splugin.Status == DTuneInterface.Plugin.PluginStatus.Ready))
                    {
                        bool isWmiBrightnessSupported = (bool)m_iConfigMgr.GetDataValue(PluginNames.WmiPlugin.ToString(), "IsWmiBrightnessSupported", false);
                        if (isWmiBrightnessSupported)
                        {
                            brightnessval = Convert.ToDouble(this._brightness.Max);
                        }
                    }

                    double contrastval = this._contrast.Value != null ? (double)this._contrast.Value : 50d;
                    double volume = this._volume.Value != null ? (double)this._volume.Value : 50d;
                    // The result is not checked; on failure volume keeps the wrapper value or 50.
                    TryGetVcp0x62Value(ref volume);
                    // ToColorTemp turns a null or unparsable white point into a ColorTemp value,
                    // so the reset item always has one.
                    ColorTemp WhitePoint = ToColorTemp(this._colortemp.Value);

                    pelbenexLog.Info("First Run detected. Saving Reset values. Mode={0}, Brightness={1}, Contrast={2}, White Point={3}, Volume={4}", modeval, brightnessval, contrastval, WhitePoint, volume);
                    _resetValues = new DisplayModeItem(modeval, brightnessval, contrastval, WhitePoint, volume);
                    _resetValues.SaveSettings(DisplayModeItem.prof_reset);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add("Failed to save Reset values. Exception={0}", e.Message);
                }
            }
            else
            {
                _resetValues = s_reset_dmmdata;
            }
        }

        /// <summary>
        /// Covers the case where LoadResetValue has not run or threw before assigning; the fallback
        /// carries no volume.
        /// </summary>
        private DisplayModeItem GetResetValues()
        {
            if (_resetValues != null)
                return _resetValues;
            else
                return new DisplayModeItem(DisplayMode.NORMAL, 90, 50, ColorTemp.NATIVE_6500);
        }

        /// <summary>
        /// The handler is detached so that setting the value does not start ChangeDisplayMode and
        /// write the mode back to the monitor. A new delegate removes the old one because delegate
        /// equality compares target and method.
        /// </summary>
        private void UpdateModeDisablePropChangeEvent(DisplayMode newmode)
        {
            _mode.PropertyChanged -= new PropertyChangedEventHandler(mode_PropertyChanged);
            _mode.Value = newmode;
            _mode.PropertyChanged += new PropertyChangedEventHandler(mode_PropertyChanged);
        }

        /// <summary>
        /// Runs GDI ResetAll first. If DDC is Ready and VCP04 accepts the reset, it re-reads
        /// everything and tries direct DDC reads for volume and mode. Each value still not synced
        /// then falls back to the reset values, with volume 0x32 (50). Finally it unmutes and saves
        /// the mode. The wait cursor is restored in finally even when a step throws.
        /// </summary>
        private object ResetProc(object param)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                DisplayModeItem resetoritems = GetResetValues();

                SyncUpdate status = 0;

                object result = null;
                m_iConfigMgr.Call(PluginNames.GDIPlugin.ToString(), GDI.PluginCommand.ResetAll.ToString(), ref result);

                {
                    DTuneInterface.Plugin.IDdc pddc = ConfigManager.GetPlugin(PluginNames.DDCPlugin.ToString()) as DTuneInterface.Plugin.IDdc;

                    if (null != pddc && pddc.Status == PluginStatus.Ready)
                    {
                        if (ResetDDC(pddc))
                        {
                            // Re-reading after the reset lets the wrappers show what the monitor
                            // now holds rather than stored values.
                            status = SyncDisplaySetting(SyncUpdate.ALL);
                            if (!status.HasFlag(SyncUpdate.VOLUME))
                            {
                                // Try to get VCP 62h and take its current value as volume
                                var pVcp0x62 = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP98");
                                if (null != pVcp0x62 && pVcp0x62.IsValid)
                                {
                                    // These starting values are kept only when GetDdcRange fails,
                                    // and then the flag stays unset.
                                    int min = 0, max = 100, cur = 50;
                                    if (pddc.GetDdcRange(ControlDisplayID, Vcp98, ref min, ref max, ref cur))
                                    {
                                        _volume.Value = cur;
                                        status |= SyncUpdate.VOLUME;
                                    }
                                }
                            }
                            
                            if (!status.HasFlag(SyncUpdate.MODE))
                            {
                                // Try to get VCP DCh and update Display Mode
                                var pVcpDCh = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP220");
                                if (null != pVcpDCh && pVcpDCh.IsValid)
                                {
                                    int min = 0, max = 100, cur = 0;
                                    if (pddc.GetDdcRange(ControlDisplayID, Vcp220, ref min, ref max, ref cur))
                                    {
                                        // Set with change events suppressed, so the mode read from
                                        // the monitor is not written back to it.
                                        UpdateModeDisablePropChangeEvent(cur.FromVesaCode());
                                        status |= SyncUpdate.MODE;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!status.HasFlag(SyncUpdate.MODE))
                {
                    // Also suppressed, so the fallback mode from the reset profile is only stored
                    // by SetDisplayModeAppSettings below and not sent to hardware.
                    UpdateModeDisablePropChangeEvent(resetoritems.Mode);
                }

                if (!status.HasFlag(SyncUpdate.COLORTEMP))
                {
                    _colortemp.Value = resetoritems.WhitePoint;
                }

                if (!status.HasFlag(SyncUpdate.CONTRAST))
                {
                    _contrast.Value = resetoritems.Contrast;
                }

                if (!status.HasFlag(SyncUpdate.BRIGHTNESS))
                {
                    _brightness.Value = resetoritems.Brightness;
                }

                if (!status.HasFlag(SyncUpdate.VOLUME))
                {
                    _volume.Value = 0x32;
                }

                ResetMute();

                // Because the mode was set with its handler detached, this call is what persists
                // the reset mode to app settings and the registry.
                SetDisplayModeAppSettings((DisplayMode)_mode.Value);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            return null;
        }

        /// <summary>
        /// Reports success when the DDC "VCP04" service exists and is valid, after writing 1 to it.
        /// </summary>
        private bool ResetDDC(DTuneInterface.Plugin.IDdc ddcplugin)
        {
            // When Color Temperture is set from Hotkey, DDC interface's resetALL() will reset Color Temperture as well
            IDataService prest = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP04");
            if (null != prest && prest.IsValid)
            {
                prest.Value = 1;
                return true;
            }
            return false;
        }

        private void ResetMute()
        {
            // Clears Mute only when it is currently set; no change is made when the notification
            // plugin offers no such service.
            pelbenexBoolBase s_mute = (ConfigManager.GetData(PluginNames.NotificationPlugin.ToString(), "Mute")) as pelbenexBoolBase;
            if (null != s_mute)
            {

                if ((bool)s_mute.Value)
                {
                    s_mute.Value = false;
                }
            }
        }

        /// <summary>
        /// The work runs on a single lazily created worker, with the mode passed as args[0].
        /// BROADCAST skips all hardware work but is still saved. Without a valid VCP220 the preset
        /// values are assigned; with it the VESA code is written and the settings read back.
        /// </summary>
        void ChangeDisplayMode(DisplayMode mode)
        {
            try
            {
                if (_ModeChangeThread == null)
                {
                    WorkHandlerDelegate t = delegate(int _id, object[] _args)
                    {
                        WorkItemResult ret = null;
                        try
                        {
                            DisplayMode changeMode = (DisplayMode)_args[0];
                            if (changeMode != DisplayMode.BROADCAST)
                            {
                                // Check if there is VCP DCh
                                var pvcpDCh = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP220");
                                if ((null == pvcpDCh) || !(pvcpDCh.IsValid))
                                {
                                    // Presets come from the collection chosen in
                                    // InitPredefinedModes for this mode.
                                    DisplayModeItem presetValues = _PredefinedModes.GetPredefinedParameters(changeMode);
                                    _brightness.Value = presetValues.Brightness;
                                    _contrast.Value = presetValues.Contrast;
                                    // NATIVE in a preset stands for the reset white point, the
                                    // fallback one while none was loaded.
                                    if (presetValues.WhitePoint == ColorTemp.NATIVE)
                                    {
                                        // 6500 is native value
                                        _colortemp.Value = GetResetValues().WhitePoint;
                                    }
                                    else
                                    {
                                        _colortemp.Value = presetValues.WhitePoint;
                                    }
                                }
                                else
                                {
                                    // write mode via VCP DCh
                                    pvcpDCh.Value = changeMode.ToVesaCode();
                                    // The read-back waits one second after the mode write, so it
                                    // follows the monitor's change of mode.
                                    Thread.Sleep(1000);
                                    _brightness.Update();
                                    _contrast.Update();
                                    _colortemp.Update();
                                }
                            }
                            // Runs after either branch and for BROADCAST; an exception earlier in
                            // the work item skips it.
                            SetDisplayModeAppSettings(changeMode);
                        }
                        catch (Exception e)
                        {
                            pelbenexLog.Add(e);
                        }
                        return ret;
                    };

                    _ModeChangeThread = new pelbenexSingleWorkThread(t);
                }
                // The mode travels as the work item's argument, so each queued switch carries its
                // own value.
                _ModeChangeThread.BeginInvoke(String.Empty, null, mode);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        private void mode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                try
                {
                    pelbenexEnumBase<DisplayMode> sender_mode = sender as pelbenexEnumBase<DisplayMode>;
                    if (sender_mode != null)
                    {
                        // Logging and the switch are reached only for "Value" changes raised by a
                        // pelbenexEnumBase<DisplayMode>.
                        DisplayMode sender_data = (DisplayMode)sender_mode.Value;
                        pelbenexLog.Info("RALRALOR: Switching Display mode to {0}", sender_data);
                        ChangeDisplayMode(sender_data);
                    }
                }
                catch (Exception ex)
                {
                    pelbenexLog.Add(ex);
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of mode, brightness, contrast and white point on the raising thread and
        /// passes it to the save worker, so later edits cannot alter a save in progress. Volume is
        /// not part of the saved item.
        /// </summary>
        private void displaySettingChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                try
                {
                    if (_SaveSettingsThread == null)
                    {
                        WorkHandlerDelegate t = delegate(int _id, object[] _setting)
                        {
                            WorkItemResult ret = null;
                            try
                            {
                                DisplayModeItem settting = _setting[0] as DisplayModeItem;
                                if (null != settting)
                                {
                                    settting.SaveSettings(DisplayModeItem.prof_current);
                                }
                            }
                            catch (Exception ex)
                            {
                                pelbenexLog.Add(ex);
                            }
                            return ret;
                        };
                        _SaveSettingsThread = new pelbenexSingleWorkThread(t);
                    }

                    // The casts need brightness and contrast to hold doubles; otherwise the
                    // exception is logged and this save is skipped.
                    DisplayModeItem newsettings = new DisplayModeItem((DisplayMode)_mode.Value, (double)_brightness.Value, (double)_contrast.Value, ToColorTemp(_colortemp.Value));
                    _SaveSettingsThread.BeginInvoke(String.Empty, null, newsettings);
                }
                catch (Exception ex)
                {
                    pelbenexLog.Add(ex);
                }
            }
        }

        private void SyncModeRegistry( uint mode, bool globalSync )
        {
            // The machine-scope "CurrentMode" value is written on every call; nothing is written
            // when ConfigManager is not a ConfigManager_RALRALOR.
            UpdateRegistry(DataScope.eMachine, "CurrentMode", mode);  // For RALRALOR / DTII 

            if(globalSync)
            {
                melbeRel.DTuneService.SyncDisplayModeBetweenAccounts(mode);
            }
        }

        internal void UpdateRegistry(DataScope scope, string RegTag, uint mode)
        {
            ConfigManager_RALRALOR configManager = ConfigManager as ConfigManager_RALRALOR;
            if (configManager != null)
            {
                configManager.SetRegUInt32(scope, RegTag, mode);
            }
        }

        /// <summary>
        /// Parses by text and defaults to NATIVE_6500 for null. Enum.TryParse sets ret to the
        /// enum's zero value when parsing fails, so unparsable text does not keep NATIVE_6500.
        /// Numeric text such as "3" parses as the value 3.
        /// </summary>
        private ColorTemp ToColorTemp(object value)
        {
            ColorTemp ret = ColorTemp.NATIVE_6500;
            if (value != null)
            {
                string ct = value.ToString();
                Enum.TryParse<ColorTemp>(ct, out ret);
            }
            return ret;
        }

        /// <summary>
        /// Sync non mode properties.
        /// </summary>
        private void SyncUserSettings()
        {
           _brightness.Update();
           _contrast.Update();
           _colortemp.Update();

           if (_isVcp220Supported)
           {
               // Mode will be synced using cap Vcp DCh
               SyncDDCMode();
               return;
           }
           ConfigManager_RALRALOR manager = (ConfigManager as ConfigManager_RALRALOR);
           if (manager != null)
           {
               int nValue = manager.GetRegInt(DataScope.eUser, "SyncDisplayMode", -1);
               if (nValue == -1)
               {
                   pelbenexLog.Add("DisplayModeManager: Failed to sync mode on User Switch");
               }
               else
               {
                   DisplayMode mode;
                   // An integer string always parses, even one that matches no named DisplayMode,
                   // and the mode is set without sending it to the monitor.
                   if (Enum.TryParse(nValue.ToString(), out mode))
                   {
                       UpdateModeDisablePropChangeEvent(mode);
                   }
               }
           }
           
        }

        /// <summary>
        /// Returns true when DDC is not Ready yet, doing nothing, or when the mode was read and
        /// applied. It returns false when the plugin is missing, VCP220 is invalid or the range
        /// read fails.
        /// </summary>
        internal bool SyncDDCMode()
        {
            var ddcPlugin = ConfigManager.GetPlugin(PluginNames.DDCPlugin.ToString()) as DTuneInterface.Plugin.IDdc;
            if (null != ddcPlugin)
            {
                if (ddcPlugin.Status != PluginStatus.Ready)
                {
                    return true;
                }
                // nothing to do if cap is not supported
                var pMode = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP220");
                if ((null != pMode) && (pMode.IsValid))
                {
                    int min = 0, max = 100, cur = 0;
                    if (ddcPlugin.GetDdcRange(ControlDisplayID, Vcp220, ref min, ref max, ref cur))
                    {
                        UpdateModeDisablePropChangeEvent(cur.FromVesaCode());
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only when the DDC plugin exists, is Ready and reports VCP220 capability for the
        /// current control display.
        /// </summary>
        internal bool IsSyncModeDDCSupported()
        {
            var ddcPlugin = ConfigManager.GetPlugin(PluginNames.DDCPlugin.ToString()) as DTuneInterface.Plugin.IDdc;
            return ((null != ddcPlugin) && (ddcPlugin.Status == PluginStatus.Ready) &&
                        ddcPlugin.IsCapSupported(ControlDisplayID, Vcp220));
        }
        #endregion
    }

}
