/*
 * Wraps one display's DDC plugin for a single display ID and turns VCP reads and writes into calls
 * that do not throw to the caller. Failures become empty lists, false, zero or commands that are
 * dropped without error. Brightness writes go through a data service from the configuration
 * manager rather than as raw VCP commands, and that service is looked up lazily because the DDC
 * plugin may not be ready at construction. Speaker volume follows a master volume data service
 * from the display manager: a change to that service's Value pushes the volume to VCP 0x62.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using DTuneInterface.VM;

namespace product.scalar
{
    public class Scalar
    {
        /// <summary>
        /// Resolved once in the constructor and not null afterwards, since a missing plugin or one
        /// that is not an IDdc makes the constructor throw.
        /// </summary>
        private readonly IDdc _ddcplugin;

        /// <summary>
        /// Display ID passed to every DDC call, so each instance talks to one display.
        /// </summary>
        private readonly uint _DispID;

        private readonly IConfigurationManager _Config;

        /// <summary>
        /// Null until the DDC plugin reports Ready; filled lazily by initBrightnessDataSrvc.
        /// </summary>
        private IDataService _ddcBrightness = null;

        /// <summary>
        /// Null until attached; each volume access tries to look it up again while it stays null.
        /// </summary>
        private IPelbenexData _DataSrvcVolume = null;

        private void initBrightnessDataSrvc()
        {
            // An early call while the plugin is not Ready leaves the field null, so a later call
            // can retry the lookup.
            if (_ddcplugin.Status == PluginStatus.Ready)
            {
                _ddcBrightness = _Config.GetData(PluginNames.DDCPlugin.ToString(), "VCP16");
            }
        }

        /// <summary>
        /// The lookup is retried on every call, so brightness starts working once the plugin
        /// becomes ready; while the service stays null the value is dropped.
        /// </summary>
        private void setBrightness(int value)
        {
            if (_ddcBrightness == null)
            {
                initBrightnessDataSrvc();
            }

            if (_ddcBrightness != null)
            {
                _ddcBrightness.Value = value;
            }
        }

        public Scalar(IConfigurationManager Config, uint DispID)
        {
            _Config = Config;
            
            _DispID = DispID;

            // The 'as' cast yields null for a plugin that is not an IDdc, which is handled the
            // same way as a missing plugin.
            _ddcplugin = Config.GetPlugin(PluginNames.DDCPlugin.ToString()) as IDdc;
            
            if (_ddcplugin == null)
            {
                throw new PluginNotFoundException(PluginNames.DDCPlugin.ToString(), "Scalar");
            }

            // A plugin that is not ready does not stop construction; the brightness service is
            // fetched on first use instead.
            if (_ddcplugin.Status != PluginStatus.Ready)
            {
                pelbenexLog.Warning("Scalar: DDC plugin is not ready. Status={0}", _ddcplugin.Status);
            }
            else
            {
                initBrightnessDataSrvc();
            }

            // Subscribes to master volume changes so that later changes are forwarded to the
            // display's speaker volume.
            AttachToVolumeDataService(Config);
        }

        public List<int> GetSupportedWhitePointValues()
        {
            try
            {
                return _ddcplugin.GetCapSupportedValues(_DispID, ScalarConsts.kVCPx14_ColorTemp);
            }
            catch
            {
                // Any plugin exception gives an empty list rather than null.
                return new List<int>();
            }
        }

        public bool IsCapSupported(int cmd)
        {
            try
            {
                return _ddcplugin.IsCapSupported(_DispID, cmd);
            }
            catch
            {
                return false;
            }
        }

        public int GetFirmwareVersion()
        {
            int firmware_level = 0;
            try
            {
                int mn = 0;
                int mx = 0;
                int cur = 0;

                _ddcplugin.GetDdcRange(_DispID, ScalarConsts.kVCPxC9_DispFirmwareLvl, ref mn, ref mx, ref cur);

                // The current value packs major in bits 8-15 and minor in bits 0-7, and they are
                // combined as major*100+minor: cur 0x0102 gives 1*100+2 = 102. Any exception
                // yields 0, which ScalarInfo's old-firmware check excludes.
                int mayor = (cur >> 8) & 0xFF;
                int minor = (cur & 0xFF);

                firmware_level = mayor * 100 + minor;
            }
            catch
            {
                firmware_level = 0;
            }

            return firmware_level;
        }

        public bool TryGetMode(ref ScalarMode mode)
        {
            bool retval = false;
            try
            {
                int mn = 0;
                int mx = 0;
                int cur = 0;

                retval = _ddcplugin.GetDdcRange(_DispID, ScalarConsts.kVCPx60_InputSource, ref mn, ref mx, ref cur);
                // A failed read sets Unknown, and ToScalarMode also gives Unknown for values other
                // than 0x03, 0x11 and 0x13. On an exception, mode keeps the caller's value and
                // false is returned.
                mode = retval ? cur.ToScalarMode() : ScalarMode.Unknown;
            }
            catch (Exception e)
            {
                pelbenexLog.Add("Scalar: Failed to inqire DDC Scalar Mode. Result={0}, Mode={1}, Exception={2}", 
                        retval, mode, e.Message);
            }
            return retval;
        }

        public void SendVCPCommand(int Command, short Value)
        {
            try
            {
                _ddcplugin.SendVCPCommand(_DispID, Command, Value);
            }
            catch
            {
                
            }
        }

        public void SendVCPCommand(int Command, int Value)
        {
            try
            {

                // Brightness (0x10) goes to the brightness data service, not straight to DDC.
                // Other codes are narrowed by Convert.ToInt16, which throws outside -32768..32767,
                // so such a command is not sent.
                if (Command == ScalarConsts.kVCPx10_Brightness)
                {
                    setBrightness(Value);
                }
                else
                {
                    Int16 val = Convert.ToInt16(Value);
                    _ddcplugin.SendVCPCommand(_DispID, Command, val);
                }

            }
            catch
            {
                
            }
        }

        public bool ForceSendVCPCommand(int Command, short Value)
        {
            bool result = true;
            try
            {
                
                WorkItemResult dummy;
                // Unlike SendVCPCommand, this goes through CallDdc by name and reports the
                // plugin's result. The work item result is discarded, and an exception gives
                // false.
                result = _ddcplugin.CallDdc("SendCommand", _DispID, new object[]{ Command, Value }, out dummy);

            }
            catch
            {
                result = false;
            }
            return result;
        }

        public void GetVCPCurValues(int Command, ref int min, ref int max, ref int cur)
        {
            try
            {
                // Outputs are preset to -1 so that, if the plugin throws before writing them, the
                // caller sees -1.
                min = max = cur = -1;
                _ddcplugin.GetDdcRange(_DispID, Command, ref min, ref max, ref cur);

            }
            catch
            {
                
            }

        }

        public uint CheckState(ref int vcp)
        {
            uint state = 0;
            try
            {
                int mn = 0;
                int mx = 0;
                int cur = 0;

                if (!_ddcplugin.GetDdcRange(_DispID, ScalarConsts.kVCPxE0_RALRALOR_OSD_STATUS, ref mn, ref mx, ref cur))
                {
                    pelbenexLog.Add("Scalar: Scalar failed to report E0 status");
                }
                
                // The current value of VCP 0xE0 packs the menu's VCP code in the low byte and the
                // OSD state in the next byte: cur 0x0212 gives vcp 0x12 and state 2. A failed read
                // is only logged, and the unpacking still runs on whatever cur holds.
                vcp = cur & 0xFF;
                state = ((uint)cur >> 8) & 0xFF;
            }
            catch
            {
                state = 0;
            }
            return state;
        }

        private void AttachToVolumeDataService(IConfigurationManager config)
        {
            // The handler is attached only when the service is first found; a null lookup leaves
            // the field null for a later retry.
            if (_DataSrvcVolume == null)
            {
                _DataSrvcVolume = _Config.GetData(PluginNames.DisplayManager.ToString(), "volume");
                if (_DataSrvcVolume != null)
                {
                    ((INotifyPropertyChanged)_DataSrvcVolume).PropertyChanged += new PropertyChangedEventHandler(MasterVolume_PropertyChanged);
                }
            }

        }

        private void ValidateService()
        {
            if (_DataSrvcVolume == null)
            {
                AttachToVolumeDataService(_Config);
            }
        }

        private void MasterVolume_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change to Value forces the master volume onto the display, even if the display
            // already matches.
            if (e.PropertyName == "Value")
            {
                UpdateScalarVolume();
            }
        }

        private int GetMasterVolumeValue()
        {
            ValidateService();

            int ddc_cap_max = 0;
            int ddc_cap_min = 0;
            int ddc_cur_val = 0;
            
            // Without a master volume service, this falls back to the display's own speaker volume
            // read over DDC.
            if (_DataSrvcVolume == null)
            {
                GetVCPCurValues(ScalarConsts.kVCPx62_SpeakerVolume, ref ddc_cap_max, ref ddc_cap_min, ref ddc_cur_val);
                pelbenexLog.Add("Scalar: Failed to obtain Volume data from {0} plugin. Defaulted to DDC values if supported", PluginNames.DisplayManager);
                return ddc_cur_val;
            }

            int masterVol = 0;
            try
            {
                masterVol = Convert.ToInt32(_DataSrvcVolume.Value);
            }
            catch (System.Exception e)
            {
                // A Value that cannot be converted to int is replaced by 50.
                masterVol = 50;
                pelbenexLog.Add("Scalar: Failed to convert Volume Value={0}. Defaulted to 50. Exception={1}", 
                        _DataSrvcVolume.Value, e.Message);
            }

            return masterVol;
        }

        public void UpdateMasterVolume(int value)
        {
            ValidateService();
            if (_DataSrvcVolume != null)
            {
                // If the service raises PropertyChanged for this assignment,
                // MasterVolume_PropertyChanged also pushes the value to the display.
                _DataSrvcVolume.Value = value;
            }
        }

        public int UpdateScalarVolume(int CurVcpValue)
        {
            int masterVol = GetMasterVolumeValue();

            // The display is written only when its reported value differs; the master volume is
            // returned either way.
            if (CurVcpValue != masterVol)
            {
                pelbenexLog.Info("Scalar: Updating Master Volume. VCP={0}, Master={1}", CurVcpValue, masterVol);
                SendVCPCommand(ScalarConsts.kVCPx62_SpeakerVolume, masterVol);
            }
            return masterVol;
        }

        public int UpdateScalarVolume()
        {
            int masterVol = GetMasterVolumeValue();

            pelbenexLog.Info("Scalar: Forcing update Master Volume. Master Volume={0}", masterVol);
            // Sends without comparing, which is the path the property change handler takes.
            SendVCPCommand(ScalarConsts.kVCPx62_SpeakerVolume, masterVol);

            return masterVol;
        }

        public void RestoreDefaultVolume(int DefaultVolume)
        {
            // Order matters: the display volume is set first (only if it differs), then the master
            // volume, then mute is cleared.
            int mn = 0, mx = 0, cur = 0;
            GetVCPCurValues(ScalarConsts.kVCPx62_SpeakerVolume, ref mn, ref mx, ref cur);
            if (cur != DefaultVolume)
            {
                SendVCPCommand(ScalarConsts.kVCPx62_SpeakerVolume, DefaultVolume);
            }

            UpdateMasterVolume(DefaultVolume);

            ResetMute();
        }

        private void ResetMute()
        {
            pelbenexBoolBase mute = _Config.GetData(PluginNames.Audio.ToString(), "Mute") as pelbenexBoolBase;
            if (mute != null)
            {
                // Mute is changed only when it exists as a pelbenexBoolBase and is currently true.
                if ((bool)mute.Value == true)
                {
                    mute.Value = false;
                }
            }
        }
    }
}
