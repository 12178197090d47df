namespace DTuneInterface
{
    /// <summary>
    /// The names plug-ins are registered and looked up under, always as ToString().
    /// </summary>
    public enum PluginNames
    {
        Audio,
        DDCPlugin,
        DisplayManager,
        DTuneSetting,
        GDIPlugin,
        KIOSK_PLUGIN,
        NotificationPlugin,
        OSDManager,
        PivotPlugin,
        StudioPlugin,
        Themes,
        UIManager,
        Updater,
        WmiPlugin,
        WwanPWMPlugin
    }

    /// <summary>
    /// Display modes, valued as the MCCS codes of VCP DCh (display application), so a raw VCP DCh
    /// value casts to its mode. BROADCAST as "sports" and BESTIMAGE as "professional" are choices.
    /// </summary>
    public enum DisplayMode
    {
        Unknown = -1,
        NORMAL = 0x00,
        /// <summary>
        /// The settings' name of the standard mode.
        /// </summary>
        Standard = NORMAL,
        MOVIE = 0x03,
        GAME = 0x05,
        BROADCAST = 0x06,
        BESTIMAGE = 0x07
    }

    /// <summary>
    /// White points, valued as the MCCS codes of VCP 14h (select color preset).
    /// </summary>
    public enum ColorTemp
    {
        Undefined = 0x00,
        SRGB = 0x01,
        NATIVE = 0x02,
        K4000 = 0x03,
        K5000 = 0x04,
        NATIVE_6500 = 0x05,
        K7500 = 0x06,
        K8200 = 0x07,
        K9300 = 0x08,
        K10000 = 0x09,
        K11500 = 0x0A,
        USER1 = 0x0B,
        USER2 = 0x0C,
        USER3 = 0x0D
    }

    /// <summary>
    /// Screen orientations, in the order of Windows' DMDO values.
    /// </summary>
    public enum PivotOrientation
    {
        Landscape0 = 0,
        Portrait90 = 1,
        Landscape180 = 2,
        Portrait270 = 3
    }

    /// <summary>
    /// Where a registry value lives: the machine, the user, or HL, the user's value when there is
    /// one and the machine's otherwise.
    /// </summary>
    public enum DataScope
    {
        HL,
        eMachine,
        eUser
    }

    public enum DTuneNotification
    {
        Command,
        ScanCode,
        ScalarModeButtonDown,
        ScalarModeChanged,
        SelectAudio,
        ClearShortcut,
        PluginPivotReq,
        OSBookmarkPivotEvent
    }
}
