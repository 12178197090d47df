/*
 * Enumerates display adapters and their monitors through the Win32 display-device calls and wraps
 * each kept monitor in a DisplayDevInfo. Each DisplayDevInfo, when built, reads its current mode
 * for position and size, finds its EDID through a registry Driver match, parses it with the EDID
 * class, records adapter name and driver date, and collects the orientations the mode list offers.
 * Later calls compare the EDID's preferred timing with the stored size and change resolution or
 * orientation through ChangeDisplaySettingsEx, storing the change in the registry. Static helpers
 * also report the DPI scale and get or set per-display gamma ramps.
 */
using System;
using System.Collections.Generic;
using DTuneInterface;

namespace telviVia
{
  /// <summary>
  /// Holds one monitor as seen through its adapter: the adapter's device name is used for every
  /// settings call, while the monitor's DeviceID locates the EDID.
  /// </summary>
  public class DisplayDevInfo : DTuneInterface.Displays.IDisplayInfo
  {
    private string m_sName;
    private string m_sDevID;
    /// <summary>
    /// Holds the DeviceID passed to Init, which GetDisplayDeviceEdidKey splits into registry key
    /// parts.
    /// </summary>
    private string m_DevRegKey;
    /// <summary>
    /// StateFlags of the device, tested by IsPrimary, IsAttachedToDektop and the clone filtering in
    /// Displays.EnumDisplayDevices.
    /// </summary>
    private uint m_nflag;
    private uint m_nDevIndex;
    private uint m_nMonIndex;
    private string m_sSerNum;
    private string m_sManufacturer;
    private string m_sPnpID;
    private string m_sDescription;
    private EDID m_Edid;
    private bool m_isClone;
    private bool _isUsingGenericVideoDriver;
    private readonly VideoAdapterInfo _adapterInfo;
    /// <summary>
    /// Bit set of offered rotations: 1 default, 2 for 90, 4 for 180, 8 for 270 degrees.
    /// </summary>
    private uint _Orientations;

    /// <summary>
    /// Fields stay at their defaults until Init and InitEdid are called; the adapter properties
    /// return empty strings because _adapterInfo is null.
    /// </summary>
    public DisplayDevInfo()
    {
        _adapterInfo = null;
    }

    internal DisplayDevInfo(string devName, string devId, uint devIndex, uint monIndex,
        VideoAdapterInfo AdapterInfo, bool IsUsingGenericVideoDriver, ref Win32.DISPLAY_DEVICE DispDevice) 
    {
        Win32.DEVMODE dispSetting = new Win32.DEVMODE();
        // dmSize must hold the structure's size before EnumDisplaySettings will fill it.
        dispSetting.dmSize = Convert.ToInt16(System.Runtime.InteropServices.Marshal.SizeOf(dispSetting));

        Win32.EnumDisplaySettings(devName, Win32.ENUM_CURRENT_SETTINGS, ref dispSetting);

        // Init must run before GetEdid, because GetEdid reads m_DevRegKey, which is the
        // DispDevice.DeviceID passed here.
        Init(devName, devId, devIndex, monIndex, DispDevice.StateFlags, DispDevice.DeviceID,
            dispSetting.dmPositionX, dispSetting.dmPositionY, dispSetting.dmPelsWidth, dispSetting.dmPelsHeight);

        InitEdid(GetEdid());

        _adapterInfo = AdapterInfo;
        _isUsingGenericVideoDriver = IsUsingGenericVideoDriver;

        // Runs last since it enumerates modes by m_sName, which Init sets.
        getDisplaySettings();
    }

    private void getDisplaySettings()
    {
        int nMode = 0;
        Win32.DEVMODE dispSetting = new Win32.DEVMODE();
        dispSetting.dmSize = Convert.ToInt16(System.Runtime.InteropServices.Marshal.SizeOf(dispSetting));
        uint orientFlag = 0;
        // Walks mode indices from 0 until the call fails, ORing one bit per orientation seen;
        // modes at orientations 0 and 2 give 1|4 = 5.
        while (Win32.EnumDisplaySettingsEx(m_sName, nMode++, ref dispSetting, 4))
        {
            if (dispSetting.dmDisplayOrientation == Win32.DMDO_DEFAULT)         //0
                orientFlag |= 1;
            else if (dispSetting.dmDisplayOrientation == Win32.DMDO_90)         //1
                orientFlag |= 2;
            else if (dispSetting.dmDisplayOrientation == Win32.DMDO_180)        //2
                orientFlag |= 4;
            else if (dispSetting.dmDisplayOrientation == Win32.DMDO_270)        //3
                orientFlag |= 8;

        }
        _Orientations = orientFlag;
    }
    
