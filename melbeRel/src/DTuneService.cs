/*
 * Sends requests to two helper services: DTHelperSrvc, which Init configures, and DTSrvc, which is
 * started on demand or called as is. Each call builds a DTuneSrvcReq with a type and a marshalled
 * struct in data and passes it to call. On success, the reply struct is read back from
 * request.data, and its result field being nonzero becomes true. Init must run first: most methods
 * return false, or do nothing, until _initialized is set. TurnOffBiosBrightnessHandling and
 * RunAsAdmin skip that check. Exceptions are logged and reported as false. The main window handle
 * from Init is placed in UAC and pivot requests.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using DTuneInterface;
using telviVia;
using telviVia.VM;


namespace melbeRel
{
    public class DTuneService
    {
        #region class members
        /// <summary>
        /// Public static, so the config manager passed to Init stays reachable after Init returns.
        /// </summary>
        public static IConfigurationManager _iConfig = null;
        /// <summary>
        /// Set only as the last step of Init, so if anything earlier in Init throws it stays false
        /// and the gated methods keep returning false.
        /// </summary>
        public static Boolean _initialized = false;
        /// <summary>
        /// Zero until Init runs; it is copied into the hDTuneWnd field of TrackUAC and PivotStart
        /// requests.
        /// </summary>
        static IntPtr _hMainWindow = IntPtr.Zero;
        #endregion


        #region init
        //------------------------------------------------------
        public static void Init(IConfigurationManager iConfig, IPelbenexApp iApp)
        {
            // QueryAppInfo returns an object, so the unboxing cast throws InvalidCastException
            // unless the app hands back a boxed IntPtr.
            _hMainWindow = (IntPtr)iApp.QueryAppInfo(AppInfo.WINDOW_HANDLE);
            _iConfig = iConfig;
            // The helper receives the config manager before its AppPath is set.
            DTHelperSrvc.ConfigMgr = iConfig;

            // The registry key name depends on the product, and the helper's library path is the
            // CommonFilesPath value read there with \Libs appended.
            String name = telviVia.Reg.GetDTuneKeyName(Reg.REG_KEY.DTUNE_CONFIG_KEY, iConfig.Product.ToString(), 0u);
            String path = telviVia.Reg.GetValue(name, "CommonFilesPath", "") + "\\Libs";
            DTHelperSrvc.AppPath = path;
            _initialized = true;
        }

        public static void Stop()
        {
            // Only the helper is stopped; DTSrvc, started by other methods here, is left alone.
            if (_initialized)
            {
                DTHelperSrvc.stop();
            }
        }

        //------------------------------------------------------
        public static bool TrackUAC()
        {
            if (!_initialized) return false;
            bool ok = false;
            TrackUACInfo info = new TrackUACInfo();

            try
            {
                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.UAC_Track;

                // The window handle and message id tell the service where to send UAC
                // notifications.
                info.hDTuneWnd = (ulong)_hMainWindow;
                info.uiDTuneMsg = (uint)DTUNE_MSG.DTWM_UAC_NOTIFICATION;

                request.data = info;
                // call returns whether the exchange worked, and the reply replaces request.data. A
                // reply of another type makes the cast throw, which is logged, and the method
                // returns false.
                if (DTHelperSrvc.call(request))
                {
                    info = (TrackUACInfo)request.data;
                    // Any nonzero result counts as success.
                    ok = info.result == 0 ? false : true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        //------------------------------------------------------
        public static bool enableTouchScreen(bool bEnable)
        {
            if (!_initialized) return false;
            bool ok = false;

            try
            {
                // The request type is given both to the constructor and to the next line.
                DTuneSrvcReq request = new DTuneSrvcReq(DTuneSrvcType.TouchScreen_OnOff);
                request.type = DTuneSrvcType.TouchScreen_OnOff;
                MARSHAL_DWORD dval = new MARSHAL_DWORD();
                dval.value = (uint)(bEnable ? 1 : 0);

                // SrvcType selects the helper pipe packet carried alongside the 1 or 0 value.
                dval.SrvcType = DTPipePacket.DTHELPER_TOUCHSCREEN_ONOFF;
                request.data = dval;
                if (DTHelperSrvc.call(request))
                {
                    MARSHAL_DWORD ret = (MARSHAL_DWORD)request.data;
                    ok = ret.result == 0 ? false : true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        //------------------------------------------------------
        public static Boolean TurnOffBiosBrightnessHandling()
        {
            bool ok = false;

            // Starts DTSrvc and waits up to 30 for Running (unit set by wait). If the service is
            // not running afterwards, nothing is sent and false is returned. There is no try
            // block, so exceptions from start, wait or call reach the caller.
            DTSrvc.start();
            DTSrvc.wait(ServiceControllerStatus.Running, 30);
            if (DTSrvc.status == ServiceControllerStatus.Running)
            {
                DTuneSrvcReq request = new DTuneSrvcReq(DTuneSrvcType.TurnOffBIOSBrightnessHandling);
                // Success here is call's return value alone; no reply struct is read.
                ok = DTSrvc.call(request);
            }
            return ok;
        }

        //------------------------------------------------------
        static Boolean CopyToStructure(byte[] buff, ref object data)
        {
            // Copies the bytes to unmanaged memory and marshals them back as a fresh instance of
            // data's runtime type, replacing data through ref. data must be non-null because its
            // type comes from GetType. On an exception the call logs it, returns false and leaves
            // data as it was.
            bool ok = false;

            try
            {
                IntPtr p = Marshal.AllocHGlobal(buff.Length);
                Marshal.Copy(buff, 0, p, buff.Length);
                data = Marshal.PtrToStructure(p, data.GetType());
                Marshal.FreeHGlobal(p);
                ok = true;
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        //------------------------------------------------------
        public static bool RunAsAdmin(String path, String name, String cmd)
        {
            bool ok = false;

            // Same start-and-wait step as TurnOffBiosBrightnessHandling, with no _initialized
            // check, so it can run before Init.
            DTSrvc.start();
            DTSrvc.wait(ServiceControllerStatus.Running, 30);
            if (DTSrvc.status == ServiceControllerStatus.Running)
            {
                try
                {
                    DTuneSrvcReq request = new DTuneSrvcReq(DTuneSrvcType.Run_As_Admin);
                    RUN_APP_INFO_EX_REQ info = new RUN_APP_INFO_EX_REQ();
                    // The buffer is sized to the marshalled RUN_APP_INFO_EX, and the strings are
                    // placed at fixed offsets: path at 0, name at 300, cmd at 400. Each string is
                    // encoded in the system's ANSI code page. A string longer than its slot
                    // overruns the next field or throws. For example, a 301-character path
                    // overwrites the first byte of name.
                    byte[] buffer = new byte[Marshal.SizeOf(info.appInfoEx)];
                    System.Text.Encoding.Default.GetBytes(path, 0, path.Length, buffer, 0);
                    System.Text.Encoding.Default.GetBytes(name, 0, name.Length, buffer, 300);
                    System.Text.Encoding.Default.GetBytes(cmd, 0, cmd.Length, buffer, 400);
                    // The struct is boxed so CopyToStructure can swap it through ref, then unboxed
                    // back into the request. If the copy fails, obj still holds the original
                    // struct, and that is what is sent.
                    object obj = info.appInfoEx;
                    CopyToStructure(buffer, ref obj);
                    info.appInfoEx = (RUN_APP_INFO_EX)obj;

                    request.data = info;
                    ok = DTSrvc.call(request);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
            return ok;
        }

        //------------------------------------------------------
        public static Boolean WMIIsBrightnessSupported()
        {
            if (!_initialized) return false;
            bool ok = false;

            try
            {
                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.WMI_Brightness_Supported;
                // DTSrvc is called here without the start-and-wait step, so this relies on the
                // service already running.
                request.data = new MARSHAL_DWORD();

                if (DTSrvc.call(request))
                {
                    MARSHAL_DWORD ret = (MARSHAL_DWORD)request.data;
                    // Support is judged from value, not result, unlike the other calls here.
                    ok = ret.value != 0;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        //------------------------------------------------------
        public static bool WMISetBrightness(UInt32 value)
        {
            if (!_initialized) return false;
            bool res = false;

            try
            {
                var val = new MARSHAL_DWORD();
                val.value = value;

                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.WMI_Brightness_Set;
                request.data = val;
                if (DTSrvc.call(request))
                {
                    val = (MARSHAL_DWORD)request.data;
                    // Success comes from result; the value echoed back is ignored.
                    res = val.result != 0;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return res;
        }

        //------------------------------------------------------
        public static Boolean WMIGetBrightness(out UInt32 current)
        {
            // The out value is set before any check, so every failure path yields 0.
            current = 0;

            if (!_initialized)
                return false;

            bool res = false;

            try
            {
                MARSHAL_DWORD val = new MARSHAL_DWORD();

                val.value = 0;

                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.WMI_Brightness_Get;
                request.data = val;
                if (DTSrvc.call(request))
                {
                    MARSHAL_DWORD value = (MARSHAL_DWORD)request.data;
                    // current is copied from the reply even when result is zero, so a value can
                    // come back with false.
                    current = value.value;
                    res = value.result != 0;
                }
            }
            catch (System.Exception e)
            {
                pelbenexLog.Add(e);
            }

            return res;
        }

        //------------------------------------------------------
        public static Boolean WMIGetBrightnessLevels(out object levels)
        {
            // Stays null on every failure path except the one where the conversion below
            // completes.
            levels = null;
            if (!_initialized) return false;
            bool ok = false;

            try
            {
                WMI_BRIGHTNESS_LEVELS info = new WMI_BRIGHTNESS_LEVELS();

                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.WMI_Brightness_Levels;
                request.data = info;

                if (DTSrvc.call(request))
                {
                    info = (WMI_BRIGHTNESS_LEVELS)request.data;
                    // Copies count entries into a byte array. Convert.ChangeType throws
                    // OverflowException for an entry outside 0–255, and that exception is logged.
                    // For example, count 3 with levels 10, 50, 100 gives bytes {10, 50, 100}.
                    // levels is assigned before ok, so it can be non-null while the method returns
                    // false.
                    byte[] l = new byte[info.count];
                    for (int i = 0; i < info.count; i++)
                        l[i] = (byte)Convert.ChangeType(info.levels[i], typeof(byte));

                    levels = l;
                    ok = info.result != 0;
                }
            }
            catch (System.Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }


        // handle Pivot - turn on/off SDT notifications
        //------------------------------------------------------
        public static bool PivotStart(ref HP_ORIENTATION orient)
        {
            // orient is by ref, so the caller's struct gets the window handle and message id
            // written into it even when the call fails. The reply goes into ret, not back into
            // orient.
            if (!_initialized) return false;
            bool ok = false;

            try
            {
                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.Pivot_HPOrientation_start;
                orient.hDTuneWnd = (ulong)_hMainWindow;
                // This message id is what the service posts back to _hMainWindow for rotation
                // events.
                orient.uiDTuneMsg = (uint)DTUNE_MSG.DTWM_PIVOT_NOTIFICATION;
                request.data = orient;
                if (DTHelperSrvc.call(request))
                {
                    HP_ORIENTATION ret = (HP_ORIENTATION)request.data;
                    ok = ret.result == 0 ? false : true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        //------------------------------------------------------
        public static bool PivotStop()
        {
            if (!_initialized) return false;
            bool ok = false;

            try
            {
                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.Pivot_HPOrientation_stop;
                // An empty HP_ORIENTATION is sent only as the container for the reply's result.
                request.data = new HP_ORIENTATION();
                if (DTHelperSrvc.call(request))
                {
                    HP_ORIENTATION ret = (HP_ORIENTATION)request.data;
                    ok = ret.result == 0 ? false : true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        //------------------------------------------------------
        public static bool PivotGetInfo(out uint orients, out uint currOrient)
        {
            orients = 0;
            currOrient = 0;

            if (!_initialized) return false;
            bool ok = false;

            try
            {
                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.Pivot_HPOrientation_info;
                request.data = new HP_ORIENTATION();
                if (DTHelperSrvc.call(request))
                {
                    HP_ORIENTATION ret = (HP_ORIENTATION)request.data;
                    // Both orientation values are passed through unchanged, and they are filled
                    // even when result is zero.
                    orients = ret.orientations;
                    currOrient = ret.currentOrientation;
                    ok = ret.result == 0 ? false : true;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return ok;
        }

        #region Events
        /// <summary>
        /// The add and remove accessors forward straight to DTHelperSrvc and keep no list here.
        /// Subscribing does not depend on Init.
        /// </summary>
        public static event DTuneNotified UACPrompted
        {
            add
            {
                DTHelperSrvc.UACPrompted += value;
            }
            remove
            {
                DTHelperSrvc.UACPrompted -= value;
            }
        }

        public static event DTuneNotified PivotNotify
        {
            add
            {
                DTHelperSrvc.PivotNotify += value;
            }
            remove
            {
                DTHelperSrvc.PivotNotify -= value;
            }
        }
        #endregion


        //------------------------------------------------------
        /// <summary>
        /// Syncs the display mode between the administrator and the user account.
        /// Equivalent of the SDTSRVC_type.TYPE_PSYNCMODE in the JNI.
        /// </summary>
        /// <param name="value">Display mode to set.</param>
        public static void SyncDisplayModeBetweenAccounts(uint value)
        {
            // Before Init this returns silently, and no result is reported either way.
            if (!_initialized) { return; }
            try
            {
                DTuneSrvcReq request = new DTuneSrvcReq();
                request.type = DTuneSrvcType.SyncDisplayMode;

                MARSHAL_DWORD marshal = new MARSHAL_DWORD();
                marshal.value = value;
                request.data = marshal;

                // Fire and forget: the result of the service call is not used.
                DTSrvc.call(request); 
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }
        #endregion
    }
}
