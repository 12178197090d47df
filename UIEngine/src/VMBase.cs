using System;
using System.Windows.Input;

using DTuneInterface;
using DTuneInterface.VM;

namespace UIEngine
{
    /// <summary>
    /// Data context of the views. Its indexer reaches the plug-ins' data items and commands by
    /// name (the first dot after the plug-in name splits it from the item name):
    ///   [Plugin.key]            the data item cfg.GetData("Plugin", "key"), an IDataService;
    ///                           bind its Value or Values: {Binding [DisplayManager.brightness].Value}
    ///   [Commands.Plugin.Name]  an ICommand that runs cfg.GetCommand("Plugin", "Name").Execute(parameter):
    ///                           Command="{Binding [Commands.DisplayManager.Reset]}" CommandParameter="..."
    /// A base VMBase forwards to _defaultVMProvider.
    /// </summary>
    public class VMBase
    {
        /// <summary>
        /// The provider pages get when they have no data context of their own.
        /// </summary>
        public static pelbenexVMProvider _defaultVMProvider;

        public object this[string name]
        {
            get { return GetItem(name); }
        }

        protected virtual object GetItem(string name)
        {
            pelbenexVMProvider provider = _defaultVMProvider;
            return (provider != null && provider != this) ? provider[name] : null;
        }
    }

    /// <summary>
    /// Looks up the names of VMBase's indexer in a config manager.
    /// </summary>
    public class pelbenexVMProvider : VMBase
    {
        private const string CommandPrefix = "Commands.";

        protected IConfigurationManager m_iConfigMgr;

        public pelbenexVMProvider(IConfigurationManager cfg)
        {
            m_iConfigMgr = cfg;
        }

        /// <summary>
        /// The data item or command wrapper of name; null when the name has no dot or the item
        /// does not exist.
        /// </summary>
        protected override object GetItem(string name)
        {
            try
            {
                if (m_iConfigMgr == null || string.IsNullOrEmpty(name))
                    return null;

                name = name.Trim();
                bool isCommand = name.StartsWith(CommandPrefix, StringComparison.OrdinalIgnoreCase);
                if (isCommand)
                    name = name.Substring(CommandPrefix.Length);

                int dot = name.IndexOf('.');
                if (dot <= 0 || dot == name.Length - 1)
                {
                    pelbenexLog.Add("Bad view-model name '{0}'", name);
                    return null;
                }
                string plugin = name.Substring(0, dot);
                string item = name.Substring(dot + 1);

                if (isCommand)
                    return new UICommand(m_iConfigMgr, plugin, item);
                return m_iConfigMgr.GetData(plugin, item);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return null;
        }

        /// <summary>
        /// A plug-in command for WPF; it is looked up when run, so it may be registered later.
        /// </summary>
        private sealed class UICommand : ICommand
        {
            private readonly IConfigurationManager m_iConfigMgr;
            private readonly string m_Plugin;
            private readonly string m_Command;

            public UICommand(IConfigurationManager cfg, string plugin, string command)
            {
                m_iConfigMgr = cfg;
                m_Plugin = plugin;
                m_Command = command;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                try
                {
                    IPelbenexCommand cmd = m_iConfigMgr.GetCommand(m_Plugin, m_Command);
                    if (cmd != null)
                        cmd.Execute(parameter);
                    else
                        pelbenexLog.Add("Command '{0}.{1}' not found", m_Plugin, m_Command);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
        }
    }
}
