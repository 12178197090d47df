using System;
using DTuneInterface.Plugin;
using DTuneInterface.VM;

namespace DTuneInterface
{
    /// <summary>
    /// What the program offers its plug-ins: each other by name, their data items and commands,
    /// the app settings, the local strings and resources, and the DTune notifications.
    /// </summary>
    public interface IConfigurationManager
    {
        string Product { get; }
        object VersionInfo { get; }
        string GetLocalString(string key);
        object GetResource(string key, Type type);
        void SetAppLanguage(string language);
        object GetAppSettings(string key, object defaultValue);
        bool SetAppSettings(string key, object value);

        void Register(PluginNames name, Type iface, object plugin);
        IPlugin GetPlugin(string name);
        IPlugin RequestPluginService(PluginNames name, PluginChanged handler);
        IDataService GetData(string plugin, string key);
        object GetDataValue(string plugin, string key, object defaultValue);
        IPelbenexCommand GetCommand(string plugin, string command);
        bool Call(string plugin, string command, ref object param);

        void SubscribeDTuneNotification(DTuneNotified handler);
        void UnSubscribeDTuneNotification(DTuneNotified handler);

        void ShowAboutBox();
        void ActivateSysTrayIcon();
        void App_Exit();
    }

    /// <summary>
    /// A plug-in's data items, published through Register with typeof(IDataCollection).
    /// </summary>
    public interface IDataCollection
    {
        IDataService GetData(string name);
    }

    /// <summary>
    /// A plug-in's commands, published through Register with typeof(ICmdCollection).
    /// </summary>
    public interface ICmdCollection
    {
        IPelbenexCommand GetCommand(string name);
    }

    public delegate void DTuneNotified(object sender, DTuneNotificationArgs args);

    public class DTuneNotificationArgs : EventArgs
    {
        private readonly DTuneNotification _msg;
        private readonly object _info;

        public DTuneNotificationArgs(DTuneNotification msg, object info)
        {
            _msg = msg;
            _info = info;
        }

        public DTuneNotification Msg
        {
            get { return _msg; }
        }

        public object Info
        {
            get { return _info; }
        }
    }

    /// <summary>
    /// Implemented by the application object, which times the program's loading.
    /// </summary>
    public interface IPelbenexAppPerfMeter
    {
        void StopAndReport(string what, string who);
    }

    public class DTException : Exception
    {
        public DTException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class PluginNotFoundException : Exception
    {
        public PluginNotFoundException(string pluginName, string requester)
            : base(string.Format("{0} needs the plug-in '{1}', which is not registered", requester, pluginName))
        {
        }
    }
}
