using DTuneInterface;
using DTuneInterface.Plugin;
using DTuneInterface.VM;
using melbeRel;
using product.scalar;
using System;
using System.Linq;

namespace product
{
    /// <summary>
    /// A plugin that owns updater related functions
    /// </summary>
    public class Updater : PlugInBase
    {
        /// <summary>
        /// Data items are created before commands are registered; InitData also registers this
        /// plugin with the config manager as IDataCollection.
        /// </summary>
        public Updater(IConfigurationManager iConfigMgr) : base(PluginNames.Updater, iConfigMgr)
        {
            InitData();
            InitCommands();
        }

        private void InitCommands()
        {
            m_Commands.Add("CollectProductInfo", new pelbenexCommand(CollectProductInfoProc));
            RegisterCommand(this);
        }

        /// <summary>
        /// Fills the exposed strings only on the first call that finds VersionInfo; later calls
        /// return the cached object and never refresh, so the firmware string keeps whatever the
        /// DDC plugin reported at that moment.
        /// </summary>
        public object CollectProductInfoProc(object param)
        {
            if (_verinfo == null)
            {
                // If ConfigManager.VersionInfo is not a melbeRel.VersionInfo, _verinfo stays null
                // and the next call tries again.
                _verinfo = ConfigManager.VersionInfo as melbeRel.VersionInfo;
                if (_verinfo != null)
                {
                    _strAppName.Value = _verinfo.FindParam("APPNAME");
                    _strVersion.Value = _verinfo.FindParam("VERLONG");
                    _strBuild.Value = _verinfo.FindParam("BUILD");
                    // Reading FirmwareVersion queries the monitor over DDC, so an empty string
                    // here means DDC was not started or the read failed at first collection.
                    _strPIPFirmware.Value = FirmwareVersion;
                    _strUpdateUrl.Value = _verinfo.ToUpdateUrl();
                }
            }
            return _verinfo;
        }

        // Init database and Expose datapool to config manager
        private void InitData()
        {
            _strUpdateUrl = new pelbenexStringBase();
            _strUpdateUrl.Action = new pelbenexCommand(GetUpdateUrlProc);
            m_Datas.Add("UpdateUrl", _strUpdateUrl);

            _strAppName = new pelbenexStringBase();
            m_Datas.Add("AppName", _strAppName);

            _strVersion = new pelbenexStringBase();
            m_Datas.Add("Version", _strVersion);

            _strBuild = new pelbenexStringBase();
            m_Datas.Add("Build", _strBuild);

            _strPIPFirmware = new pelbenexStringBase();
            m_Datas.Add("PIPFirmware", _strPIPFirmware);

            m_Datas.Add("AppTitle", new pelbenexStringBase(GetAppTitle()));
            m_Datas.Add("IsTouchSmart", new pelbenexBoolBase(IsTouchSmart));

            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
        }

        /// <summary>
        /// Bound to the UpdateUrl data item's Action, so reading that item can trigger product info
        /// collection.
        /// </summary>
        private object GetUpdateUrlProc(object param)
        {
            string updateUrl = GetUpdateUrl();

            //For traceability
            pelbenexLog.Info("Update url requested. Returning url='{0}'", updateUrl);

            return updateUrl;
        }

        /// <summary>
        /// Lazily collects product info; returns an empty string rather than null when version info
        /// is still unavailable.
        /// </summary>
        private string GetUpdateUrl()
        {
            if (_verinfo == null)
            {
                CollectProductInfoProc(null);
            }

            if (_verinfo == null)
            {
                return string.Empty;
            }
            
            return _verinfo.ToUpdateUrl();
        }

        /// <summary>
        /// Read once in InitData, so AppTitle does not follow later registry changes.
        /// </summary>
        private string GetAppTitle()
        {
            //Do I care if RegLocation is HK or HKLM? This is set by user. There will be no HKCU registry. HL is default
            ConfigurationManagerBase config = ConfigManager as ConfigurationManagerBase;

            if (config != null)
            {
                return config.GetRegString(DataScope.HL, RegValues.AppNameTag);
            }

            return string.Empty;
        }

        /// <summary>
        /// True when the registered application name contains both "touch" and "smart"
        /// </summary>
        private bool IsTouchSmart
        {
            // Case-insensitive match; "TouchSmart", "Touch Smart" and "smart touch" all give true.
            get
            {
                ConfigurationManagerBase config = ConfigManager as ConfigurationManagerBase;

                if (config != null)
                {
                    string appTitle = config.GetRegString(DataScope.HL, RegValues.AppNameTag);
                    if (!string.IsNullOrEmpty(appTitle))
                    {
                        string title = appTitle.ToLowerInvariant();
                        if (title.Contains("touch") && title.Contains("smart"))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        private uint ControlDisplayID
        {
            get
            {
                IDisplayManager iDmgr = ConfigManager.GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
                if (iDmgr != null)
                {
                    // Falls back to display ID 0 when the display manager plugin is missing.
                    return iDmgr.GetControlDisplayInfo().DispID;
                }
                return 0;
            }
        }

        /// <summary>
        /// Get PIP firmware major.minor version. In a unit with multiple firmware binaries sharing the same pip, only one will be reported (likely the firmware with lowest version number)
        /// </summary>
        private string FirmwareVersion
        {
            get
            {
                IDdc iDDC = ConfigManager.GetPlugin(PluginNames.DDCPlugin.ToString()) as IDdc;
                if (iDDC != null && iDDC.Status == PluginStatus.Ready)
                {
                    IDataService dt = ConfigManager.GetData(PluginNames.DDCPlugin.ToString(), "VCP201");
                    if (dt != null && dt.IsValid)
                    {
                        int min = 0;
                        int max = 100;
                        int cur = 0;
                        int verNum = 0;

                        // The firmware level is the VCP value checked as "VCP201" above; min, max
                        // and cur are overwritten on success.
                        if (iDDC.GetDdcRange(ControlDisplayID, ScalarConsts.kVCPxC9_DispFirmwareLvl, ref min, ref max, ref cur))
                        {
                            //0x0101 is v 1:01
                            //0xtthh byte tt is FW version major, hh is minor
                            verNum = ((cur >> 8) & 0xFF) * 100 + (cur & 0xFF);
                            // Example: cur = 0x0105 gives verNum 105, major 1, minor 5, shown as
                            // "1.05". Minor bytes above 99 carry into major, e.g. 0x01FF gives
                            // "3.55".
                            int fwMajor = verNum / 100;
                            int fwMinor = verNum % 100;
                            return string.Format("{0:D1}.{1:D2}", fwMajor, fwMinor);
                        }
                    }
                }

                return string.Empty;
            }
        }

        private VersionInfo _verinfo;

        //PLugin data
        private pelbenexStringBase _strAppName;
        private pelbenexStringBase _strVersion;
        private pelbenexStringBase _strBuild;
        private pelbenexStringBase _strPIPFirmware;

        private pelbenexStringBase _strUpdateUrl;
    }
}
