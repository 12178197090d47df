using DTuneInterface;
using melbeRel;

namespace product
{
    /// <summary>
    /// The product's UI manager.
    /// </summary>
    public class UIManagerRALRALOR : UIManager
    {
        public UIManagerRALRALOR(IConfigurationManager iConfigMgr)
            : base(iConfigMgr)
        {
        }

        /// <summary>
        /// True while no main window is open.
        /// </summary>
        public bool IsMainWindowClosed
        {
            get
            {
                UIEngine.INavigation mainUI = GetMainUI();
                return mainUI == null || mainUI.IsWndClosed;
            }
        }
    }
}
