/*
 * Holds a request's type and payload and converts payloads to and from the byte layout sent over
 * named pipes. Encode picks the command code for the DTuneSrvcType, sets cbSize, SrvcType and
 * result on a copy of the matching struct, and marshals that copy. Decode creates an empty struct
 * of the type expected for the request and fills it from the reply bytes. DTHelperSrvc.call and
 * DTSrvc.call both use a DTPipePacket this way and store Decode's result back in
 * DTuneSrvcReq.data.
 */
using System;
using System.Runtime.InteropServices;

using DTuneInterface;

namespace melbeRel
{
    /// <summary>
    /// data holds a boxed struct whose runtime type must match what Encode expects for type. After
    /// a successful call it is replaced by the decoded reply.
    /// </summary>
    internal class DTuneSrvcReq
    {
        public DTuneSrvcType type;
        public bool result;
        public object data;

        public DTuneSrvcReq() { }
        public DTuneSrvcReq(DTuneSrvcType t)
        {
            type = t;
        }
    }    

    internal class DTPipePacket
    {
        public const UInt32 DTSRVC_REQUEST_UI_ACCESS = 1;
        public const UInt32 DTSRVC_SET_HPO_DEFAULT_BRIGHTNESS = 2;
        public const UInt32 DTSRVC_RUN_AS_PRIVILEDGED_USER = 3;
        public const UInt32 DTSRVC_RESET_FILE_PERMISSION = 4;
        public const UInt32 DTSRVC_RUN_AS_USER = 5;
        public const UInt32 DTSRVC_WMI_IS_BRIGHTNESS_SUPPORTED = 6;
        public const UInt32 DTSRVC_WMI_GET_BRIGHTNESS = 7;
        public const UInt32 DTSRVC_WMI_GET_BRIGHTNESS_LEVELS = 8;
        public const UInt32 DTSRVC_WMI_SET_BRIGHTNESS = 9;
        public const UInt32 DTSRVC_SYNC_DISPLAY_MODE = 11;

        /// <summary>
        /// Helper command codes: 106, 107 and 108 are offsets from this base, while 111 to 114 are
        /// written as literals.
        /// </summary>
        private const UInt32 DTHELPER_CMD = 100;
        public const UInt32 DTHELPER_HP_ORIENTATION = DTHELPER_CMD + 6;  // 106
        public const UInt32 DTHELPER_TRACK_UAC = DTHELPER_CMD + 7; // 107
        public const UInt32 DTHELPER_TOUCHSCREEN_ONOFF = DTHELPER_CMD + 8; // 108
        public const UInt32 DTHELPER_WMI_IS_BRIGHTNESS_SUPPORTED = 111;
        public const UInt32 DTHELPER_WMI_GET_BRIGHTNESS = 112;
        public const UInt32 DTHELPER_WMI_GET_BRIGHTNESS_LEVELS = 113;
        public const UInt32 DTHELPER_WMI_SET_BRIGHTNESS = 114;

        /// <summary>
        /// Values written to HP_ORIENTATION.pivotReq that pick the start, stop or info form of the
        /// same command.
        /// </summary>
        public const UInt32 Pivot_Start = 1;
        public const UInt32 Pivot_Stop = 2;
        public const UInt32 Pivot_GetInfo = 3;
         
