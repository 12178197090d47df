/*
 * Wraps the Windows service named DTuneSrvc through a ServiceController created on first use, for
 * starting and stopping it, waiting on it and reading its status. Most requests reach the service
 * in two steps: custom control code 150 is sent first, then a fixed-layout structure is written to
 * one shared named pipe. RunAppAsAdmin uses this path to have the service launch an executable
 * with a path, file name and command line. call encodes other requests with DTPipePacket and reads
 * the reply back, except one brightness request that is a bare control code. RunAppAsAdmin and
 * call share one lock, so their control-code-and-write sequences run one at a time.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO.Pipes;
using Microsoft.Win32;
using System.ServiceProcess;
using DTuneInterface;

namespace melbeRel
{
    internal class DTSrvc
    {
        // static members
        static ServiceController _dtsrvc = null;
        /// <summary>
        /// Held by RunAppAsAdmin and call only; start, stop, wait and status do not take it.
        /// </summary>
        static object _lockDTSrvc = new object();
        /// <summary>
        /// Windows accepts custom control codes for ExecuteCommand only in the range 128 to 255, so
        /// both codes below are offsets from this base.
        /// </summary>
        const int SERVICE_CONTROL_USER = 128;

        const int SRV_CTRL_WMI_TURNOFF_BRT_BIOS = SERVICE_CONTROL_USER + 20; // 128 + 20 = 148
        const int SRV_CTRL_REQUEST_GENERIC = SERVICE_CONTROL_USER + 22; // 128 + 22 = 150
        /// <summary>
        /// Written to DT_SRVC_REQ.SrvcType. It has the same value as
        /// DTPipePacket.DTSRVC_RUN_AS_PRIVILEDGED_USER.
        /// </summary>
        const int SRV_RUN_AS_PRIVILEDGED_USER = 3; // the app runs in session 1 as the signed in user
        const string REQ_GENERIC_SRVC_PIPE = "LanraTia_REQ_GENERIC_Service";

        /// <summary>
        /// Creates the controller on the first call and returns that same object on every later
        /// one, so the result is never null.
        /// </summary>
        private static ServiceController GetDTSrvc()
        {
            if (_dtsrvc == null)
            {
                _dtsrvc = new ServiceController("DTuneSrvc");
            }
            return _dtsrvc;
        }
        
        public static void start()
        {
            ServiceController srvc = GetDTSrvc();
            if (srvc != null )
            {
                // ServiceController caches Status from its last query, so Refresh is needed to see
                // the current state.
                srvc.Refresh();
                // Skipping Running and StartPending avoids calling Start on a service that is
                // already up or coming up. Start returns without waiting; wait does the waiting.
                if (srvc.Status != ServiceControllerStatus.Running && srvc.Status != ServiceControllerStatus.StartPending)
                {
                    srvc.Start();
                } 
            }
        }
        public static void stop()
        {
            ServiceController srvc = GetDTSrvc();
            if (srvc != null)
            {
                srvc.Refresh();
                // Same pattern as start: Stop is issued only when the service is neither stopped
                // nor stopping, and nothing waits here.
                if (srvc.Status != ServiceControllerStatus.Stopped && srvc.Status != ServiceControllerStatus.StopPending)
                {
                    srvc.Stop();
                } 
            }     
        }

        /// <summary>
        /// Returns at once if the status already matches. Otherwise it blocks for up to seconds,
        /// and a timeout or any other exception is only logged, so callers must read status again
        /// afterwards.
        /// </summary>
        public static void wait(ServiceControllerStatus desiredStatus, int seconds)
        {
            try
            {
                ServiceController srvc = GetDTSrvc();
                if (srvc != null)
                {
                    if (status != desiredStatus)
                    {
                        // TimeSpan(days, hours, minutes, seconds): an argument of 30 gives a
                        // 30-second limit.
                        TimeSpan ts = new TimeSpan(0, 0, 0, seconds);
                        srvc.WaitForStatus(desiredStatus, ts);
                    }
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        /// <summary>
        /// Each read refreshes the controller, so every access queries the service again.
        /// </summary>
        public static ServiceControllerStatus status
        {
            get
            {
                ServiceController srvc = GetDTSrvc();
                if (srvc != null)
                {
                    srvc.Refresh();
                    return srvc.Status;
                }
                else
                {
                    throw new DTException("[DTune] Failed to load DTSrvc", null);
                }

            }
        }        

        /// <summary>
        /// A failed control code is only logged inside SendServiceRequest, so the pipe write is
        /// still tried. The result is false on a connect failure or any exception. It is true once
        /// the structure is written, which does not mean the app has started.
        /// </summary>
        public static bool RunAppAsAdmin(string appPath, string appName, string appCmdline)
        {
            bool ret = false;
            try
            {
                lock (_lockDTSrvc)
                {
                    SendServiceRequest();
                    ret = ServiceRunAsAdmin(appPath, appName, appCmdline);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ret;
        }

        public static bool call(DTuneSrvcReq req)
        {
            bool ret = false;

            try
            {
                lock (_lockDTSrvc)
                {
                    // This request is a control code alone. There is no pipe traffic or reply, and
                    // req.data is left unchanged.
                    if (req.type == DTuneSrvcType.TurnOffBIOSBrightnessHandling)
                    {
                        try
                        {
                            ServiceController srvc = GetDTSrvc();
                            srvc.ExecuteCommand(SRV_CTRL_WMI_TURNOFF_BRT_BIOS);
                            ret = true;
                        }
                        catch (Exception e)
                        {
                            pelbenexLog.Add("Failed to communicate with DTSRVC. Exception={0}", e.Message);
                        }

                        return ret;
                    }

                    // As in RunAppAsAdmin, the control code goes first and its failure is only
                    // logged.
                    SendServiceRequest();

                    DTPipePacket cmd = new DTPipePacket();
                    byte[] buff = cmd.Encode(req.type, req.data);
                    if (buff != null)
                    {
                        // Unlike DTHelperSrvc.call, this pipe name has no session suffix, so every
                        // session connects to the same endpoint.
                        using (NamedPipeClientStream clientPipe = new NamedPipeClientStream(".", REQ_GENERIC_SRVC_PIPE, PipeDirection.InOut))
                        {
                            try
                            {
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

                                // The reply overwrites the request buffer, so a reply longer than
                                // the request is cut off; a shorter one decodes as a default struct.
                                Array.Resize(ref buff, clientPipe.Read(buff, 0, buff.Length));
                                req.data = cmd.Decode(req.type, buff);

                                ret = true;
                            }
                        }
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
        /// Logs and swallows every failure, so callers cannot tell whether the service received the
        /// code.
        /// </summary>
        private static void SendServiceRequest()
        {
            try
            {
                ServiceController srvc = GetDTSrvc();
                srvc.ExecuteCommand(SRV_CTRL_REQUEST_GENERIC);
            }
            catch (Exception e)
            {
                pelbenexLog.Add("Failed to communicate with DTSRVC. Exception={0}", e.Message);
            }
        }

        /// <summary>
        /// Writes a DT_SRVC_REQ and does not wait for a reply. It returns true once the request is
        /// written.
        /// </summary>
        private static bool ServiceRunAsAdmin(string appPath, string appName, string appCmdline)
        {
            using (NamedPipeClientStream clientPipe = new NamedPipeClientStream(".", REQ_GENERIC_SRVC_PIPE, PipeDirection.InOut))
            {
                try
                {
                    clientPipe.Connect(5000);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }

                if (clientPipe.IsConnected)
                {
                    int size = Marshal.SizeOf(typeof(SrvcHelper.DT_SRVC_REQ));
                    IntPtr pSrvcReq = Marshal.AllocHGlobal(size);
                    // Reading a structure back from unmanaged memory gives the by-value arrays in
                    // RUN_APP_INFO_EX their declared lengths of 300, 100 and 100 bytes.
                    // MarshalAsAnsi then writes into those arrays.
                    SrvcHelper.DT_SRVC_REQ req = (SrvcHelper.DT_SRVC_REQ)Marshal.PtrToStructure(pSrvcReq, typeof(SrvcHelper.DT_SRVC_REQ));
                    Marshal.FreeHGlobal(pSrvcReq);

                    // The marshaled size is 12 bytes of header plus 500 bytes of string buffers,
                    // 512 in all with Pack = 1.
                    req.cbSize = (UInt32)size;
                    req.SrvcType = SRV_RUN_AS_PRIVILEDGED_USER;
                    // Each length passed here matches the SizeConst of the target field.
                    SrvcHelper.MarshalAsAnsi(ref req.RunAppInfoEx.szAppFileName, 100, appName);
                    SrvcHelper.MarshalAsAnsi(ref req.RunAppInfoEx.szAppFilePath, 300, appPath);
                    SrvcHelper.MarshalAsAnsi(ref req.RunAppInfoEx.szCmdLineParam, 100, appCmdline);
                    int len = SrvcHelper.SizeOf(req);
                    byte[] buff = SrvcHelper.CopyStructure(req);

                    // len equals buff.Length, since both come from the marshaled size of the same
                    // structure.
                    clientPipe.Write(buff, 0, len);
                    clientPipe.WaitForPipeDrain();
                    return true;
                }
            }

            return false;
        }

        class SrvcHelper
        {

            /// <summary>
            /// Marshals as a 4-byte count followed by 101 four-byte levels, 408 bytes in all.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct BRIGHTNESS_LEVELS
            {
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 count;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 101, ArraySubType = UnmanagedType.I4)]
                public Int32[] levels;
            }

            /// <summary>
            /// Pack = 1 keeps the three header fields and the nested string buffers contiguous with
            /// no padding.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct DT_SRVC_REQ
            {
                // the count of data that needs to be transferred.
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 cbSize;

                // service type. this maps to DT_ServiceType
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 SrvcType;

                // the service result. only used for requests.
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 result;

                /// <summary>
                /// The nested struct is laid out inline directly after the three 4-byte header
                /// fields, starting at byte 12.
                /// </summary>
                [MarshalAs(UnmanagedType.Struct)]
                public RUN_APP_INFO_EX RunAppInfoEx;
            }

            /// <summary>
            /// Marshals as 4 + 50 = 54 bytes of raw single-byte characters.
            /// </summary>
            public struct RUN_APP_INFO
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
                public Byte[] szManuID;        // pnpid manufaturer

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50, ArraySubType = UnmanagedType.U1)]
                public Byte[] szAppFileName;      // [out] full path app file name, bookmark event only
            }

            public struct RUN_APP_INFO_EX
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 300, ArraySubType = UnmanagedType.U1)]
                public Byte[] szAppFilePath;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
                public Byte[] szAppFileName;      // [out] full path app file name, bookmark event only.

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
                public Byte[] szCmdLineParam;
            }

            /// <summary>
            /// Marshal.SizeOf on a boxed struct gives its unmanaged marshaled size, 512 for
            /// DT_SRVC_REQ, not its managed size.
            /// </summary>
            public static int SizeOf(object structure)
            {
                return Marshal.SizeOf(structure);
            }

            /// <summary>
            /// The first achar_len bytes are cleared before copying, so shorter text is
            /// zero-terminated. Text of exactly achar_len bytes gets no terminator. The text is
            /// encoded in the system's ANSI code page.
            /// </summary>
            public static void MarshalAsAnsi(ref Byte[] dest, int achar_len, string str)
            {
                Byte[] zeroBuff = new Byte[achar_len];
                // Clears by copying from a fresh zero array. Only the first achar_len bytes are
                // touched, so dest must already be at least that long.
                Buffer.BlockCopy(zeroBuff, 0, dest, 0, zeroBuff.Length);
                System.Text.Encoding.Default.GetBytes(str).CopyTo(dest, 0);
            }

            /// <summary>
            /// Going through unmanaged memory makes the bytes follow the marshaled layout, with
            /// packing and inline by-value arrays. fDeleteOld is false because the freshly
            /// allocated block holds nothing to free.
            /// </summary>
            public static byte[] CopyStructure(object structure)
            {
                int size = Marshal.SizeOf(structure);
                IntPtr buffer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(structure, buffer, false);
                byte[] ret = new byte[size];
                Marshal.Copy(buffer, ret, 0, size);
                Marshal.FreeHGlobal(buffer);

                return ret;
            }
        }
    } // DTSrvc
}
