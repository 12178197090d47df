using System;
using DTuneInterface;
using System.Windows;
using System.Deployment;
using DTuneInterface.DTuneInternal;
using DTuneInterface.VM;
using DTuneInterface.Plugin;
using System.Windows.Controls;
using melbeRel;
using telviVia;


namespace product
{
    /// <summary>
    /// Handles WM_COMMAND messages received by DTune main window
    /// </summary>
    public class WndProc : IDisposable
    {
        private readonly IConfigurationManager _config;
        public WndProc(IConfigurationManager iConfig)
        {
            _config = iConfig;
            _config.SubscribeDTuneNotification(Handler);
        }

        public void Dispose()
        {
            _config.UnSubscribeDTuneNotification(Handler);
        }

        /// <summary>
        /// Notifications not listed below are ignored.
        /// </summary>
        void Handler(object sender, DTuneNotificationArgs args)
        {
            switch (args.Msg)
            {
                case DTuneNotification.Command:
                    if (args.Info != null && args.Info is object[])
                    {
                        object[] cmd_param = args.Info as object[];
                        DTUNE_COMMAND command = DTUNE_COMMAND.NOT_SET;
                        //Note: Only the first item of our object[] is valid (unboxed VM_COMMAN enum)
                        if (cmd_param.Length > 0 && !Enum.TryParse<DTUNE_COMMAND>(cmd_param[0].ToString(), out command))
                        {
                            return;
                        }

                        pelbenexLog.Info("Received WM_COMMAND: Command={0}, Parameter={1}", command, cmd_param.Length > 1 ? cmd_param[1].ToString() : "null");

                        //Process DTUNE messages we are interested in
                        switch (command)
                        {
                            case DTUNE_COMMAND.WM_DTUNE_RALRALOR_MY_DISPLAY_VIEWMODE:
                                //First command parameter contains the ViewMode command - Dual Mode, Integrated Mode or Native Integrated Mode
                                DisplayMode myMode = DisplayMode.Unknown;
                                // The mode is taken from the second array item, not the first.
                                if (cmd_param.Length > 1 && Enum.TryParse<DisplayMode>(cmd_param[1].ToString(), out myMode))
                                {
                                    SetMode(myMode);
                                }
                                break;

                            case DTUNE_COMMAND.WM_DTUNE_RALRALOR_MY_DISPLAY_SHOW:
                                ActivateApp();
                                break;

                            case DTUNE_COMMAND.WM_DTUNE_RALRALOR_MY_DISPLAY_ABOUT:
                                _config.ShowAboutBox();
                                break;

                            default:
                                break;
                        }

                    }
                    break;

                // All four notifications share parameter extraction; if Info is not MSG_PARAMS,
                // wparam and lparam stay 0 and are passed on as such.
                case DTuneNotification.ScanCode:
                case DTuneNotification.ScalarModeButtonDown:
                case DTuneNotification.ScalarModeChanged:
                case DTuneNotification.SelectAudio:
                    uint wparam = 0;
                    uint lparam = 0;
                    GetMsgParams(args, ref wparam, ref lparam);
                    pelbenexLog.Info("[OSD] Received {0} notification: wParam={1,8:X}, lParam={2,8:X}", args.Msg, wparam, lparam);
                    
                    OSDManager osdMgr = _config.GetPlugin("OSDManager") as OSDManager;
                    if (osdMgr == null)
                    {
                        pelbenexLog.Add("[OSD] Failed to process notification '{0}', because OSD manager is invalid.", args.Msg);
                        break;
                    }

                    if (args.Msg == DTuneNotification.ScanCode)
                    {
                        // Silent parsing keeps the OSD from popping up UI when the app cannot come
                        // to the foreground.
                        if (IsOsdSilentMode)
                        {
                            osdMgr.ParseScanCodeSilently(wparam, lparam);
                        }
                        else
                        {
                            osdMgr.ParseScanCode(wparam, lparam);
                        }
                    }
                    else if (args.Msg == DTuneNotification.ScalarModeButtonDown)
                    {
                        osdMgr.ToggleScalarMode();
                    }
                    else if (args.Msg == DTuneNotification.ScalarModeChanged)
                    {
                        osdMgr.UpdateScalarMode(wparam);
                    }
                    else if (args.Msg == DTuneNotification.SelectAudio)
                    {
                        //SelectAudio only for VespoliAudioPassThrough
                        IPlugin iVespoli = _config.GetPlugin(PluginNames.DDCPlugin.ToString());
                        // Audio pass-through needs the DDC plugin running; otherwise the request
                        // is dropped without logging.
                        if (iVespoli != null && iVespoli.Status == PluginStatus.Ready)
                        {
                            osdMgr.VespoliAudioPassThrough((int)wparam);
                        }
                    }

                    break; //end of ScanCode notification handling

                case DTuneNotification.ClearShortcut:
                    pelbenexLog.Info("Received request to clear shortcut.");
                    ClearShortcut();

                    break;

                default:
                    break; //No change needed
            }
        }

