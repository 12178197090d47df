/*
 * Base class for plug-ins. It keeps the plug-in's name, the config manager it was given, and
 * dictionaries of data items and commands looked up by name. Status starts at Ready, and each set
 * of Status from a subclass raises m_PluginChanged with the name and the new value. GetData and
 * GetCommand return null for a name they do not hold, and they do not throw. RegisterCommand hands
 * a command collection to the config manager under this plug-in's name.
 */
using System;
using System.Collections.Generic;
using DTuneInterface.Plugin;
using DTuneInterface.VM;

namespace DTuneInterface
{
    /// <summary>
    /// Base of the plug-ins: their name, the config manager they were given, and their data items
    /// and commands by name, which they publish through the config manager.
    /// </summary>
    public abstract class PlugInBase : IPlugin, IDataCollection, ICmdCollection, IDisposable
    {
        private readonly PluginNames m_Name;
        /// <summary>
        /// Stays Ready until a subclass sets Status.
        /// </summary>
        private PluginStatus m_Status = PluginStatus.Ready;

        protected IConfigurationManager m_iConfigMgr;
        protected Dictionary<string, object> m_Datas = new Dictionary<string, object>();
        protected Dictionary<string, IPelbenexCommand> m_Commands = new Dictionary<string, IPelbenexCommand>();
        protected int m_disposed;

        protected PlugInBase(PluginNames name, IConfigurationManager iConfigMgr)
        {
            m_Name = name;
            m_iConfigMgr = iConfigMgr;
        }

        public PluginNames PluginName
        {
            get { return m_Name; }
        }

        public IConfigurationManager ConfigManager
        {
            get { return m_iConfigMgr; }
        }

        public event PluginChanged m_PluginChanged;

        /// <summary>
        /// A change is announced to m_PluginChanged.
        /// </summary>
        public PluginStatus Status
        {
            get { return m_Status; }
            protected set
            {
                m_Status = value;
                // The handler is copied to a local first, so a handler removed between the null
                // check and the call cannot cause a null dereference.
                PluginChanged handler = m_PluginChanged;
                if (handler != null)
                {
                    handler(this, new PluginChangedArgs(m_Name, value));
                }
            }
        }

        protected void RegisterCommand(ICmdCollection commands)
        {
            // The collection is registered under the interface type ICmdCollection, keyed by this
            // plug-in's name.
            m_iConfigMgr.Register(m_Name, typeof(ICmdCollection), commands);
        }

        public IDataService GetData(string name)
        {
            object data;
            // A missing name leaves data null. An entry that is not an IDataService also gives
            // null, through the as cast.
            m_Datas.TryGetValue(name, out data);
            return data as IDataService;
        }

        public IPelbenexCommand GetCommand(string name)
        {
            IPelbenexCommand command;
            m_Commands.TryGetValue(name, out command);
            return command;
        }

        public virtual void Dispose()
        {
            // Only sets the flag to 1. It does not clear the dictionaries or the event handlers.
            m_disposed = 1;
        }
    }
}
