using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using DTuneInterface;
using DTuneInterface.Plugin;
using DTuneInterface.VM;
using melbeRel;
using telviVia;
using telviVia.VM;

namespace product
{
    /// <summary>
    /// The product's config manager: its settings, registry key, strings and icon, its version
    /// info, the tray icon and the desktop context menu.
    /// </summary>
    public class ConfigManager_RALRALOR : ConfigurationManagerBase
    {
        private static readonly ResourceManager s_Strings = new ResourceManager("product.Strings", typeof(ConfigManager_RALRALOR).Assembly);
        private readonly IPelbenexApp m_App;
        private SysTrayIcon m_TrayIcon;
        private SharedMemoryWriter m_ContextMenu;
        private IDataService m_ContextMenuMode;

        public ConfigManager_RALRALOR(IPelbenexApp app)
            : base(Properties.Settings.Default, SConsts.RegKeyBase)
        {
            m_App = app;
        }

        /// <summary>
        /// Raised by App_Exit, for the start to shut the program down.
        /// </summary>
        public event EventHandler AppExit;

        public override string Product
        {
            get { return "RALRALOR"; }
        }

        public override string GetLocalString(string key)
        {
            return s_Strings.GetString(key, Thread.CurrentThread.CurrentUICulture);
        }

        /// <summary>
        /// The icon of that name; nothing else is asked for.
        /// </summary>
        public override object GetResource(string key, Type type)
        {
            try
            {
                using (Stream stream = GetType().Assembly.GetManifestResourceStream("product." + key + ".ico"))
                {
                    if (stream != null && type == typeof(Icon))
                        return new Icon(stream);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return null;
        }

        /// <summary>
        /// Takes a language by its native name, as the Language preference lists them.
        /// </summary>
        public override void SetAppLanguage(string language)
        {
            string culture = SupportedCultures.GetCultureFromNativeName(language);
            if (culture.Length > 0)
            {
                CultureInfo info = new CultureInfo(culture);
                Thread.CurrentThread.CurrentUICulture = info;
                CultureInfo.DefaultThreadCurrentUICulture = info;
            }
        }

        /// <summary>
        /// The update URL's base and parameters: the product's registry values, the OS, the
        /// control display's adapter and driver, and the languages.
        /// </summary>
        public override object VersionInfo
        {
            get
            {
                VersionInfo info = new VersionInfo(SConsts.UpdateBaseUrl);
                info.IncludeParam("APPNAME", GetRegString(DataScope.HL, RegValues.AppNameTag));
                string version = GetRegString(DataScope.HL, RegValues.VersionTag);
                info.IncludeParam("VERLONG", version);
                info.IncludeParam("VER", version);
                info.IncludeParam("BUILD", GetRegString(DataScope.HL, RegValues.BuildInfoTag));
                info.IncludeParam("SDKBUILD", Reg.GetValue<object>(Reg.GetKeyName(Reg.REG_KEY.LOCAL_MACHINE, SConsts.RegKeyBaseSDK), RegValues.SDKBuildTag, string.Empty).ToString());
                info.IncludeParam("ILANG", GetRegString(DataScope.HL, RegValues.InstallerLangTag));
                info.IncludeParam("ULANG", CultureInfo.CurrentUICulture.LCID.ToString());
                info.IncludeParam("OS", Environment.OSVersion.Version.ToString());
                info.IncludeParam("IE", Reg.GetValue(Reg.GetKeyName(Reg.REG_KEY.LOCAL_MACHINE, SConsts.RegKeyIE), "Version", string.Empty));
                IDisplayManager displays = GetPlugin(PluginNames.StudioPlugin.ToString()) as IDisplayManager;
                DisplayDevInfo control = displays != null ? displays.GetControlDisplayInfo() as DisplayDevInfo : null;
                if (control != null)
                {
                    info.IncludeParam("NDrvDesc", control.AdapterDescription);
                    info.IncludeParam("NDrvDate", control.AdapterDriverDate);
                }
                return info;
            }
        }

        public override void ShowAboutBox()
        {
            string title = GetLocalString("ProductName");
            string text = string.Format("{0} {1}", title, GetRegString(DataScope.HL, RegValues.VersionTag));
            Execute.OnUI(() => System.Windows.Forms.MessageBox.Show(text, title));
        }

        /// <summary>
        /// Shows the tray icon, once.
        /// </summary>
        public override void ActivateSysTrayIcon()
        {
            if (m_TrayIcon == null)
            {
                m_TrayIcon = new SysTrayIcon(this);
                m_TrayIcon.CreateMenu();
            }
        }

        public override void App_Exit()
        {
            EventHandler handler = AppExit;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The DDC plug-in is created when a plug-in asks for it.
        /// </summary>
        protected override IPlugin CreatePluginService(PluginNames name)
        {
            if (name == PluginNames.DDCPlugin)
                return new DDCPlugIn.DdcPlugin(this);
            return null;
        }

        /// <summary>
        /// Writes the desktop context menu into the shared block, when the EnableMenuContext
        /// preference or the ContextMenu setting asks for it: one item a display mode, which sends
        /// the view-mode command with that mode, the current mode checked. It is written again
        /// whenever the mode item's Value or Values change.
        /// </summary>
        public void ActivateContextMenu()
        {
            try
            {
                if (m_ContextMenu != null)
                {
                    m_ContextMenu.Dispose();
                    m_ContextMenu = null;
                }

                IDataService mode = GetData(PluginNames.DisplayManager.ToString(), "mode");
                if (m_ContextMenuMode == null && mode != null)
                {
                    m_ContextMenuMode = mode;
                    mode.PropertyChanged += (sender, e) => ActivateContextMenu();
                }
                bool enabled = (bool)GetDataValue(PluginNames.KIOSK_PLUGIN.ToString(), "EnableMenuContext", false)
                    || (bool)GetAppSettings("ContextMenu", false);
                if (!enabled || mode == null || mode.Values == null)
                    return;

                List<DisplayMode> modes = ((IEnumerable)mode.Values).Cast<DisplayMode>().ToList();
                byte[] productId = Encoding.ASCII.GetBytes(Product + "\0");
                int size = IntPtr.Size + productId.Length + 2 + modes.Sum(m => m.ToString().Length + 1 + 34);
                m_ContextMenu = new SharedMemoryWriter(size);
                MenuBuilder.BuildHeader(m_ContextMenu, (IntPtr)m_App.QueryAppInfo(AppInfo.WINDOW_HANDLE), productId, (ushort)modes.Count);
                foreach (DisplayMode m in modes)
                {
                    MenuBuilder.BuildStringItem(m_ContextMenu, m.ToString(), (uint)DTUNE_COMMAND.WM_DTUNE_RALRALOR_MY_DISPLAY_VIEWMODE,
                        (uint)m, m.Equals(mode.Value));
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        /// <summary>
        /// The product's tray icon.
        /// </summary>
        private class SysTrayIcon : DTSysTrayIconBase
        {
            public SysTrayIcon(IConfigurationManager iConfigMgr)
                : base(iConfigMgr)
            {
            }
        }
    }
}
