/*
 * Keeps the program's maps of plug-ins, data collections and command collections, each keyed by
 * plug-in name, and gives access to the product's settings and registry values. Register fills the
 * maps under one lock, and lookups hold the lock only while reading a map, calling into the
 * plug-in after releasing it. Settings go through the ApplicationSettingsBase handed in and are
 * saved on every set. Registry values live under the HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER keys
 * named by regKey. Subclasses supply the product-specific members and may create plug-ins on
 * request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using Microsoft.Win32;
using DTuneInterface.Plugin;
using DTuneInterface.VM;

namespace DTuneInterface
{
    /// <summary>
    /// Holds the plug-ins, their data and commands by name, the app settings and the registry
    /// values of one product; the product hands in its settings store and registry key.
    /// </summary>
    public abstract class ConfigurationManagerBase : IConfigurationManager
    {
        private readonly ApplicationSettingsBase m_Settings;
        private readonly string m_RegKey;
        /// <summary>
        /// Guards the three maps and the adding and removing of notification handlers; Notify reads
        /// the delegate without it.
        /// </summary>
        private readonly object m_Lock = new object();
        private readonly Dictionary<string, IPlugin> m_Plugins = new Dictionary<string, IPlugin>();
        private readonly Dictionary<string, IDataCollection> m_Datas = new Dictionary<string, IDataCollection>();
        private readonly Dictionary<string, ICmdCollection> m_Commands = new Dictionary<string, ICmdCollection>();
        /// <summary>
        /// Multicast delegate of all DTune notification subscribers, null when there are none.
        /// </summary>
        private DTuneNotified m_Notified;

        protected ConfigurationManagerBase(ApplicationSettingsBase settings, string regKey)
        {
            m_Settings = settings;
            m_RegKey = regKey;
        }

        #region product
        public abstract string Product { get; }
        public abstract object VersionInfo { get; }
        public abstract string GetLocalString(string key);
        public abstract object GetResource(string key, Type type);
        public abstract void SetAppLanguage(string language);
        public abstract void ShowAboutBox();
        public abstract void ActivateSysTrayIcon();
        public abstract void App_Exit();

        /// <summary>
        /// Creates a plug-in that is asked for by RequestPluginService and not yet registered.
        /// </summary>
        protected virtual IPlugin CreatePluginService(PluginNames name)
        {
            // The base returns null, so RequestPluginService gives null for an unregistered
            // plug-in unless a subclass overrides this.
            return null;
        }
        #endregion

        #region plug-ins
        /// <summary>
        /// Records the plug-in under its name, and its data items or commands when iface says so.
        /// </summary>
        public void Register(PluginNames name, Type iface, object plugin)
        {
            // Keys are the enum names, e.g. PluginNames.DDCPlugin is stored as "DDCPlugin".
            // Registering the same name again replaces the earlier entry.
            string key = name.ToString();
            lock (m_Lock)
            {
                if (plugin is IPlugin)
                    m_Plugins[key] = (IPlugin)plugin;
                // The cast throws InvalidCastException when the object lacks the interface that
                // iface names. An object that is not an IPlugin can still publish data or
                // commands.
                if (iface == typeof(IDataCollection))
                    m_Datas[key] = (IDataCollection)plugin;
                else if (iface == typeof(ICmdCollection))
                    m_Commands[key] = (ICmdCollection)plugin;
            }
        }

        public IPlugin GetPlugin(string name)
        {
            IPlugin plugin;
            lock (m_Lock)
            {
                m_Plugins.TryGetValue(name, out plugin);
            }
            return plugin;
        }

        public IPlugin RequestPluginService(PluginNames name, PluginChanged handler)
        {
            IPlugin plugin = GetPlugin(name.ToString());
            if (plugin == null)
            {
                // A plug-in created here is not recorded by this method, so the next request calls
                // CreatePluginService again unless the subclass registers it.
                plugin = CreatePluginService(name);
            }
            if (plugin != null && handler != null)
            {
                // The handler is added on each call, so requesting twice with the same handler
                // subscribes it twice.
                plugin.m_PluginChanged += handler;
            }
            return plugin;
        }

        public IDataService GetData(string plugin, string key)
        {
            IDataCollection datas;
            lock (m_Lock)
            {
                m_Datas.TryGetValue(plugin, out datas);
            }
            // Only the map read is locked, and the collection's own GetData runs outside the lock.
            // Null when the plug-in published no data or lacks the item.
            return datas != null ? datas.GetData(key) : null;
        }

        public object GetDataValue(string plugin, string key, object defaultValue)
        {
            IDataService data = GetData(plugin, key);
            // defaultValue is returned only when the item is missing; an item whose Value is null
            // gives null.
            return data != null ? data.Value : defaultValue;
        }

        public IPelbenexCommand GetCommand(string plugin, string command)
        {
            ICmdCollection commands;
            lock (m_Lock)
            {
                m_Commands.TryGetValue(plugin, out commands);
            }
            return commands != null ? commands.GetCommand(command) : null;
        }

        /// <summary>
        /// Runs the command with param and hands its result back in param; false when the plug-in
        /// or the command is not registered.
        /// </summary>
        public bool Call(string plugin, string command, ref object param)
        {
            IPelbenexCommand cmd = GetCommand(plugin, command);
            if (cmd == null)
                return false;

            // On false, param is left unchanged; on true, it holds whatever Execute returned, null
            // included.
            param = cmd.Execute(param);
            return true;
        }
        #endregion

        #region notifications
        public void SubscribeDTuneNotification(DTuneNotified handler)
        {
            lock (m_Lock)
            {
                m_Notified += handler;
            }
        }

        public void UnSubscribeDTuneNotification(DTuneNotified handler)
        {
            lock (m_Lock)
            {
                m_Notified -= handler;
            }
        }

        /// <summary>
        /// Delivers a DTune notification to every subscriber.
        /// </summary>
        public void Notify(object sender, DTuneNotificationArgs args)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from clearing it between
            // the null check and the call. Handlers run on the caller's thread in subscription
            // order, and an exception from one skips the rest and reaches the caller.
            DTuneNotified handler = m_Notified;
            if (handler != null)
            {
                handler(sender, args);
            }
        }
        #endregion

        #region settings
        /// <summary>
        /// The saved setting, or defaultValue when no setting has that name.
        /// </summary>
        public object GetAppSettings(string key, object defaultValue)
        {
            try
            {
                // Properties[key] is null for an unknown name. An exception while reading is
                // logged and the default returned.
                if (m_Settings.Properties[key] != null)
                    return m_Settings[key];
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return defaultValue;
        }

        /// <summary>
        /// Converts the value to the setting's type and saves it; false for an unknown setting or
        /// a value that does not convert.
        /// </summary>
        public bool SetAppSettings(string key, object value)
        {
            try
            {
                SettingsProperty property = m_Settings.Properties[key];
                if (property != null)
                {
                    object converted = value;
                    // A value of another type is written as an invariant-culture string and read
                    // back by the setting type's converter, e.g. the string "42" for an int
                    // setting becomes 42 and 1.5 for a string setting becomes "1.5". Null is
                    // stored as is.
                    if (value != null && !property.PropertyType.IsInstanceOfType(value))
                        converted = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    m_Settings[key] = converted;
                    // Every successful set saves the whole settings store at once.
                    m_Settings.Save();
                    return true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return false;
        }
        #endregion

        #region registry
        private string[] KeyNames(DataScope scope)
        {
            // Full key paths as Registry.GetValue and SetValue take them, the hive name followed
            // by regKey. For HL the user key comes first, so it is read first.
            string machine = Registry.LocalMachine.Name + "\\" + m_RegKey;
            string user = Registry.CurrentUser.Name + "\\" + m_RegKey;
            switch (scope)
            {
                case DataScope.eMachine:
                    return new string[] { machine };
                case DataScope.eUser:
                    return new string[] { user };
                default:
                    return new string[] { user, machine };
            }
        }

        private object GetRegValue(DataScope scope, string valueName)
        {
            foreach (string key in KeyNames(scope))
            {
                try
                {
                    // With a null default, a missing key or value gives null and the next key is
                    // tried. An exception on one key is logged and the next key is still tried.
                    object value = Registry.GetValue(key, valueName, null);
                    if (value != null)
                        return value;
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
            return null;
        }

        public string GetRegString(DataScope scope, string valueName)
        {
            object value = GetRegValue(scope, valueName);
            // Any stored kind is turned to text by ToString; the result is an empty string when no
            // key has the value.
            return value != null ? value.ToString() : string.Empty;
        }

        public int GetRegInt(DataScope scope, string valueName, int defaultValue)
        {
            object value = GetRegValue(scope, valueName);
            // Only a DWORD value, which comes back as int, counts; a string "5" or a QWORD gives
            // defaultValue.
            return value is int ? (int)value : defaultValue;
        }

        public void SetRegUInt32(DataScope scope, string valueName, uint value)
        {
            try
            {
                // Writes only the first key of the scope, which for HL is the user's. The bits are
                // kept: 0xFFFFFFFF is passed as -1 and stored as DWORD 0xFFFFFFFF.
                // Registry.SetValue creates a missing key, and failures such as no write access to
                // HKEY_LOCAL_MACHINE are logged.
                Registry.SetValue(KeyNames(scope)[0], valueName, unchecked((int)value), RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }
        #endregion
    }
}
