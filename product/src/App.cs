/*
 * Runs the program as a WPF application with no main window. It first makes a hidden message
 * window, whose hook turns Windows messages into notifications for the config manager. Then it
 * builds the config manager, the DTune service, the plug-ins and the tray icon, in that order. The
 * window's handle is handed out through QueryAppInfo, and the load timer runs from construction
 * until the first StopAndReport. Exit is explicit: the config manager's AppExit calls Shutdown,
 * and OnExit then tears the parts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DTuneInterface;
using DTuneInterface.DTuneInternal;
using melbeRel;
using telviVia.VM;

namespace product
{
    /// <summary>
    /// The program: it sets up the config manager, the service, the plug-ins, the handler of
    /// DTune's messages and the tray icon, and shuts down when asked to exit.
    /// </summary>
    public class App : Application, IPelbenexApp, IPelbenexAppPerfMeter
    {
        /// <summary>
        /// The standard Win32 WM_COMMAND. MessageHook checks it before the table and keeps only the
        /// low 16 bits of wParam, the command id.
        /// </summary>
        private const int WM_COMMAND = 0x0111;

        /// <summary>
        /// The notification each DTune message becomes; the UAC one goes where DTHelperSrvc
        /// forwards UAC prompts from.
        /// </summary>
        private static readonly Dictionary<uint, DTuneNotification> s_Messages = new Dictionary<uint, DTuneNotification>
        {
            { (uint)DTUNE_MSG.DTWM_UAC_NOTIFICATION, DTuneNotification.OSBookmarkPivotEvent },
            { (uint)DTUNE_MSG.DTWM_PIVOT_NOTIFICATION, DTuneNotification.PluginPivotReq },
            { (uint)DTUNE_MSG.DTWM_SCANCODE, DTuneNotification.ScanCode },
            { (uint)DTUNE_MSG.DTWM_SCALAR_MODE_BUTTON, DTuneNotification.ScalarModeButtonDown },
            { (uint)DTUNE_MSG.DTWM_SCALAR_MODE_CHANGED, DTuneNotification.ScalarModeChanged },
            { (uint)DTUNE_MSG.DTWM_SELECT_AUDIO, DTuneNotification.SelectAudio },
            { (uint)DTUNE_MSG.DTWM_CLEAR_SHORTCUT, DTuneNotification.ClearShortcut }
        };

        /// <summary>
        /// Starts when App is constructed, before Run. A second StopAndReport finds it already
        /// stopped and reports the same elapsed time.
        /// </summary>
        private readonly Stopwatch m_Loading = Stopwatch.StartNew();
        private readonly List<PlugInBase> m_Plugins = new List<PlugInBase>();
        /// <summary>
        /// A hidden window with no WS_VISIBLE style; its handle is what QueryAppInfo hands out.
        /// </summary>
        private HwndSource m_MessageWindow;
        private ConfigManager_RALRALOR m_Config;
        private WndProc m_WndProc;

        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // With no main window, the default mode could end the program whenever a plug-in's
            // window closes. Here only Shutdown, through AppExit, ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Captured on the UI thread, before any plug-in exists.
            Execute.UIContext = SynchronizationContext.Current;
            // Relative paths then resolve against the executable's folder, not the launch folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // Created first so its handle is ready for everything built after it.
            m_MessageWindow = new HwndSource(0, 0, 0, 0, 0, "DTuneMessages", IntPtr.Zero);
            m_MessageWindow.AddHook(MessageHook);

            m_Config = new ConfigManager_RALRALOR(this);
            m_Config.AppExit += (sender, args) => Shutdown();
            using (Stream icon = GetType().Assembly.GetManifestResourceStream("product.DTuneIcon.ico"))
            {
                // OnLoad decodes the image now, so the stream can be disposed when the using block
                // ends.
                Resources["DTuneIcon"] = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            DTuneService.Init(m_Config, this);

            // DisplayInfoManager comes first because OSDManager and VersionInfo look it up under
            // StudioPlugin while they are built.
            m_Plugins.Add(new DisplayInfoManager(m_Config));
            m_Plugins.Add(new UIManagerRALRALOR(m_Config));
            m_Plugins.Add(new Preferences(m_Config));
            m_Plugins.Add(new Themes(m_Config));
            m_Plugins.Add(new DisplayModeManager(m_Config));
            m_Plugins.Add(new Updater(m_Config));
            m_Plugins.Add(new OSDManager(m_Config));

            m_WndProc = new WndProc(m_Config);
            m_Config.ActivateSysTrayIcon();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The service stops first, and the message window is disposed last, so the hook stays
            // live while the other parts shut down.
            DTuneService.Stop();
            m_WndProc.Dispose();
            m_Plugins.ForEach(plugin => plugin.Dispose());
            m_MessageWindow.Dispose();
            base.OnExit(e);
        }

        public object QueryAppInfo(AppInfo what)
        {
            // Any other request gets IntPtr.Zero.
            return what == AppInfo.WINDOW_HANDLE ? m_MessageWindow.Handle : IntPtr.Zero;
        }

        public void StopAndReport(string what, string who)
        {
            m_Loading.Stop();
            pelbenexLog.Info("{0} took {1} ms, reported by {2}", what, m_Loading.ElapsedMilliseconds, who);
        }

        /// <summary>
        /// DTune's WM_COMMAND becomes a Command notification with { command, parameter }, and its
        /// other messages their notifications with the message's parameters.
        /// </summary>
        private IntPtr MessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            DTuneNotificationArgs args = null;
            DTuneNotification notification;
            if (msg == WM_COMMAND)
                args = new DTuneNotificationArgs(DTuneNotification.Command, new object[] { (uint)wParam.ToInt64() & 0xFFFF, (uint)lParam.ToInt64() });
            else if (s_Messages.TryGetValue((uint)msg, out notification))
                args = new DTuneNotificationArgs(notification, new MSG_PARAMS((uint)wParam.ToInt64(), (uint)lParam.ToInt64()));

            // Messages that are not handled leave handled false, so HwndSource's default
            // processing goes on.
            if (args != null)
            {
                m_Config.Notify(this, args);
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
