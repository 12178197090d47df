/*
 * Defines the plug-in status values, the change event with its read-only arguments (plug-in name
 * and new status), and the interfaces that the DDC/CI and display-manager plug-ins implement.
 * Every plug-in interface extends IPlugin, so each exposes Status and m_PluginChanged.
 */
using System;
using System.Collections.Generic;
using DTuneInterface.Displays;

namespace DTuneInterface.Plugin
{
    /// <summary>
    /// The values are numbered in order from 0, so Stopped is 0 and Updated is 3. PlugInBase starts
    /// each plug-in at Ready.
    /// </summary>
    public enum PluginStatus
    {
        Stopped,
        Started,
        Ready,
        Updated
    }

    public delegate void PluginChanged(object sender, PluginChangedArgs args);

    public class PluginChangedArgs : EventArgs
    {
        private readonly PluginNames _name;
        private readonly PluginStatus _status;

        public PluginChangedArgs(PluginNames name, PluginStatus status)
        {
            _name = name;
            _status = status;
        }

        public PluginNames Name
        {
            get { return _name; }
        }

        public PluginStatus Status
        {
            get { return _status; }
        }
    }

    public interface IPlugin
    {
        PluginStatus Status { get; }
        /// <summary>
        /// Implementers must declare the event under this exact name, as PlugInBase does.
        /// </summary>
        event PluginChanged m_PluginChanged;
    }

    /// <summary>
    /// The monitors' DDC/CI, by display id and VCP code.
    /// </summary>
    public interface IDdc : IPlugin
    {
        List<int> GetCapSupportedValues(uint dispId, int vcp);
        bool IsCapSupported(uint dispId, int vcp);
        bool GetDdcRange(uint dispId, int vcp, ref int min, ref int max, ref int cur);
        void SendVCPCommand(uint dispId, int vcp, short value);
        bool CallDdc(string cmd, uint dispId, object param, out WorkItemResult result);
    }

    /// <summary>
    /// The displays and the one the program controls.
    /// </summary>
    public interface IDisplayManager : IPlugin
    {
        IDisplayInfo GetControlDisplayInfo();
        List<IDisplayInfo> GetDisplaysInfo();
        /// <summary>
        /// The point is a WPF System.Windows.Point, with double coordinates.
        /// </summary>
        IDisplayInfo GetDisplayInfoByPos(System.Windows.Point pt);
        void SetControlDisplay(uint dispId);
    }
}
