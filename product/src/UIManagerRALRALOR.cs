using System;
using DTuneInterface;
using DTuneInterface.VM;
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
            // The view's Help button opens the user guide.
            m_Commands.Add("Help", new pelbenexCommand(new Func<object, object>((object param) =>
            {
                UserGuide.Show();
                return true;
            })));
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