    public void Init(string devName, string devId, uint devIndex, uint monIndex,
        uint flags, string devRegKey, int x, int y, uint cx, uint cy)
    {
        m_sName  = devName.Clone() as string;
        m_sDevID = devId.Clone() as string;
        m_nflag  = flags;
        m_DevRegKey = devRegKey.Clone() as string;

        m_nDevIndex = devIndex;
        m_nMonIndex = monIndex;

        m_Pos.x = x;
        m_Pos.y = y;
        m_Size.width  = cx;
        m_Size.height = cy;
    }

    /// <summary>
    /// Parses once and copies the EDID's strings into fields, so later property reads don't go back
    /// to the buffer.
    /// </summary>
    public void InitEdid(object edid)
    {
        m_Edid = new EDID(edid);
        m_sManufacturer = m_Edid.Manufacturer;
        m_sPnpID        = m_Edid.PnpId;
        m_sDescription  = m_Edid.Description;
        m_sSerNum       = m_Edid.SerialNumber;
    }

    // Locates the registry device key for a display device and returns the corresponding edid data
    private string GetDisplayDeviceEdidKey(string devID)
    {
      String DevDeviceKeyString = null;

      try
      {
        // Splits devID at its first two backslashes: for A\B\C\D the name is B and the driver
        // string is C\D. With fewer than two backslashes Substring throws, which is caught and
        // yields null.
        int index = devID.IndexOf('\\');
        String DevID1 = devID.Substring(index + 1);
        index = DevID1.IndexOf('\\');
        String DevIDName = DevID1.Substring(0, index);
        String DevIDDriver = DevID1.Substring(index + 1);

        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\");
        builder.Append(DevIDName);

        // Subkeys of Enum\DISPLAY\<name> are the instances of that monitor model; each is checked
        // for a Driver value equal to the driver string.
        String[] keys = Reg.GetSubKeys(Reg.REG_KEY.LOCAL_MACHINE, builder.ToString()) as String[];
        if (keys != null)
        {
            System.Text.StringBuilder devBuilder;
            String driverName;
            foreach (String key in keys)
            {
                // Reg.GetValue is given a full path starting with the hive name, while GetSubKeys
                // takes the hive separately.
                devBuilder = new System.Text.StringBuilder(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\DISPLAY\");
                devBuilder.Append(DevIDName);
                devBuilder.Append(@"\");
                devBuilder.Append(key);

                driverName = Reg.GetValue(devBuilder.ToString(), "Driver", "") as String;
                if (driverName != null && driverName.Equals(DevIDDriver))
                {
                    // The EDID value lives under the matching instance's Device Parameters subkey;
                    // the first match ends the search.
                    devBuilder.Append(@"\Device Parameters");
                    DevDeviceKeyString = devBuilder.ToString();
                    break;
                }
            }
        }
      }
      catch (Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return DevDeviceKeyString;
    }

    /// <summary>
    /// Returns the raw EDID registry value, or null when no key matched or reading threw; the EDID
    /// constructor treats a non-array or short value as absent.
    /// </summary>
    private object GetEdid()
    {
      Object Edid = null;

      try
      {
        string regKey   = GetDisplayDeviceEdidKey(m_DevRegKey);
        if (regKey != null)
        {
            Edid = Reg.GetValue(regKey, "EDID", Edid);
        }
      }
      catch (Exception ex)
      {
          pelbenexLog.Add(ex);
      }

      return Edid;
    }

    /// <summary>
    /// When the EDID has no usable timing, GetPreferedResolution leaves the arguments untouched, so
    /// the caller's defaults are what get compared.
    /// </summary>
    private bool CheckPreferedResoulution(ref uint hortz, ref uint vert, ref uint freq)
    {
        if (m_Edid != null)
        {
            m_Edid.GetPreferedResolution(ref hortz, ref vert, ref freq);
            return IsCurrentResolution(ref hortz, ref vert);
        }
        else
            return false;
    }

    /// <summary>
    /// Matches in either orientation, so a preferred 1920x1080 counts as current on a 1080x1920
    /// portrait display.
    /// </summary>
    private bool IsCurrentResolution(ref uint hortz, ref uint vert)
    {
        if( (hortz==m_Size.width && vert==m_Size.height) ||
            (hortz==m_Size.height && vert==m_Size.width) )
            return true;
        else
            return false;
    }

    /// <summary>
    /// Square modes count as landscape.
    /// </summary>
    private bool IsPortrait()
    {
        if (m_Size.width < m_Size.height)
            return true;
        else
            return false;
    }

    private bool SetResolution(uint hortz, uint vert, uint freq)
    {
      bool ret = false;

      try
      {
          // Starts from the current mode so other fields keep their values; dmFields below tells
          // the driver which fields to apply.
          Win32.DEVMODE dispSetting = new Win32.DEVMODE();
          dispSetting.dmSize = Convert.ToInt16(System.Runtime.InteropServices.Marshal.SizeOf(dispSetting));

          Win32.EnumDisplaySettings(m_sName, Win32.ENUM_CURRENT_SETTINGS, ref dispSetting);

          // Requested values are in landscape order; on a portrait display they are swapped, so
          // 1920x1080 becomes width 1080, height 1920.
          if (IsPortrait())
          {
              dispSetting.dmPelsWidth  = vert;
              dispSetting.dmPelsHeight = hortz;
          }
          else
          {
              dispSetting.dmPelsWidth  = hortz;
              dispSetting.dmPelsHeight = vert;
          }

          uint flag = Win32.DM_PELSWIDTH | Win32.DM_PELSHEIGHT;
          // A frequency of 0 leaves the refresh rate out of dmFields, so only the size changes.
          if (freq != 0)
          {
              dispSetting.dmDisplayFrequency = freq;
              flag |= Win32.DM_DISPLAYFREQUENCY;
          }

          dispSetting.dmFields = flag;
          // CDS_UPDATEREGISTRY applies the mode and stores it for the display; only a Successful
          // result yields true.
          Win32.DISP_CHANGE result = Win32.ChangeDisplaySettingsEx(m_sName, ref dispSetting,
              IntPtr.Zero, Win32.CDS_UPDATEREGISTRY, IntPtr.Zero);
          if (result == Win32.DISP_CHANGE.Successful)
              ret = true;
      }
      catch (Exception ex)
      {
          pelbenexLog.Add(ex);
      }

      return ret;
    }

    // Properties

    public EDID EDID
    {
        get { return m_Edid; }
    }


    public bool IsPrimary
    {
        get {
            if((m_nflag & Win32.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0)
                return true;
            else
                return false;
        }
    }


    public string DeviceName
    {
      get { return m_sName; }
    }

    public string DeviceID
    {
        get { return m_sDevID; }
    }


    public bool IsAttachedToDektop
    {
        get
        {
            if ((m_nflag & Win32.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                return true;
            else
                return false;
        }
    }

    public bool IsUsingGenericVideoDriver
    {
        get { return _isUsingGenericVideoDriver; }
    }

    /// <summary>
    /// Empty for instances built with the parameterless constructor.
    /// </summary>
    public string AdapterDescription
    {
        get
        {
            if (_adapterInfo == null)
                return string.Empty;
            return this._adapterInfo.Name;
        }
    }

    public string AdapterDriverDate
    {
        get
        {
            if (_adapterInfo == null)
                return string.Empty;
            return this._adapterInfo.Date;
        }
    }


    public string SerialNumber
    {
        get { return m_sSerNum; }
    }

    public string Manufacturer
    {
        get { return m_sManufacturer; }
    }

    public string PnpID
    {
        get { return m_sPnpID; }
    }

    public string Description
    {
        get { return m_sDescription; }
    }

    /// <summary>
    /// Filled by Init from the mode's position; IsOnScreen uses it with m_Size as the display's
    /// desktop rectangle.
    /// </summary>
    private DTuneInterface.Displays.Pos m_Pos = new DTuneInterface.Displays.Pos();
    public DTuneInterface.Displays.Pos Position
    {
      get { return m_Pos; }
    }

    DTuneInterface.Displays.Size m_Size = new DTuneInterface.Displays.Size();
    public DTuneInterface.Displays.Size Resolution
    {
      get { return m_Size; }
    }

    public bool IsPreferedResolution
    {
        // The 1024x768 at 60 values are only compared when the EDID gives no preferred timing;
        // with m_Edid null the result is false.
        get
        {
            uint hortz = 1024, vert=768, freq=60;
            return CheckPreferedResoulution(ref hortz, ref vert, ref freq);
        }
    }


    public uint DispID
    {
        get
        {
            // Device index goes in the low 16 bits and monitor index in the high 16; devIndex 1
            // and monIndex 2 give 0x00020001. Indices above 0xFFFF are truncated.
            return ((m_nDevIndex & 0x0000FFFF) | ((m_nMonIndex << 16) & 0xFFFF0000));
        }
    }

    /// <summary>
    /// Reverses DispID's packing from the argument alone, without reading this instance.
    /// </summary>
    public uint GetDeviceIndex(uint dispId)
    {
        return (dispId & 0x0000FFFF);
    }

    public uint GetMonitorIndex(uint dispId)
    {
        return ((dispId >> 16) & 0x0000FFFF);
    }


    public string GetDisplaySignature()
    {
      // With no EDID data the PnP ID is empty and the serial is 00000000, so every such display
      // shares the signature 00000000.
      return m_sPnpID + m_sSerNum;
    }


    /// <summary>
    /// Set by Displays.EnumDisplayDevices when two or more monitors of one adapter carry the clone
    /// bit.
    /// </summary>
    public bool IsCloneMode
    {
        get { return m_isClone; }
        set { m_isClone = value; }
    }

    public uint DevFlag
    {
      get { return m_nflag; }
    }

    public string DevRegKey
    {
      get { return m_DevRegKey; }
    }

    public uint Orientations
    {
        get { return _Orientations; }
    }


    /// <summary>
    /// Returns true without a mode change when the size already matches in either orientation;
    /// otherwise SetResolution swaps the values for portrait displays.
    /// </summary>
    public bool ChangeResolution(uint width, uint height, uint freq)
    {
      bool ret=false;

      try
      {
        ret=IsCurrentResolution(ref width, ref height);
        if (!ret)
        {
            ret = SetResolution(width, height, freq);
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return ret;
    }


    public bool ChangeOrientation(uint displayOrientation)
    {
      bool ret = false;

      try
      {
        // Only orientation values 0 to 3 are accepted; only the orientation field is flagged, so
        // width and height go out as read from the current mode.
        if (displayOrientation >= 0 && displayOrientation <= 3)
        {
          Win32.DEVMODE dispSetting = new Win32.DEVMODE();
          dispSetting.dmSize = Convert.ToInt16(System.Runtime.InteropServices.Marshal.SizeOf(dispSetting));

          Win32.EnumDisplaySettings(m_sName, Win32.ENUM_CURRENT_SETTINGS, ref dispSetting);
          dispSetting.dmDisplayOrientation = (int) displayOrientation;
          dispSetting.dmFields = Win32.DM_DISPLAYORIENTATION;
          Win32.DISP_CHANGE result = Win32.ChangeDisplaySettingsEx(m_sName, ref dispSetting,
                                          IntPtr.Zero, Win32.CDS_UPDATEREGISTRY, IntPtr.Zero);
          if (result == Win32.DISP_CHANGE.Successful)
            ret = true;
        }
      }
      catch (Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return ret;
    }

    /// <summary>
    /// Applies the EDID's preferred timing unless it is already current; without a usable EDID
    /// timing, or with m_Edid null, 1024x768 at 60 is applied.
    /// </summary>
    public bool SetToPreferedResolution()
    {
      bool ret = false;

      try
      {
        uint hortz = 1024, vert = 768, freq = 60;
        ret= CheckPreferedResoulution(ref hortz, ref vert, ref freq);
        if (!ret)
        {
            ret = SetResolution(hortz, vert, freq);
        }
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return ret;
    }

    /// <summary>
    /// Both edges are inclusive, so a point on the boundary of two side-by-side displays matches
    /// both.
    /// </summary>
    public bool IsOnScreen(int x, int y)
    {
        if(x >= m_Pos.x && x <= (m_Pos.x+m_Size.width) && y >= m_Pos.y && y <= (m_Pos.y+m_Size.height) )
            return true;
        else
            return false;
    }
    
    /// <summary>
    /// Shallow copy with the EDID dropped: the cached manufacturer, PnP ID, description and serial
    /// strings stay, but EDID returns null, IsPreferedResolution returns false and
    /// SetToPreferedResolution targets 1024x768 at 60.
    /// </summary>
    public DisplayDevInfo Copy()
    {
      DisplayDevInfo DevInfo = this.MemberwiseClone() as DisplayDevInfo;
      DevInfo.m_Edid = null;
      return DevInfo;
    }
  }


  public class Displays
  {
    /// <summary>
    /// Three 256-entry channel tables marshalled inline, matching the native gamma ramp layout that
    /// the gdi32 calls read and write.
    /// </summary>
    public struct GammaRamp
    {
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Red;

        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Green;

        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Blue;
    }

    [System.Runtime.InteropServices.DllImportAttribute("gdi32.dll", EntryPoint="CreateDC")]
    private static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

    [System.Runtime.InteropServices.DllImportAttribute("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(IntPtr hDC);

    [System.Runtime.InteropServices.DllImportAttribute("gdi32.dll", EntryPoint = "GetDeviceGammaRamp", SetLastError = true)]
    private static extern int GetDeviceGammaRamp(IntPtr hDC, ref GammaRamp lpRamp);

    [System.Runtime.InteropServices.DllImportAttribute("gdi32.dll", EntryPoint = "SetDeviceGammaRamp", SetLastError = true)]
    private static extern bool SetDeviceGammaRamp(IntPtr hDC, ref GammaRamp lpRamp);

    #region Generic Video Driver

    /// <summary>
    /// Returns false whenever the check is disabled. Otherwise true when any
    /// InstalledDisplayDrivers entry contains the lowercase text vga, and also true when the key
    /// cannot be resolved or the value has no entries.
    /// </summary>
    public static bool IsUsingDefaultDisplayDriver(string SymbolicDeviceKey)
    {
        if (!IsGenericDriverCheckEnabled)
            return false;

        bool valueFound = false;
        bool usingDefaultDriver = false;

        string CompKey = Reg.ConvertSymbolicLink(SymbolicDeviceKey);
        if (!string.IsNullOrEmpty(CompKey))
        {
            string[] DrvArray = Reg.GetMultiStringValue(CompKey, "InstalledDisplayDrivers");
            if (DrvArray.Length > 0)
            {
                valueFound = true;

                foreach (string drv in DrvArray)
                {
                    if (!string.IsNullOrEmpty(drv))
                    {
                        if (drv.Contains("vga"))
                        {
                            usingDefaultDriver = true;
                            break;
                        }
                    }
                }
            }
        }

        if (valueFound)
            return usingDefaultDriver;

        return true;
    }

    /// <summary>
    /// Read on each access; a missing value defaults to 1 (enabled), and 0 or a negative value
    /// disables the check.
    /// </summary>
    public static bool IsGenericDriverCheckEnabled
    {
        get
        {
            string ClientRegKey = Reg.GetKeyName(Reg.REG_KEY.LOCAL_MACHINE, @"SOFTWARE\Sample Vendor\DTune");
            int Value = Reg.GetValue( ClientRegKey, "CheckGenericVideoDriver", 1);
            if (Value > 0)
                return true;
            else
                return false;
        }
    }

    #endregion Generic Video Driver

    // Enumerate and save the information about the display device.
    public static bool EnumDisplayDevices(out List<DisplayDevInfo> DevInfos)
    {
      bool ret = false;

      // Before calling EnumDisplayDevices, must initialize the cb member of the
      // DISPLAY_DEVICE structure to the size, in bytes, of the structure.
      DevInfos = new List<DisplayDevInfo>();

      try
      {
        Win32.DISPLAY_DEVICE dispDevice = new Win32.DISPLAY_DEVICE();
        dispDevice.cb = System.Runtime.InteropServices.Marshal.SizeOf(dispDevice);

        // Outer loop walks adapters by index with a null device name until the call fails.
        for (uint devIndex = 0; Win32.EnumDisplayDevices(null, devIndex, ref dispDevice, 0); devIndex++)
        {
            bool isPrimary = false;
            // Adapter fields are copied to locals first because the monitor loop below reuses
            // dispDevice and overwrites them.
            string name = dispDevice.DeviceName;
            string devID = dispDevice.DeviceID;
            string adapterDriverDate = VideoAdapterInfo.GetVideoDriverDate(dispDevice.DeviceKey);
            string adapterDesc = dispDevice.DeviceString;

            if ((dispDevice.StateFlags & Win32.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0)
                isPrimary = true;

            bool isUsingGenericVdoDriver = IsUsingDefaultDisplayDriver(dispDevice.DeviceKey);

            // Adapters with bit 0x04000000 set become a single entry with indices 0,0, only when
            // attached to the desktop; their own DeviceID drives the EDID lookup.
            if ((dispDevice.StateFlags & 0x04000000) != 0)
            {
                if ((dispDevice.StateFlags & Win32.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                {
                    DisplayDevInfo DevInfo = new DisplayDevInfo(name, devID, 0, 0,
                        new VideoAdapterInfo(adapterDesc, adapterDriverDate), isUsingGenericVdoDriver, ref dispDevice);
                    DevInfos.Add(DevInfo);
                }
            }
            else
            {
                // Adapters with bit 0x02000000 set are skipped; for the rest each monitor is
                // enumerated by the adapter's device name.
                if ((dispDevice.StateFlags & 0x02000000) == 0)
                {
                    List<DisplayDevInfo> monInfos = new List<DisplayDevInfo>();
                    uint cloneCount = 0;
                    for (uint monIndex = 0; Win32.EnumDisplayDevices(name, monIndex, ref dispDevice, 0); monIndex++)
                    {
                        // The first monitor is kept only when attached; any later monitor is kept
                        // regardless.
                        if ((dispDevice.StateFlags & Win32.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0 || monIndex != 0)
                        {
                            // The adapter's primary flag is copied onto each monitor so IsPrimary
                            // answers per monitor.
                            if (isPrimary)
                                dispDevice.StateFlags |= Win32.DISPLAY_DEVICE_PRIMARY_DEVICE;
                            if ((dispDevice.StateFlags & 0x00000002) != 0)
                                cloneCount++;

                            DisplayDevInfo DevInfo = new DisplayDevInfo(name, devID, devIndex, monIndex,
                                new VideoAdapterInfo(adapterDesc, adapterDriverDate), isUsingGenericVdoDriver, ref dispDevice);
                            monInfos.Add(DevInfo);
                        }
                    }

                    // If any monitor has bit 0x2, only those are added, marked as clone when there
                    // are two or more; flags 0x2, 0x2, 0 add the first two with IsCloneMode true.
                    // With none set, every kept monitor is added.
                    foreach (DisplayDevInfo monInfo in monInfos)
                    {
                        if (cloneCount > 0)
                        {
                            if ((monInfo.DevFlag & 0x00000002) != 0)
                            {
                                monInfo.IsCloneMode = (cloneCount > 1);
                                DevInfos.Add(monInfo);
                            }
                        }
                        else
                        {
                            DevInfos.Add(monInfo);
                        }
                    }
                    monInfos.Clear();
                }
            }
          }
          // True only when enumeration completes; on an exception the list holds the entries
          // gathered so far and false is returned.
          ret = true;
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return ret;
    }

    /// <summary>
    /// Returns the default DPI divided by the screen's horizontal DPI, so at twice the default it
    /// gives 0.5; 1.0 remains only when a call throws.
    /// </summary>
    public static double GetDPI()
    {
      double DPI = 1.0;

      try
      {
        System.Runtime.InteropServices.HandleRef hWnd = new System.Runtime.InteropServices.HandleRef(null, IntPtr.Zero);
        // A zero window handle gets the screen DC, released right after the query.
        System.Runtime.InteropServices.HandleRef hdc = new System.Runtime.InteropServices.HandleRef(null, Win32.GetDC(hWnd));
        int dotsPerInch = Win32.GetDeviceCaps(hdc, Win32.LOGPIXELSX);
        Win32.ReleaseDC(hWnd, hdc);

        // Floating-point division: a zero from GetDeviceCaps gives infinity rather than an
        // exception.
        DPI = (double)Win32.USER_DEFAULT_SCREEN_DPI / dotsPerInch;
      }
      catch(Exception ex)
      {
        pelbenexLog.Add(ex);
      }

      return DPI;
    }

    /// <summary>
    /// Creates a DC for the named display, applies the ramp, and deletes the DC whatever the
    /// result.
    /// </summary>
    public static bool SetGammaRamp(string devname, ref GammaRamp lpRamp)
    {
        IntPtr hDC = CreateDC(null, devname, null, IntPtr.Zero);
        bool ret = SetDeviceGammaRamp(hDC, ref lpRamp);
        DeleteDC(hDC);
        return ret;
    }

    public static bool GetGammaRamp(string devname, ref GammaRamp lpRamp)
    {
        IntPtr hDC = CreateDC(null, devname, null, IntPtr.Zero);
        int ret = GetDeviceGammaRamp(hDC, ref lpRamp);
        DeleteDC(hDC);
        // GetDeviceGammaRamp returns zero on failure, mapped here to false; the DC is already
        // deleted by this point.
        if (ret == 0)
            return false;
        else
            return true;
    }
  }
}