        /// <summary>
        /// Return validated wparam and lparam. Returns true if params are valid.
        /// </summary>
        bool GetMsgParams(DTuneNotificationArgs args, ref uint wparam, ref uint lparam)
        {
            if (args.Info != null && args.Info is MSG_PARAMS)
            {
                MSG_PARAMS wm_param = args.Info as MSG_PARAMS;
                wparam = wm_param.WPARAM;
                lparam = wm_param.LPARAM;
                return true;
            }

            return false;
        }

        void SetMode(DisplayMode mode)
        {
            IPelbenexData iMode = _config.GetData(PluginNames.DisplayManager.ToString(), "mode");
            if (iMode != null)
            {
                iMode.Value = mode;
            }
        }

        /// <summary>
        /// Defaults to silent whenever foreground state is unknown, so an OSD is never shown for a
        /// hidden app.
        /// </summary>
        bool IsOsdSilentMode
        {
            get
            {
                //Don't popup OSD UI if the app is not in foreground. ICC 2043.
                OperatingSystem os = Environment.OSVersion;
                if (os.IsWindowsEight())
                {
                    //For Windows 8 and above because you cannot start an app in Windows 8, not without a lot of shenanigans.
                    //Just run OSD always silently for Win8
                    return true;
                }

                UIManagerRALRALOR iUIManager = _config.GetPlugin(PluginNames.UIManager.ToString()) as UIManagerRALRALOR;
                if (iUIManager != null)
                {
                    //For Windows 7 and earlier, if the main ui is open, NI window can be activated, so we can show osd. 
                    //Otherwise, the app is somewhere hidden, and we cannot activate it to show the OSD.
                    return iUIManager.IsMainWindowClosed; //If the main ui is open, RALRALOR is on foreground, no need for silent mode
                }

                pelbenexLog.Add("Cannot deternine if OSD must run silently because UI manager is invalid. Default mode is 'silent'"); 
                return true; //Cannot determine silent mode. Defaulting to silent mode
            }
        }

        void ClearShortcut()
        {
            IPelbenexData dtEnableShortCut = _config.GetData(PluginNames.DTuneSetting.ToString(), "EnableDesktopShortcut");
            pelbenexBoolBase boolBase = dtEnableShortCut as pelbenexBoolBase;
            if (dtEnableShortCut != null && boolBase != null)
            {
                boolBase.Value = false;
            }
        }

        void ActivateApp()
        {
            // Prefers ShowMainUIEx and falls back to ShowMainUI if the former is not registered.
            IPelbenexCommand showMainUiEx = _config.GetCommand(PluginNames.UIManager.ToString(), "ShowMainUIEx");
            if (showMainUiEx == null)
            {
                showMainUiEx = _config.GetCommand(PluginNames.UIManager.ToString(), "ShowMainUI");
            }
            if (showMainUiEx != null)
            {
                showMainUiEx.Execute(null);
            }

            //If tray icon was not started (for example, due to disable _co.AutoHideToTray), activate it now.
            _config.ActivateSysTrayIcon();
        }
    }
}
