/*
 * Coordinates one display's scalar. The constructor builds a Scalar for the display ID, probes it
 * into a ScalarInfo, and hands both to a ScalarModeManager whose ModeChanged event drives
 * OnScalarModeChanged. Entering Game mode locks input and turns off sleep, the touch screen and
 * the power button; any other mode restores them and, on Blaster systems, starts an asynchronous
 * settings sync. OSD key presses flow through Navigate, which walks a chain of navigators that
 * each return the next one, and a session ending in Game mode forces the scalar back to PC.
 */
using System;
using System.Threading;
using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.VM;
using Microsoft.Win32;
using melbeRel;
using telviVia;

namespace product.scalar
{
    public class ScalarController
    {
        private Scalar _scalar;

        private readonly ScalarInfo _info;

        private IDisplayInfo _dispInfo;

        private readonly IConfigurationManager _config;

        private IScalarNavigator _navigator;

        private ScalarModeManager _scalarModeManager;

        private DTSrvcController _dtsrvc = new DTSrvcController();

        public ScalarController(IConfigurationManager config, IDisplayInfo dispInfo)
        {
            _config = config;
            _scalar = new Scalar(config, dispInfo.DispID);
            _info = new ScalarInfo(_scalar);
            _dispInfo = dispInfo;
            // ScalarInfo must be built before the mode manager because it supplies the Nisene
            // platform flag passed here.
            _scalarModeManager = new ScalarModeManager(this, (int)dispInfo.DispID, _info.Platform == ScalarPlatform.Nisene);
            _scalarModeManager.ModeChanged += _scalarModeManager_ModeChanged;

            SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            
            pelbenexLog.Info("ScalarController initialized. Scalar={0}, DispID={1}, Firmware={2}.{3}, Brightness100={4}, Win8={5}",
                        _info.Platform, dispInfo.DispID, _info.FirmwareMajor, _info.FirmwareMinor, _info.IsBrightness101Steps,
                        Environment.OSVersion.IsWindowsEight());
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            pelbenexLog.Info("Received SessionEnding event. Reason={0}, Current Mode={1}. Switching to PC", e.Reason, GetMode());
            // Only Game mode triggers the forced switch; other modes are only logged.
            if (GetMode() == ScalarMode.Game)
            {
                _scalarModeManager.ForceSetPCMode(false);
            }
        }

        public Scalar Scalar
        {
            get { return _scalar; }
        }

        private void _scalarModeManager_ModeChanged(object sender, ScalarModeChangedArgs e)
        {
            OnScalarModeChanged(e.Mode);
        }

        public ScalarInfo Info
        {
            get { return _info; }
        }

        public IConfigurationManager Config
        {
            get { return _config; }
        }

        public IScalarNavigator Navigator
        {
            get { return _navigator; }
        }
        public void Navigate(uint scancode, int lparam)
        {
            // Scan codes that are not recognised become Select.
            ScalarCommand cmd = scancode.ToCommand();

            pelbenexLog.Info("[OSD] Scalar Controler received Navigate command={0}, lParam={1}", cmd, lparam);

            // The navigator is created on first use, and again whenever the previous step left it
            // null.
            if (_navigator == null)
            {
                _navigator = ScalarNavigatorFactory.CreateNavigator(this);
            }

            if (_navigator != null)
            {
                try
                {
                    // Each navigator returns the one for the next step, so this field holds the
                    // current OSD state between calls.
                    _navigator = _navigator.Navigate(cmd, scancode, lparam);

                    pelbenexLog.Info("[OSD] New navigator={0}", _navigator.GetType());
                    
                }
                catch (Exception e)
                {
                    pelbenexLog.Add("[OSD] Failed to navigate. Command={0}, lParam={1}. Exception={2}", cmd, lparam, e.Message);
                }
            }
            else
            {
                pelbenexLog.Add("[OSD] Failed to initialize ScalarNavigator");
            }
        }

        public ScalarMode GetMode()
        {
            return _scalarModeManager.Mode;
        }

        public void SetMode(ScalarMode mode)
        {
            _scalarModeManager.Mode = mode;
        }

