/*
 * Base for a notification-area icon whose title, icon image and menu text come from a
 * configuration manager. CreateMenu builds a one-item menu whose item calls App_Exit, then
 * ShowMenu creates the icon and attaches that menu. An override that builds its own menu must set
 * m_menu before calling ShowMenu. A left click opens the main window through a call to the
 * UIManager plugin.
 */
using System;
using System.Windows.Forms;
using System.Web;
using Microsoft.Win32;
using System.ServiceProcess;

using DTuneInterface;
using System.Security.Principal;

namespace melbeRel
{
    public abstract class DTSysTrayIconBase
    {
        protected NotifyIcon m_notifyicon = null;
        protected ContextMenu m_menu = null;
        protected IConfigurationManager m_iConfigMgr = null;

        public DTSysTrayIconBase(IConfigurationManager iConfigMgr)
        {
            m_iConfigMgr = iConfigMgr;
        }

        public virtual void CreateMenu()
        {
            m_menu = new ContextMenu();
            // The text is looked up by key, so the menu label follows the manager's localized
            // strings.
            m_menu.MenuItems.Add(0, new MenuItem(m_iConfigMgr.GetLocalString("Exit"), new EventHandler(Exit_Click)));

            ShowMenu();
        }

        public virtual string GetProductTitle()
        {
            return m_iConfigMgr.GetLocalString("ProductName");
        }

        protected void ShowMenu()
        {
            try
            {
                m_notifyicon = new NotifyIcon();
                m_notifyicon.Text = GetProductTitle();
                m_notifyicon.Visible = true;
                m_notifyicon.Icon = m_iConfigMgr.GetResource("DTuneIcon", typeof(System.Drawing.Icon)) as System.Drawing.Icon;
                m_notifyicon.ContextMenu = m_menu;
                m_notifyicon.Click += new EventHandler(notifyIcon_Click);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
                // On any failure the icon is disposed, so a partly configured icon does not stay
                // in the tray.
                Dispose(true);
            }
        }

        protected bool ShowMainUI()
        {
            string cmdname = "ShowMainUI";
            object oParam = null;
            // Returns the plugin call's result; oParam is passed as null and nothing is read back
            // from it.
            return m_iConfigMgr.Call(PluginNames.UIManager.ToString(), cmdname, ref oParam);
        }

        protected virtual void notifyIcon_Click(object Sender, EventArgs e)
        {
            try
            {
                // Click also fires for right clicks. Only a left-button MouseEventArgs opens the
                // main UI, which leaves right clicks to the context menu.
                if ((e.GetType() == typeof(MouseEventArgs)) && (((MouseEventArgs)e).Button == MouseButtons.Left))
                {
                    ShowMainUI();
                }
            }
            catch (Exception ex)
            {
                pelbenexLog.Add(ex);
            }
        }

        protected virtual void Exit_Click(object sender, EventArgs e)
        {
            try
            {
                m_iConfigMgr.App_Exit();
            }
            catch (Exception except)
            {
                pelbenexLog.Add(except);
            }
        }

        /// <summary>
        /// Disposes only the icon; m_menu is left as it is.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_notifyicon.Dispose();
            }
        }
    } // DTsysTrayIcon class
}
