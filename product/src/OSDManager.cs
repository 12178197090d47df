using System;
using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using DTuneInterface.VM;
using product.scalar;

namespace product
{
    /// <summary>
    /// The monitor's on-screen display and scaler modes, for the control display when its scaler
    /// is one ScalarInfo knows; without one, the requests are only logged.
    /// </summary>
    public class OSDManager : PlugInBase
    {
        private readonly ScalarController _controller;

        public OSDManager(IConfigurationManager iConfigMgr)
            : base(PluginNames.OSDManager, iConfigMgr)
        {
            try
            {
                IDisplayManager displays = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
                IDisplayInfo control = displays != null ? displays.GetControlDisplayInfo() : null;
                if (control != null)
                {
                    ScalarController controller = new ScalarController(ConfigManager, control);
                    if (controller.Info.IsScalarSupported)
                    {
                        controller.SyncMode();
                        _controller = controller;
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            ConfigManager.Register(PluginName, typeof(IPlugin), this);
        }

        private bool HasScalar
        {
            get
            {
                if (_controller == null)
                    pelbenexLog.Add("[OSD] The control display has no scaler the OSD manager knows");
                return _controller != null;
            }
        }

        public void ParseScanCodeSilently(uint wparam, uint lparam)
        {
            if (HasScalar)
                _controller.Navigate(wparam, (int)lparam);
        }

        /// <summary>
        /// Navigates as ParseScanCodeSilently, and brings the main UI forward.
        /// </summary>
        public void ParseScanCode(uint wparam, uint lparam)
        {
            ParseScanCodeSilently(wparam, lparam);
            IPelbenexCommand showMainUI = ConfigManager.GetCommand(PluginNames.UIManager.ToString(), "ShowMainUI");
            if (showMainUI != null)
                showMainUI.Execute(null);
        }

        /// <summary>
        /// Game goes to PC; PC, or a mode not known yet, goes to Game.
        /// </summary>
        public void ToggleScalarMode()
        {
            if (HasScalar)
                _controller.SetMode(_controller.GetMode() == ScalarMode.Game ? ScalarMode.PC : ScalarMode.Game);
        }

        /// <summary>
        /// The scaler switched by itself; the scan code tells to which mode.
        /// </summary>
        public void UpdateScalarMode(uint wparam)
        {
            if (HasScalar)
                _controller.UpdateMode(wparam.FromAutoSwitch());
        }

        public void VespoliAudioPassThrough(int wparam)
        {
            if (HasScalar && _controller.Info.Platform == ScalarPlatform.Vespoli)
                _controller.Scalar.SendVCPCommand(ScalarConsts.kVCPxE8_VESPOLI_AUDIO_PASS_THROUGH, wparam);
        }
    }
}