        /// <summary>
        /// If marshaling throws once the size is known, the failure is only logged and a
        /// zero-filled buffer of the full size is returned.
        /// </summary>
        private byte[] CopyFromStructure(object structure)
        {
            int length = Marshal.SizeOf(structure);
            byte[] buff = new byte[length];
            try
            {
                IntPtr buffer = Marshal.AllocHGlobal(length);
                Marshal.StructureToPtr(structure, buffer, false);
                Marshal.Copy(buffer, buff, 0, length);
                Marshal.FreeHGlobal(buffer);                
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return buff;
        }

        /// <summary>
        /// data must already hold a boxed instance, so that its runtime type can be read. On
        /// success data is replaced by a new boxed struct read from the buffer. Extra bytes are
        /// ignored; for example, a 20-byte buffer read into a 16-byte struct uses the first 16
        /// bytes. Returns false when the buffer is too short or marshaling throws.
        /// </summary>
        private bool CopyToStructure(byte[] buff, ref object data)
        {
            bool ret = false;
            try
            {
                // A buffer shorter than the struct leaves data as it was.
                if (buff.Length < Marshal.SizeOf(data.GetType()))
                    return ret;

                IntPtr buffer = Marshal.AllocHGlobal(buff.Length);
                Marshal.Copy(buff, 0, buffer, buff.Length);
                data = Marshal.PtrToStructure(buffer, data.GetType());
                Marshal.FreeHGlobal(buffer);
                ret = true;
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return ret;
        }

        /// <summary>
        /// Returns null when data's runtime type is not the one expected for req. A null data makes
        /// GetType throw, which is logged, and null is returned too. Because data is a boxed
        /// struct, each cast makes a copy, so the caller's object keeps its original header fields.
        /// </summary>
        public byte[] Encode(DTuneSrvcType req, object data)
        {
            byte[] buff = null;

            try
            {
                switch (req)
                {
                    // The three pivot cases differ only in pivotReq: 1 for start, 2 for stop and 3
                    // for info.
                    case DTuneSrvcType.Pivot_HPOrientation_start:
                        if (data.GetType() == typeof(HP_ORIENTATION))
                        {
                            HP_ORIENTATION io = (HP_ORIENTATION)data;
                            // cbSize is the marshaled byte count, the same length
                            // CopyFromStructure produces.
                            io.cbSize = Marshal.SizeOf(io);
                            io.SrvcType = DTHELPER_HP_ORIENTATION;
                            io.result = 0;
                            io.pivotReq = Pivot_Start;
                            buff = CopyFromStructure(io);
                        }
                        break;

                    case DTuneSrvcType.Pivot_HPOrientation_stop:
                        if (data.GetType() == typeof(HP_ORIENTATION))
                        {
                            HP_ORIENTATION io = (HP_ORIENTATION)data;
                            io.cbSize = Marshal.SizeOf(io);
                            io.SrvcType = DTHELPER_HP_ORIENTATION;
                            io.result = 0;
                            io.pivotReq = Pivot_Stop;
                            buff = CopyFromStructure(io);
                        }
                        break;

                    case DTuneSrvcType.Pivot_HPOrientation_info:
                        if (data.GetType() == typeof(HP_ORIENTATION))
                        {
                            HP_ORIENTATION io = (HP_ORIENTATION)data;
                            io.cbSize = Marshal.SizeOf(io);
                            io.SrvcType = DTHELPER_HP_ORIENTATION;
                            io.result = 0;
                            io.pivotReq = Pivot_GetInfo;
                            buff = CopyFromStructure(io);
                        }
                        break;

                    case DTuneSrvcType.WMI_Brightness_Get:
                        if (data.GetType() == typeof(MARSHAL_DWORD))
                        {
                            MARSHAL_DWORD md = (MARSHAL_DWORD)data;
                            md.cbSize = Marshal.SizeOf(md);
                            md.SrvcType = DTSRVC_WMI_GET_BRIGHTNESS;
                            md.result = 0;
                            buff = CopyFromStructure(md);
                        }
                        break;
                        
                    case DTuneSrvcType.WMI_Brightness_Set:
                        if (data.GetType() == typeof(MARSHAL_DWORD))
                        {
                            MARSHAL_DWORD md = (MARSHAL_DWORD)data;
                            md.cbSize = Marshal.SizeOf(md);
                            md.SrvcType = DTSRVC_WMI_SET_BRIGHTNESS;
                            md.result = 0;
                            buff = CopyFromStructure(md);
                        }
                        break;

                    case DTuneSrvcType.WMI_Brightness_Supported:
                        if (data.GetType() == typeof(MARSHAL_DWORD))
                        {
                            MARSHAL_DWORD md = (MARSHAL_DWORD)data;
                            md.cbSize = Marshal.SizeOf(md);
                            md.SrvcType = DTSRVC_WMI_IS_BRIGHTNESS_SUPPORTED;
                            md.result = 0;
                            // Unlike Get and Set, the Supported query also clears value before
                            // sending.
                            md.value = 0;
                            buff = CopyFromStructure(md);
                        }
                        break;

                     case DTuneSrvcType.WMI_Brightness_Levels:
                        if (data.GetType() == typeof(WMI_BRIGHTNESS_LEVELS))
                        {
                            WMI_BRIGHTNESS_LEVELS bl = (WMI_BRIGHTNESS_LEVELS)data;
                            bl.cbSize = Marshal.SizeOf(bl);
                            bl.SrvcType = DTSRVC_WMI_GET_BRIGHTNESS_LEVELS;
                            bl.result = 0;
                            buff = CopyFromStructure(bl);
                        }
                        break;

                     case DTuneSrvcType.UAC_Track:
                        if (data.GetType() == typeof(TrackUACInfo))
                        {
                            TrackUACInfo uac = (TrackUACInfo)data;
                            uac.cbSize = Marshal.SizeOf(uac);
                            uac.SrvcType = DTHELPER_TRACK_UAC;
                            uac.result = 0;
                            buff = CopyFromStructure(uac);
                        }
                         break;

                    case DTuneSrvcType.Run_As_Admin:
                        if (data.GetType() == typeof(RUN_APP_INFO_EX_REQ))
                        {
                            RUN_APP_INFO_EX_REQ appReq = (RUN_APP_INFO_EX_REQ)data;
                            appReq.cbSize = Marshal.SizeOf(appReq);
                            appReq.SrvcType = DTSRVC_RUN_AS_PRIVILEDGED_USER;
                            appReq.result = 0;
                            buff = CopyFromStructure(appReq);
                        }
                        break;

                    // Unlike the cases above, result keeps whatever value the caller set.
                    case DTuneSrvcType.SyncDisplayMode:
                        if (data.GetType() == typeof(MARSHAL_DWORD))
                        {
                            MARSHAL_DWORD md = (MARSHAL_DWORD)data;
                            md.cbSize = Marshal.SizeOf(md);
                            md.SrvcType = DTSRVC_SYNC_DISPLAY_MODE;
                            buff = CopyFromStructure(md);
                        }
                        break;

                    // Any other request type is sent with only cbSize updated, so SrvcType and
                    // result go out as the caller set them. A payload that is not a MARSHAL_DWORD
                    // gives null.
                    default:
                        if (data.GetType() == typeof(MARSHAL_DWORD))
                        {
                            MARSHAL_DWORD md = (MARSHAL_DWORD)data;
                            md.cbSize = Marshal.SizeOf(md);                            
                            buff = CopyFromStructure(md);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return buff;
        }

        /// <summary>
        /// The struct type is chosen by req alone, so the reply must have the same layout as the
        /// request. Every branch, including default, assigns a new struct, so the result is never
        /// null.
        /// </summary>
        public object Decode(DTuneSrvcType req, byte[] buff)
        {
            object data = null;

            switch (req)
            {
                case DTuneSrvcType.Pivot_HPOrientation_start:
                case DTuneSrvcType.Pivot_HPOrientation_stop:
                case DTuneSrvcType.Pivot_HPOrientation_info:
                    {
                        data = new HP_ORIENTATION();
                        CopyToStructure(buff, ref data);
                        break;
                    }
                case DTuneSrvcType.WMI_Brightness_Get:
                case DTuneSrvcType.WMI_Brightness_Set:
                case DTuneSrvcType.WMI_Brightness_Supported:
                    {
                        data = new MARSHAL_DWORD();
                        CopyToStructure(buff, ref data);
                        break;
                    }
                case DTuneSrvcType.WMI_Brightness_Levels:
                    {
                        data = new WMI_BRIGHTNESS_LEVELS();
                        CopyToStructure(buff, ref data);
                        break;
                    }
                case DTuneSrvcType.UAC_Track:
                    {
                        data = new TrackUACInfo();
                        CopyToStructure(buff, ref data);
                        break;
                    }
                case DTuneSrvcType.Run_As_Admin:
                    {
                        data = new RUN_APP_INFO_EX_REQ();
                        CopyToStructure(buff, ref data);
                        break;
                    }
                default:
                    {
                        data = new MARSHAL_DWORD();
                        CopyToStructure(buff, ref data);
                        break;
                    }
            }

            return data;
        }
    }
}