        public void UpdateMode(ScalarMode newMode)
        {
            // UpdateCachedMode returns the previous mode, so mode-change handling runs only on a
            // real change.
            ScalarMode oldMode = _scalarModeManager.UpdateCachedMode(newMode);
            if (oldMode != newMode)
            {
                OnScalarModeChanged(newMode);
            }
        }

        public void SyncMode()
        {
            ScalarMode mode = ScalarMode.Unknown;
            int i=10;
            // TryGetMode is called before i is tested, so it runs up to 11 times with ten 200 ms
            // sleeps in between, about 2 seconds at most.
            for (; !Scalar.TryGetMode(ref mode) && (i > 0); i--)
            {
                Thread.Sleep(200);
            }

            // If no read succeeds, mode stays Unknown and the cached mode is set to PC.
            if (mode == ScalarMode.Unknown)
            {
                pelbenexLog.Add("[OSD] Scalar Controller failed to Sync Scalar. Cached mode={0}. Fallback action: setting mode to PC", _scalarModeManager.Mode);
                UpdateMode(ScalarMode.PC);
            }
            else
            {
                if (mode != _scalarModeManager.Mode)
                {
                    // While the manager reports a pending change, the value read from the scalar
                    // does not overwrite the cached mode.
                    if (!_scalarModeManager.IsPending)
                        UpdateMode(mode);
                }
            }
        }


        public ScalarGameMenu GetGameState(int delayQueryState)
        {
            Thread.Sleep(delayQueryState);

            int vcp = 0;
            uint state = Scalar.CheckState(ref vcp);
            // State 255 together with VCP 255 is treated as the adjust screen on the input source
            // item, which maps to PCMode. Other states go through ToGameState.
            if ((state == 255) && (vcp == 255))
            {
                return new ScalarGameMenu(ScalarGameState.Adjust, ScalarConsts.kVCPx60_InputSource);
            }

            return new ScalarGameMenu(state.ToGameState(), vcp);
        }

        public void SendE1ScanCode(uint codevalue)
        {
            pelbenexLog.Info("ScalarController: Sending E1 Scan Code, Value={0,8:X}", codevalue);
           
            // Keeps the low byte of codevalue and sets the high byte to 0xE0. For example, 0x7A
            // gives 0xE07A, whose bit pattern survives the cast to short in the default unchecked
            // context as -8070.
            short s = (short)(0xE000 | (0xFF & codevalue));
            Scalar.SendVCPCommand(ScalarConsts.kVCPxE1_RALRALOR_OSD_SCAN_CODE, s);
        }

        public void SendScanCode(int code, int codevalue)
        {
            pelbenexLog.Info("ScalarController: Sending '{0,8:X}' Scan Code, Value={1,8:X}", code, codevalue);
           
            // Same encoding as SendE1ScanCode, but for a VCP code chosen by the caller.
            short s = (short)(0xE000 | (0xFF & codevalue));
            Scalar.SendVCPCommand(code, s);
        }

        private void OnScalarModeChanged(ScalarMode mode)
        {
            pelbenexLog.Info("[OSD] Scalar mode changed: New Mode={0}", mode);
            // Input is locked or unlocked before the other mode-dependent switches.
            LockInput(mode);
            if (mode == ScalarMode.Game)
            {
                Win32.EnableSleep(false);
                DTuneService.enableTouchScreen(false);
                PowerButton.disable();
                

            }
            else
            {
                Win32.EnableSleep(true);
                DTuneService.enableTouchScreen(true);
                PowerButton.restore();
                if (RALRALOR_SYSINFO.IsBlasterSystem(_dispInfo, _config))
                {
                    IPelbenexCommand syncRalralorSettingsCmd = _config.GetCommand(PluginNames.DisplayManager.ToString(),"SyncRALRALORSettings");
                    if (syncRalralorSettingsCmd != null)
                    {
                        syncRalralorSettingsCmd.ExecuteAsync(null, null);
                    }
                }
            }
        }
        
        /// <summary>
        /// Failures are logged and not rethrown, so the rest of OnScalarModeChanged still runs.
        /// </summary>
        private void LockInput(ScalarMode mode)
        {
            try
            {
                _dtsrvc.LockInput(mode == ScalarMode.Game ? true : false);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }
    }
}
