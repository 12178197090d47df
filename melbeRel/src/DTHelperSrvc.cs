/*
 * Starts, stops and talks to a helper executable that a Windows service launches in the caller's
 * session. start has DTSrvc run the helper and then subscribes MsgHandler to configuration-manager
 * notifications. stop unsubscribes and has the service run the helper again with "-exit". call
 * starts the helper if needed, sends one encoded request over a pipe whose name includes the
 * session id, and decodes the reply into the same request object. All three share _status and one
 * lock, and ConfigMgr must be set before start or stop is called.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.IO.Pipes;
using System.ServiceProcess;

using DTuneInterface;

namespace melbeRel
{
    internal class DTHelperSrvc
    {
        // static members
        private static int _status = 0;
        private static string _appPath = "";
        private static string _appName = "DTHelper.exe";
        private static IConfigurationManager _iConfig = null;
        private static object _lockDTHelper = new object();
        /// <summary>
        /// Base name of the helper's pipe; GetSessionPipeName appends the current session id to it.
        /// </summary>
        private const string _DTHelperSrvcPipe = "LanraTia_DTHelper_Service";

        public static IConfigurationManager ConfigMgr
        {
            set { _iConfig = value; }
        }
        
        /// <summary>
        /// Reads 0 until a launch request in start succeeds and 1 afterwards; stop sets it back to
        /// 0 once the service has taken the exit request.
        /// </summary>
        public static int status
        {
            get { return _status; }
        }

        public static string AppPath
        {
            get { return _appPath; }
            set { _appPath = value; }
        }

        /// <summary>
        /// cmdline is handed to the helper as its command line, and call passes an empty string.
        /// Only a caught exception makes the result false. A service that does not reach Running
        /// within 30 seconds still returns true with status left at 0, and call then ends at the
        /// pipe connect.
        /// </summary>
        public static bool start(string cmdline)
        {
            bool retValue = true;

            try
            {
                lock (_lockDTHelper)
                {
                    // in case the service is still running the app, stop it
                    if (status == 1)
                    {
                        stop();
                        // stop only writes the exit request and returns, so this pause is the only
                        // wait between the old helper's exit request and the new launch.
                        Thread.Sleep(5000);
                    }

                    DTSrvc.start();
                    // wait returns silently after 30 seconds, so the status check below decides
                    // whether a launch is attempted.
                    DTSrvc.wait(ServiceControllerStatus.Running, 30);
                    if (DTSrvc.status == ServiceControllerStatus.Running)
                    {
                        // The subscription happens only after a successful launch, so a service
                        // that fails to start, or a launch request that fails, leaves no handler
                        // attached and status 0.
                        if (DTSrvc.RunAppAsAdmin(_appPath, _appName, cmdline))
                        {
                            _iConfig.SubscribeDTuneNotification(MsgHandler);
                            _status = 1;
                        }
                    }                    
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
                retValue = false;
            }

            return retValue;
        }

        public static void stop()
        {
            lock (_lockDTHelper)
            {
                // Unsubscribing comes first, so notifications stop even when the exit request
                // cannot be delivered.
                _iConfig.UnSubscribeDTuneNotification(MsgHandler);

                // The exit request also travels through the service, so the service is started
                // even on shutdown. If it is not Running within 30 seconds, _status stays 1.
                DTSrvc.start();
                DTSrvc.wait(ServiceControllerStatus.Running, 30);
                if (DTSrvc.status == ServiceControllerStatus.Running)
                {
                    DTSrvc.RunAppAsAdmin(_appPath, _appName, "-exit");
                    _status = 0;
                }                
            }
        }

        /// <summary>
        /// Returns true only when the pipe connected and a reply was read, and req.data then holds
        /// the decoded reply. Monitor locks are reentrant for the same thread, so the nested start
        /// call, which takes the same lock, does not block.
        /// </summary>
        public static bool call(DTuneSrvcReq req)
        {
            lock (_lockDTHelper)
            {
                // if the DTHelper is not running, start it
                if (status != 1)
                {
                    if (start("") == false)
                    {
                        return false;
                    }
                    // Delay before the first connection to a freshly launched helper; Connect
                    // below then waits up to five more seconds.
                    Thread.Sleep(5000);
                }

                bool ret = false;
                DTPipePacket cmd = new DTPipePacket();
                // Encode returns null when req.data does not match req.type, and then nothing is
                // sent and the result is false.
                byte[] buff = cmd.Encode(req.type, req.data);
                
                if (buff != null)
                {
                    string pipeName = GetSessionPipeName();
                    using (NamedPipeClientStream clientPipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    {
                        try
                        {
                            // A timeout is only logged; IsConnected below decides whether anything
                            // is sent.
                            clientPipe.Connect(5000);
                        }
                        catch (Exception e)
                        {
                            pelbenexLog.Add(e);
                        }

                        if (clientPipe.IsConnected)
                        {
                            clientPipe.Write(buff, 0, buff.Length);
                            clientPipe.WaitForPipeDrain();

                            // The reply is read into the request buffer, so it must be no longer
                            // than the encoded request; a shorter one decodes as a default struct.
                            Array.Resize(ref buff, clientPipe.Read(buff, 0, buff.Length));
                            req.data = cmd.Decode(req.type, buff);

                            ret = true;
                        }
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Only two notification kinds are forwarded and others are dropped. The null checks skip
        /// events that have no subscribers.
        /// </summary>
        public static void MsgHandler(object sender, DTuneNotificationArgs args)
        {
            switch (args.Msg)
            {
                case DTuneNotification.PluginPivotReq:
                    if (PivotNotify != null)
                    {
                        PivotNotify(sender, args);
                    }
                    break;

                case DTuneNotification.OSBookmarkPivotEvent:
                    if (UACPrompted != null)
                    {
                        UACPrompted(sender, args);
                    }
                    break;

                default:                    
                    break;
            }
        }

        public static event DTuneNotified PivotNotify;
        public static event DTuneNotified UACPrompted;

        /// <summary>
        /// For example, session 1 gives "LanraTia_DTHelper_Service_1".
        /// </summary>
        private static string GetSessionPipeName()
        {
            Process p = Process.GetCurrentProcess();
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}_{1}", _DTHelperSrvcPipe, p.SessionId);
            return sb.ToString();
        }

    } // DTHelperSrvc

} // end of namespace
