using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using DTuneInterface;
using DTuneInterface.VM;
using DTuneInterface.Displays;
using UIEngine;

using telviVia;

namespace melbeRel
{
    /// <summary>
    /// UI Manager 
    /// </summary>
    public class UIManager : PlugInBase
    {
        static UIManager()
        {
        }
        /// <summary>
        /// Define Datas
        /// </summary>
        protected IPelbenexPresenter m_MainUIPresenter;//main UI presenter
        /// <summary>
        /// Display manager looked up lazily by GetDisplayManager and cached once found.
        /// </summary>
        protected DTuneInterface.Plugin.IDisplayManager m_iDisp;//display manager
        /// <summary>
        /// Root page captured in MainUIClosing, so "ShowMainUI" reopens the window on the page it
        /// was closed on; it is null before the first close, which makes CreateMainUI fall back to
        /// "UI.Index".
        /// </summary>
        protected Page m_lastMainUIPage;//last page of main UI presenter

        /// <summary>
        /// Adapts ShowChildWindow to the command signature: a parameter that is not a string
        /// becomes null, and ShowChildWindow answers null with null.
        /// </summary>
        public object ShowChildWindowProc(object arg)
        {
            return ShowChildWindow(arg as string);
        }

        /// <summary>
        /// register the commands of UI manager.
        /// </summary>
        protected void InitCommands()
        {
            // Window work is queued through Execute.OnUI; this command reports true whatever
            // CreateMainUI does.
            Func<object, object> cmd = new Func<object, object>((object param) =>
            {
                DTuneInterface.Execute.OnUI(new Action(() =>
                {
                    try
                    {
                        CreateMainUI(m_lastMainUIPage);
                    }
                    catch (Exception e)
                    {
                        pelbenexLog.Add(e);
                    }
                }));
                return true;
            });
            m_Commands.Add("ShowMainUI", new pelbenexCommand(cmd));

            // The null check runs on the caller's thread before the close is queued.
            cmd = new Func<object, object>((object param) =>
            {
                if (m_MainUIPresenter != null)
                {
                    DTuneInterface.Execute.OnUI(new Action(() =>
                    {
                        m_MainUIPresenter.Close();
                    }));
                }
                return true;
            });
            m_Commands.Add("CloseMainUI", new pelbenexCommand(cmd));

            m_Commands.Add("ShowChildWindow", new pelbenexCommand(new Func<object, object>(ShowChildWindowProc)));

            // Unlike most commands this runs on the caller's thread; with no main window GetMainUI
            // returns null, the dereference throws, the error is logged and null is returned.
            cmd = new Func<object, object>((object param) =>
            {
                Window wnd = null;
                try
                {
                    INavigation host = GetMainUI();
                    wnd = host.window;
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                return wnd;
            });
            m_Commands.Add("GetMainWindow", new pelbenexCommand(cmd));

            cmd = new Func<object, object>((object param) =>
            {
                try
                {
                    // Convert.ChangeType accepts values such as the string "True" or the integer
                    // 1; a null or unconvertible parameter throws before anything is queued and is
                    // only logged.
                    bool bOnTop = (bool)Convert.ChangeType(param, typeof(bool));
                    DTuneInterface.Execute.OnUI(new Action(() =>
                    {
                        GetMainUI().window.Topmost = bOnTop;
                    }));
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                return true;
            });
            m_Commands.Add("AlwaysOnTop", new pelbenexCommand(cmd));

            cmd = new Func<object, object>((object param) =>
            {
                try
                {
                    double transparency = 1.0;
                    // Only a boxed double is used; any other parameter, such as the int 75, leaves
                    // 1.0, which SetTransparency maps to full opacity, while the double 75.0 gives
                    // 0.75.
                    if (param is double)
                    {
                        transparency = (double)param;
                    }
                    DTuneInterface.Execute.OnUI(new Action(() =>
                    {
                        SetTransparency(GetMainUI(), transparency);
                    }));
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                return true;
            });
            m_Commands.Add("SetTransparency", new pelbenexCommand(cmd));

            // Returns true once a string page name is queued, not whether the page loaded; any
            // other parameter returns false.
            cmd = new Func<object, object>((object param) =>
            {
                bool bRet = false;
                try
                {
                    string page = param as string;
                    if (page != null)
                    {
                        DTuneInterface.Execute.OnUI(new Action(() =>
                        {
                            LoadMainUI(page);
                        }));
                        bRet = true;
                    }
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                return bRet;
            });
            m_Commands.Add("Nav", new pelbenexCommand(cmd));

            // The root page is taken from the live content before the window closes, then passed
            // to CreateMainUI so the rebuilt UI opens on the same page.
            cmd = new Func<object, object>((object param) =>
            {
                INavigation mainUI = GetMainUI();
                if (mainUI != null)
                {
                    DTuneInterface.Execute.OnUI(new Action(() =>
                    {
                        object content = mainUI.Content;
                        Page page = ViewModelBuilder.FindRootPage(ref content);
                        m_MainUIPresenter.Close();
                        CreateMainUI(page);
                    }));
                }
                return true;
            });
            m_Commands.Add("ReloadUI", new pelbenexCommand(cmd));

            // Reloads the presenter's content without recreating the window; it expects the main
            // presenter to exist when the queued action runs.
            cmd = new Func<object, object>((object param) =>
            {
                DTuneInterface.Execute.OnUI(new Action(() =>
                {
                    m_MainUIPresenter.Reload();
                }));
                return true;
            });
            m_Commands.Add("reloadall", new pelbenexCommand(cmd));

            // The language is changed before the reload is queued so the rebuilt views read the
            // new setting.
            cmd = new Func<object, object>((object param) =>
            {
                ConfigManager.SetAppLanguage(param as string);
                DTuneInterface.Execute.OnUI(new Action(() =>
                {
                    m_MainUIPresenter.Reload();
                }));
                return true;
            });
            m_Commands.Add("SetLanguage", new pelbenexCommand(cmd));

            // Runs on the caller's thread; true only when LoadPatterns returns the pattern window
            // under the centre of the control display.
            cmd = new Func<object, object>((object param) =>
            {
                bool bRet = false;
                try
                {
                    string patternname = param as string;
                    if (patternname != null && LoadPatterns(patternname) != null)
                    {
                        bRet = true;
                    }
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                return bRet;
            });
            m_Commands.Add("LoadPattern", new pelbenexCommand(cmd));

            // Only a presenter whose host is a Window gets minimised; otherwise nothing happens.
            cmd = new Func<object, object>((object param) =>
            {
                DTuneInterface.Execute.OnUI(new Action(() =>
                {
                    if (m_MainUIPresenter != null)
                    {
                        Window wnd = m_MainUIPresenter.Host as Window;
                        if (wnd != null)
                        {
                            wnd.WindowState = WindowState.Minimized;
                        }
                    }
                }));
                return true;
            });
            m_Commands.Add("Minimize", new pelbenexCommand(cmd));

            // Registration comes after every command is in m_Commands, so the plugin is published
            // complete.
            ConfigManager.Register(PluginName, typeof(ICmdCollection), this);
        }

        /// <summary>
        /// return UINavigation Interface of main UI. 
        /// </summary>
        protected INavigation GetMainUI()
        {
            // Null when no presenter exists or its host does not implement INavigation; LoadMainUI
            // and HideMainUI treat null as no main window.
            if (m_MainUIPresenter != null)
            {
                // Don't need to use findchildbyname 
                // because don't need gs view 
                return m_MainUIPresenter.Host as INavigation;
            }
            return null;
        }

        /// <summary>
        /// return DisplayManager Interface
        /// </summary>
        protected DTuneInterface.Plugin.IDisplayManager GetDisplayManager()
        {
            // A failed or non-matching lookup leaves the field null, so the next call tries again.
            if (m_iDisp == null)
            {
                try
                {
                    m_iDisp=ConfigManager.GetPlugin(DTuneInterface.PluginNames.StudioPlugin.ToString()) as DTuneInterface.Plugin.IDisplayManager;
                    
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
            return m_iDisp;
        }
        /// <summary>
        /// create a Main UI
        /// </summary>
        protected INavigation CreateHostWindow()
        {
            // Each call makes a new window; the main UI, message boxes and each pattern get their
            // own.
            return new HostWindow();
        }

        #region UI Interface
        
        /// <summary>
        /// One presenter per pattern window made by CreatePatterns; an empty list means none exist,
        /// which LoadPatterns uses to create them on demand and ClosePatterns restores.
        /// </summary>
        protected List<IPelbenexPresenter> m_patterns = new List<IPelbenexPresenter>();
        /// <summary>
        /// Construct function
        /// </summary>
        /// <param name="iConfigMgr"></param>
        public UIManager(IConfigurationManager iConfigMgr)
            : base(PluginNames.UIManager, iConfigMgr)
        {
            // The default view-model provider is a static field, so it is set for the whole
            // process here, before any presenter builds views.
            VMBase._defaultVMProvider = new pelbenexVMProvider(iConfigMgr);

            InitCommands();
        }
        public bool CreateMainUI()
        {
            return CreateMainUI(null);
        }
        #region IUIManager Members
        /// <summary>
        /// Create a main UI.
        /// </summary>
        public virtual bool CreateMainUI(Page content)
        {
            try
            {
                // Three cases: with no presenter one is created with a new host; a valid presenter
                // whose window is still open only navigates (when given a page) and activates;
                // otherwise the existing presenter is rebuilt below.
                if (m_MainUIPresenter == null)
                {
                    m_MainUIPresenter = new pelbenexPresenter(ConfigManager, CreateHostWindow());
                }
                else if (m_MainUIPresenter.IsValid && !GetMainUI().IsWndClosed)
                {
                    if (content != null)
                        m_MainUIPresenter.Navigate("", content);
                    GetMainUI().window.Activate();
                    return true;
                }

                // Without a page, as on first start, the "UI.Index" view is used.
                if (content == null)
                    content = pelbenexShell.LoacateView("UI.Index") as Page;

                m_MainUIPresenter.Build(content);

                INavigation host = GetMainUI();

                // Size comes from the page before the window is shown; SetWindowSize falls back to
                // 300 for unset sides.
                SetWindowSize(host, ref content);

                host.window.Title = ConfigManager.GetLocalString("ProductName");
                try
                {
                    host.window.Icon = pelbenexShell.GetResource("DTuneIcon", typeof(ImageSource)) as ImageSource;
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                // Stored preferences (KIOSK_PLUGIN) set the initial state, while the "AlwaysOnTop" and
                // "SetTransparency" commands change only the live window.
                host.window.Topmost = (bool)ConfigManager.GetDataValue(PluginNames.KIOSK_PLUGIN.ToString(), "AlwaysOnTop", false);

                // Stored transparency uses the same scale as the "SetTransparency" command: the
                // default 0.0 stays opaque, 50 up to below 100 gives 0.75, exactly 100 gives 0.5.
                double transparency = (double)ConfigManager.GetDataValue(PluginNames.KIOSK_PLUGIN.ToString(), "Transparency", 0.0);
                SetTransparency(host, transparency);

                // Closing records the page to return to, and Closed tears down the presenter and
                // patterns.
                host.Loaded += new RoutedEventHandler(OnLoad);
                host.window.Closing += new System.ComponentModel.CancelEventHandler(MainUIClosing);
                host.Closed += new EventHandler(MaiUIClosed);

                // LoadMainUI applies redirect and pattern tags, navigates and shows the window.
                LoadMainUI(content);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            // True whenever the presenter's host is an INavigation, even if a later step failed
            // and was logged.
            return (GetMainUI() != null);
        }
        /// <summary>
        /// Show a dialog
        /// </summary>
        /// <param name="MsgPage"></param>
        /// <param name="caption"></param>
        /// <param name="content"></param>
        public bool? ShowMsgBox(string MsgPage, string caption, string content)
        {
            // Uses its own presenter and window, separate from the main UI; returns null when
            // building or showing fails.
            bool? ret = null;

            try
            {
                IPelbenexPresenter pre = new pelbenexPresenter(ConfigManager, CreateHostWindow());

                INavigation host = pre.Host as INavigation;

                Page page = pre.Build(MsgPage) as Page;

                // Set the alert window
                if (pre != null)
                {
                    host.window.Title = caption;
                    host.window.Icon = pelbenexShell.GetResource("DTuneIcon", typeof(ImageSource)) as ImageSource;
                    pelbenexShell.LoacateView("Index");

                    host.Loaded += new RoutedEventHandler(OnLoad);
                    pre.Navigate("", page);

                    // Blocks until the dialog closes and returns its result.
                    ret = host.ShowDialog();
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ret;
        }
        /// <summary>
        /// Hide Main UI
        /// </summary>
        public bool HideMainUI()
        {
            // Only hides; the presenter and window stay for a later show.
            INavigation after = GetMainUI();
            if (after != null)
            {
                after.Hide();
            }

            return true;
        }
        /// <summary>
        /// Close Main UI
        /// </summary>
        public bool Exit()
        {
            // Patterns are closed while the main presenter still exists, so ClosePatterns can find
            // the main window and detach its move handler.
            ClosePatterns();

            if (m_MainUIPresenter != null)
            {
                m_MainUIPresenter.Close();
                m_MainUIPresenter = null;
            }

            return true;
        }

        /// <summary>
        /// if exist redirect tag, change the content pointer and tag string
        /// </summary>
        protected bool RedirectPage(ref Page view)
        {
            bool bRet = false;
            try
            {
                if (view != null)
                {
                    // Tag
                    string strTag = view.Tag as string;
                    if (strTag != null)
                    {
                        string strTagLower = strTag.ToLower();
                        string strRedirect = "redirect://";
                        int iRepPos = strTagLower.IndexOf(strRedirect);
                        if (iRepPos != -1)
                        {

                            string strNavigation = strTag.Substring(iRepPos + strRedirect.Length);

                            Page page = m_MainUIPresenter.Build(strNavigation) as Page;
                            if (page != null)
                            {
                                view = page;
                                bRet = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return bRet;
        }

        /// <summary>
        /// loadmainui function. if pattern tag exists, create pattern.
        /// </summary>
        public virtual bool LoadMainUI(Page page)
        {
            // Returns false when there is no main window or no page.
            bool bRet = false;
            try
            {
                INavigation host = GetMainUI();
                if (host != null && page != null)
                {
                    // redirect page if needed
                    RedirectPage(ref page);

                    // Load assistant pattern
                    string strPatternName = "";
                    if (NeedPattern(page, ref strPatternName))
                    {
                        INavigation primehost = LoadPatterns(strPatternName);
                        if (primehost != null)
                        {
                            host.window.Owner = primehost.window;
                            host.window.Topmost = primehost.window.Topmost;
                            host.window.Focus();

                            // Centres by the page's declared size: a 1920×1080 pattern and an
                            // 800×600 page give offsets 560 and 240 from the pattern's top-left
                            // corner.
                            double l = (primehost.window.Width - page.Width) / 2;
                            double t = (primehost.window.Height - page.Height) / 2;
                            host.window.Left = primehost.window.Left + l;
                            host.window.Top = primehost.window.Top + t;
                        }
                    }
                    else
                    {
                        // Clearing the owner and restoring the stored AlwaysOnTop value undo what
                        // the pattern case sets, and the pattern windows are closed.
                        host.window.Owner = null;
                        host.window.Topmost = (bool)ConfigManager.GetDataValue(PluginNames.KIOSK_PLUGIN.ToString(), "AlwaysOnTop", false);
                        ClosePatterns();
                    }

                    // refresh the ui
                    m_MainUIPresenter.Navigate("", page);
                    // Navigation comes before Show so the window appears with the new page.
                    host.Show();

                    bRet = true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return bRet;
        }
        
        /// <summary>
        /// loadmainui function. 
        /// </summary>
        public bool LoadMainUI(string pagename)
        {
            // Unlike CreateMainUI, this only creates a bare presenter when none exists, without
            // title, size or event handlers.
            bool bRet = false;
            try
            {

                if (m_MainUIPresenter == null)
                {
                    m_MainUIPresenter = new pelbenexPresenter(ConfigManager, CreateHostWindow());
                }

                Page page = (m_MainUIPresenter.Build(pagename) as Page);
                if (page != null)
                {
                    bRet = LoadMainUI(page);
                }

            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return bRet;
        }

        /// <summary>
        /// show child windows.
        /// </summary>
        public virtual Window ShowChildWindow(string wnd_name)
        {
            // Null or empty names return null without creating anything.
            Window wnd = null;
            if (string.IsNullOrEmpty(wnd_name))
                return null;

            // A created object that is not a Window also gives null.
            wnd = pelbenexShell.CreateObject(wnd_name) as Window;
            if (wnd != null)
            {
                // Owned by the main window when its host is a Window, so it stays above it; shown
                // without blocking.
                if (m_MainUIPresenter != null)
                    wnd.Owner = m_MainUIPresenter.Host as Window;
                wnd.Show();
            }

            return wnd;
        }
        #endregion
        #endregion

        #region inner function

        /// <summary>
        /// Loaded function for main ui
        /// </summary>
        protected void OnLoad(object sender, RoutedEventArgs e)	// Loaded Event
        {
        }
        /// <summary>
        /// MainUIClosed function for main UI
        /// </summary>
        protected void MaiUIClosed(object sender, EventArgs e)
        {
            // Runs after the main window closed: patterns and presenter are discarded so the next
            // CreateMainUI starts a fresh presenter, then a full collection is forced before
            // PSAPI.MinimizeWorkingSet is called.
            ClosePatterns();
            m_MainUIPresenter.Dispose();
            m_MainUIPresenter = null;
            GC.Collect();
            PSAPI.MinimizeWorkingSet();
        }

        protected virtual void MainUIClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Captured while the window content still exists, before the Closed handler disposes
            // the presenter.
            object host_content = GetMainUI().Content;
            m_lastMainUIPage = ViewModelBuilder.FindRootPage(ref host_content);
        }

        /// <summary>
        /// get alpha value from mode.
        /// </summary>
        protected double GetAlpha(int nMode)
        {
            // Mode 1 gives 0.5, mode 2 gives 0.01, any other value 1.0.
            double dAlpha = 1.0;
            if (nMode == 1)
            {
                dAlpha = 0.5;
            }
            else if (nMode == 2)
            {
                dAlpha = 0.01;
            }
            else
            {
                dAlpha = 1.0;
            }


            return dAlpha;
        }

        /// <summary>
        /// set transparency property for host.
        /// </summary>
        protected void SetTransparency(INavigation iHost, double transparency)
        {
            // Input is read on a 0–100 scale: below 50 stays opaque at 1.0, 50 up to below 100
            // gives 0.75, exactly 100 gives 0.5, and anything above 100 falls back to 1.0.
            double d = 1.0;

            if (transparency >= 50 && transparency < 100)
            {
                d = 0.75;
            }
            if (transparency == 100)
            {
                d = 0.5;
            }

            iHost.SetTransparent(d);
        }

        /// <summary>
        /// Set transparency. 
        /// </summary>
        /// <param name="nMode">Transparency mode (0:Opaque,1:Translucent,2:Trancparent)</param>
        /// <param name="objPage">objPage</param>
        protected void SetTransparency(int nMode, ref Page objPage)
        {
            try
            {
                // Path here is System.Windows.Shapes.Path. The loop follows only the first logical
                // child at each level until it reaches a Path or runs out; if none is found
                // nothing changes.
                Path path = null;
                {
                    object content = objPage.Content;
                    while (content is FrameworkElement)
                    {
                        IEnumerable ie = LogicalTreeHelper.GetChildren(content as FrameworkElement);
                        IEnumerator em = ie.GetEnumerator();
                        object obj = null;
                        em.Reset();
                        if (em.MoveNext())
                        {
                            obj = em.Current;
                        }
                        if (obj == null)
                        {
                            break;
                        }
                        if (obj is Path)
                        {
                            path = (Path)obj;
                            break;
                        }
                        content = obj;
                    }
                }

                if (path != null)
                {
                    // The window's transparency is then set to the same alpha as the Path.
                    path.Opacity = GetAlpha(nMode);
                    GetMainUI().SetTransparent(path.Opacity);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        /// <summary>
        /// Set window size. Set window size and position to the page Width and Height.
        /// </summary>
        /// <param name="iHost">INavigation Interface</param>
        /// <param name="objPage">Page object</param>
        protected void SetWindowSize(INavigation iHost, ref Page objPage)
        {
            // 300 is used for each side the page leaves unset (NaN).
            double dWidth = 300;
            double dHeight = 300;
            try
            {
                // Egg page width und height usually set to NaN
                if (!objPage.Width.ToString().Equals("NaN"))
                {
                    dWidth = objPage.Width;
                }
                if (!objPage.Height.ToString().Equals("NaN"))
                {
                    dHeight = objPage.Height;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            iHost.SetWindowSize(dWidth, dHeight);
        }

        /// <summary>
        /// return if there is a tag 'ch_tag'="pattern://pattern:?UIxxxx" exists in view. 
        /// </summary>
        protected bool NeedPattern(Page view, ref string patternname)
        {
            bool bRet = false;
            try
            {
                if (view != null)
                {
                    // Tag
                    string strTag = view.Tag as string;
                    if (strTag != null)
                    {
                        string strTagLower = strTag.ToLower();
                        string strRedirect = "pattern://";
                        int iRepPos = strTagLower.IndexOf(strRedirect);
                        if (iRepPos != -1)
                        {
                            patternname = strTag.Substring(iRepPos + strRedirect.Length);
                            bRet = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return bRet;
        }

        /// <summary>
        /// return if there is a tag 'ch_tag'="pattern://pattern:?UIxxxx" exists in named view. 
        /// </summary>
        protected bool NeedPattern(string viewname, ref string patternname)
        {
            bool bRet = false;

            try
            {
                // A view that cannot be found or is not a Page gives false.
                Page page = pelbenexShell.LoacateView(viewname) as Page;
                bRet = NeedPattern(page, ref patternname);
                
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return bRet;
        }

        /// <summary>
        /// destroy all patterns.
        /// </summary>
        protected void ClosePatterns()
        {
            try
            {

                // Each pattern presenter is disposed and the list cleared, so LoadPatterns will
                // recreate them.
                foreach (IPelbenexPresenter p in m_patterns)
                {
                    p.Dispose();
                }
                m_patterns.Clear();
                // Removal with a new delegate still matches the one added, because delegates
                // compare by target and method; removing when none was added does nothing.
                INavigation mainwin = GetMainUI();
                if (mainwin != null)
                    mainwin.WindowMoved -= new WindowMovedHandler(OnTrackPatternBinding);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        /// <summary>
        /// create all patterns.
        /// </summary>
        protected virtual bool CreatePatterns()
        {
            bool bRet = false;

            try
            {
                DTuneInterface.Plugin.IDisplayManager display = GetDisplayManager();
                if (display != null)
                {
                    INavigation mainwin = GetMainUI();
                    //get displays' position and resolution info
                    List<IDisplayInfo> list_display_info = display.GetDisplaysInfo();

                    foreach (IDisplayInfo info in list_display_info)
                    {
                        // Only displays for which GetMonitorIndex returns 0 get a pattern window.
                        if (info.GetMonitorIndex(info.DispID) == 0)
                        {
                            INavigation host = CreateHostWindow();
                            if (host != null && mainwin!=null)
                            {
                                // Each pattern is a borderless, topmost, unmovable window outside
                                // the taskbar, set to its display's position and resolution;
                                // LoadPatterns shows it later.
                                host.window.WindowStyle = WindowStyle.None;
                                host.window.Topmost = true;
                                host.window.ShowInTaskbar = false;
                                host.window.SizeToContent = SizeToContent.Manual;


                                host.CanMoveWindow = false;
                                ScreenRect r = new ScreenRect(info.Position.x, info.Position.y, info.Resolution.width, info.Resolution.height);
                                host.Position = r;
                                
                                IPelbenexPresenter p = new pelbenexPresenter(ConfigManager, host);
                                m_patterns.Add(p);
                                bRet = true;
                            }
                        }
                    }

                    // Move tracking is attached only when at least one pattern was made.
                    if (bRet)
                    {
                        mainwin.WindowMoved += new WindowMovedHandler(OnTrackPatternBinding);
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }


            return bRet;
        }

        /// <summary>
        /// test if main windows on the pattern.
        /// </summary>
        protected bool IsOnPattern(int x,int y, INavigation patternWnd)
        {
            bool bRet = false;
            ScreenRect r=patternWnd.Position;
            
            // Edges are inclusive: a pattern at (1920, 0) sized 1920×1080 contains both x = 1920
            // and x = 3840, so adjacent displays share their border points.
            if (x >= r.left && x <= r.left+r.width &&
                y >= r.top && y <= r.top+r.height)
            {
                bRet = true;
            }
            
            return bRet;
        }

        /// <summary>
        /// load same page on patterns. 
        /// </summary>
        protected INavigation LoadPatterns(string pagename)
        {
            // Returns the pattern whose rectangle holds the centre of the control display, or null
            // when none does, none could be built, or the display manager is missing.
            INavigation ret=null;
            try
            {
                // Create all patterns if m_patterns empty
                if (m_patterns.Count == 0)
                {
                    CreatePatterns();
                }

                IDisplayInfo ctrldispinfo = GetDisplayManager().GetControlDisplayInfo();
                foreach (IPelbenexPresenter p in m_patterns)
                {
                    INavigation host = p.Host as INavigation;

                    bool isprime = false;
                    
                    // Each pattern gets its own build of the same page, set directly as its window
                    // content.
                    Page page = p.Build(pagename) as Page;
                    if (page != null)
                    {
                        host.window.Content = page;
                        // The cast applies to the width before the division, so halving is
                        // integer: a display at x 0 with width 1921 gives 960.
                        int x = ctrldispinfo.Position.x+
                            (int)ctrldispinfo.Resolution.width/2;
                        int y = ctrldispinfo.Position.y+
                            (int)ctrldispinfo.Resolution.height/2;
                        if (IsOnPattern(x, y, host))
                        {
                            // If several patterns contain the point, the last one in the list is
                            // returned.
                            ret = host;
                            isprime = true;
                        }

                        ArrangePattern(host, isprime);
                        host.Show();
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ret;
        }

        /// <summary>
        /// Hook for subclasses to position each pattern; isprime marks the one under the control
        /// display. It does nothing here.
        /// </summary>
        protected virtual void ArrangePattern(INavigation pattern, bool isprime)
        {
        }

        /// <summary>
        /// move main window ide with all view.
        /// </summary>
        protected void OnTrackPatternBinding(object sender, WindowMovedArgs e)
        {
            try
            {
                // Runs when the main window moves; its new top-left corner decides ownership.
                INavigation host = GetMainUI();
                if (host != null)
                {

                    foreach (IPelbenexPresenter p in m_patterns)
                    {
                        INavigation pattern_host = p.Host as INavigation;
                        // Any pattern containing that corner becomes the owner, and a later match
                        // overwrites an earlier one.
                        if (IsOnPattern((int)e.Left, (int)e.Top, pattern_host) &&
                            host.window.Owner != pattern_host.window)
                        {
                            host.window.Owner = pattern_host.window;
                            host.window.Focus();
                        }
                    }

                    // The control display then follows the same corner.
                    ChangeControlDisplayByPos(new Point(e.Left, e.Top));
                }
            }
            catch (Exception ex)
            {
                pelbenexLog.Add(ex);
            }
        }

        protected void ChangeControlDisplayByPos(Point pt)
        {
            try
            {
                DTuneInterface.Plugin.IDisplayManager display = GetDisplayManager();
                if (display != null)
                {
                    IDisplayInfo info = display.GetControlDisplayInfo();

                    // The control display stays unless the point lies outside its rectangle; then
                    // the display holding the point, if any, becomes the control display.
                    if (pt.X < info.Position.x || pt.X > info.Position.x + info.Resolution.width ||
                        pt.Y < info.Position.y || pt.Y > info.Position.y + info.Resolution.height)
                    {
                        IDisplayInfo rinfo = display.GetDisplayInfoByPos(pt);

                        if (rinfo != null)
                        {
                            display.SetControlDisplay(rinfo.DispID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                pelbenexLog.Add(ex);
            }
        }
        #endregion
    }
}
