/*
 * Builds a kiosk plug-in that holds four data items and two commands, and registers it with the
 * injected config manager. The constructor creates the data items first, ending with registration
 * as an IDataCollection, and then adds and registers the commands. Handlers react only to changes
 * of the Value property and pass the item's value to a named UI-manager command through
 * ConfigManager.Call. Transparency is also saved to app settings. GetPreference and SetPreference
 * read and write app settings by key.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using telviVia;
using DTuneInterface;
using DTuneInterface.VM;
using DTuneInterface.DataService;
using melbeRel;

namespace melbeRel
{
    /// <summary>
    /// Kiosk plug-in that exposes the AlwaysOnTop, Transparency, Language and EnableMenuContext
    /// data items. Changes to these items are forwarded to the UI manager's commands.
    /// </summary>
    public class Preferences : PlugInBase
    {
        #region Constuctor
        /// <summary>
        /// InitData runs before InitCommands, so the data collection is registered before the
        /// command set.
        /// </summary>
        public Preferences(IConfigurationManager iConfigMgr)
            : base(PluginNames.KIOSK_PLUGIN, iConfigMgr)
        {
            InitData();
            InitCommands();
        }
        #endregion
        
        #region Public Function
        private void InitCommands()
        {
            m_Commands.Add("GetPreference", new pelbenexCommand(GetPreferenceProc));
            m_Commands.Add("SetPreference", new pelbenexCommand(SetPreferenceProc));
            // Registration comes after both commands are added to m_Commands.
            RegisterCommand(this);
        }//End of InitCommand()
        
        private void InitData()
        {
            //AlwaysOnTop
            IDataService AlwaysOnTop = new pelbenexBoolBase(false);
            // The command is looked up by UI-manager plug-in name and command name, and the lookup
            // can return null.
            AlwaysOnTop.Action = base.ConfigManager.GetCommand(PluginNames.UIManager.ToString(), "AlwaysOnTop");
            // The local handler is attached only when the UI manager provides no AlwaysOnTop
            // command. Otherwise, changes go through the Action that was obtained.
            if (AlwaysOnTop.Action == null)
            {
                AlwaysOnTop.PropertyChanged += new PropertyChangedEventHandler(SetAllwaysOnTop);
            }

            m_Datas.Add("AlwaysOnTop", AlwaysOnTop);

            //Transparency
            IDataService Transparency = new pelbenexDoubleBase(GetSettingsTransparency());
            // The initial value is set through the constructor, before the handler is attached, so
            // loading it does not fire SetTransparency.
            Transparency.PropertyChanged += new PropertyChangedEventHandler(SetTransparency);
            m_Datas.Add("Transparency", Transparency);

            //Lanugage input
            pelbenexStringList LanugageInput = new pelbenexStringList();
            // The values are the native language names in table order from SupportedCultures.
            LanugageInput.Values = new List<string>(SupportedCultures.GetListNativeLanguageNames());
            LanugageInput.PropertyChanged += new PropertyChangedEventHandler(SetLanguage);
            m_Datas.Add("Language", LanugageInput);

            //EnableMenuContext - disabled by default
            IDataService EnableMenuContext = new pelbenexBoolBase(false);
            // It has no handler or Action, so it only holds its value.
            m_Datas.Add("EnableMenuContext", EnableMenuContext);

            //Register the item with injected config manger
            base.ConfigManager.Register(base.PluginName, typeof(IDataCollection), this);

        }//End of InitData
        
        public override void Dispose()
        {
 	         base.Dispose();
        }        
        #endregion

        #region Events process
        public void InvokeCommand(string plugin, string name, ref object sender)
        {
            try
            {
                // A sender that is not an IDataService makes the cast throw; that exception is
                // logged. Param goes by ref, but whatever Call leaves in it is dropped.
                IDataService data = (IDataService)sender;
                if (data != null)
                {
                    object Param = data.Value;
                    base.ConfigManager.Call(plugin, name, ref Param);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        private void SetTransparency(object sender, PropertyChangedEventArgs e)
        {
            // Only notifications for Value act; other property names are ignored.
            if (e.PropertyName.Equals("Value"))
            {
                // If the sender is not a pelbenexDoubleBase, nothing is saved, but the command
                // below still runs.
                pelbenexDoubleBase tran = sender as pelbenexDoubleBase;
                if (tran != null)
                {
                    // The setting is saved before the UI manager is notified, so the stored value
                    // stays current even if that call fails.
                    base.ConfigManager.SetAppSettings("Transparency", tran.Value);
                }
                InvokeCommand(PluginNames.UIManager.ToString(), "SetTransparency", ref sender);
            }
        }

        private Double GetSettingsTransparency()
        {
            //Transparency settings from config
            object value = base.ConfigManager.GetAppSettings("Transparency", null);
            if (value == null)
                return 0;

            double transparency;
            // The parse uses the current culture, so a decimal separator of the wrong culture
            // fails and yields 0.
            if (Double.TryParse(value.ToString(), out transparency))
            {
                // Only 0 to 100 inclusive is kept. For example, "42.5" gives 42.5, while "150" or
                // "abc" gives 0.
                if (0 <= transparency && transparency <= 100)
                    return transparency;
            }
            return 0;
        }

        private void SetAllwaysOnTop(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value"))
            {
                InvokeCommand(PluginNames.UIManager.ToString(), "AlwaysOnTop", ref sender);
            }
        }
        
        private void SetLanguage(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value"))
            {
                InvokeCommand(PluginNames.UIManager.ToString(), "SetLanguage", ref sender);
            }
        }
        #endregion

        #region Methods
        public Object GetPreferenceProc(object param)
        {
            object settings = null;
            if (param != null)
            {
                try
                {
                    // A non-string param becomes a null key through the as cast. The result is
                    // null when param is null or the lookup throws.
                    settings = base.ConfigManager.GetAppSettings(param as string, null);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
            return settings;
        }

        public Object SetPreferenceProc(object param)
        {
            bool ok = false;
            // Only a KeyValuePair<string, object> passes. A pair with another value type, such as
            // KeyValuePair<string, int>, fails the check and returns false, boxed like every
            // result here.
            if (param != null && param is KeyValuePair<String, Object>)
            {
                KeyValuePair<string, object> pair = (KeyValuePair<string, object>)param;
                try
                {
                    ok = base.ConfigManager.SetAppSettings(pair.Key, pair.Value);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
            return ok;
        }
        #endregion
    }
}
