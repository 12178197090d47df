/*
 * Enumerates the displays once, when it is built, and registers itself as the IDisplayManager
 * under StudioPlugin so that later plug-ins can find it. The list is readonly and not enumerated
 * again, so the set of displays stays as first found.
 */
using System.Collections.Generic;
using System.Linq;
using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using telviVia;

namespace product
{
    /// <summary>
    /// The display manager: the displays Windows reports, and the one the program controls, the
    /// first one until another is chosen.
    /// </summary>
    public class DisplayInfoManager : PlugInBase, IDisplayManager
    {
        private readonly List<DisplayDevInfo> m_Displays;
        private DisplayDevInfo m_Control;

        public DisplayInfoManager(IConfigurationManager iConfigMgr)
            : base(PluginNames.StudioPlugin, iConfigMgr)
        {
            Displays.EnumDisplayDevices(out m_Displays);
            // With no displays this is null, and OSDManager then builds no controller.
            m_Control = m_Displays.FirstOrDefault();
            ConfigManager.Register(PluginName, typeof(IDisplayManager), this);
        }

        public IDisplayInfo GetControlDisplayInfo()
        {
            return m_Control;
        }

        public List<IDisplayInfo> GetDisplaysInfo()
        {
            return m_Displays.Cast<IDisplayInfo>().ToList();
        }

        public IDisplayInfo GetDisplayInfoByPos(System.Windows.Point pt)
        {
            // The first display holding the point, with coordinates truncated by the casts; null
            // when none holds it.
            return m_Displays.FirstOrDefault(d => d.IsOnScreen((int)pt.X, (int)pt.Y));
        }

        public void SetControlDisplay(uint dispId)
        {
            DisplayDevInfo display = m_Displays.FirstOrDefault(d => d.DispID == dispId);
            // An unknown id leaves the current control display unchanged.
            if (display != null)
            {
                m_Control = display;
            }
        }
    }
}
