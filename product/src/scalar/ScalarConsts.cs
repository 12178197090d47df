namespace product.scalar
{
    /// <summary>
    /// Register codes for the scaler's VCP features. ScalarInfo picks the platform by probing E2,
    /// then E3, then E0 together with E1, so the first match wins. Brightness (0x10) sent through
    /// Scalar.SendVCPCommand(int, int) goes to a data service instead of a direct VCP write. The E1
    /// value is built as 0xE000 plus the low byte of the scan code, so 0x7B becomes 0xE07B.
    /// </summary>
    public class ScalarConsts
    {
        /// <summary>
        /// DDC code for input source
        /// </summary>
        public const int kVCPx60_InputSource = 0x60;
        /// <summary>
        /// DDC code for setting brightness
        /// </summary>
        public const int kVCPx10_Brightness = 0x10;
        /// <summary>
        /// DDC code for Speaker Volume
        /// </summary>
        public const int kVCPx62_SpeakerVolume = 0x62;
        /// <summary>
        /// DDC code for contrast
        /// </summary>
        public const int kVCPx12_Contrast = 0x12;
        /// <summary>
        /// DDC code for Color Temp
        /// </summary>
        public const int kVCPx14_ColorTemp = 0x14;
        /// <summary>
        /// DDC code for restoring factory default settings
        /// </summary>
        public const int kVCPx04_FactoryDefaults = 0x04;
        /// <summary>
        /// DDC code for scalar firmware version
        /// </summary>
        public const int kVCPxC9_DispFirmwareLvl = 0xC9;
        /// <summary>
        /// RALRALOR OSD Status code. By obtaining the current range values (MAX, CUR) one can infer:
        /// Game mode: (GAME_OFF->MENU_OFF->MENU_ON->ADJUSTING
        /// 2: CUR=ADJUSTING
        /// 1: CUR=MENU_ON
        /// 0: CUR=MENU_OFF or GAME_OFF
        /// </summary>
        public const int kVCPxE0_RALRALOR_OSD_STATUS = 0xE0;
        /// <summary>
        /// Scan code register used for OSD navigation.
        /// The low byte carries the navigation scan code; the high byte is set to 0xE0.
        /// </summary>
        public const int kVCPxE1_RALRALOR_OSD_SCAN_CODE = 0xE1;
        /// <summary>
        /// DDC code for DVD Vespoli Audio pass-though
        /// </summary>
        public const int kVCPxE2_VESPOLI = 0xE2;
        /// <summary>
        /// DDC code for Blaster Audio Input Source select
        /// </summary>
        public const int kVCPxE3_BLASTER = 0xE3;
        /// <summary>
        /// New backlight control 101 steps from 0 to 100
        /// </summary>
        public const int kVCPxE4_BRIGHTNESS_101STEPS = 0xE4;
        /// <summary>
        /// Enables audio-pass through from Vespoli playback port
        /// </summary>
        public const int kVCPxE8_VESPOLI_AUDIO_PASS_THROUGH = 0xE8;

    }
}
