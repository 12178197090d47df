/*
 * Probes a Scalar once at construction and caches its platform, firmware level and 101-step
 * brightness support. The platform is chosen by capability checks in priority order: 0xE2 gives
 * Vespoli, otherwise 0xE3 gives Blaster, otherwise both 0xE0 and 0xE1 give Nisene, and anything
 * else is Unknown. Because IsCapSupported returns false on any exception, a failing plugin yields
 * Unknown and firmware 0.
 */
namespace product.scalar
{
    public class ScalarInfo
    {
        private readonly ScalarPlatform _platform;

        private readonly int _firmware;

        private readonly bool _isBrightness101StepsSupported;

        public ScalarInfo(Scalar scalar)
        {
            if (scalar.IsCapSupported(ScalarConsts.kVCPxE2_VESPOLI))
            {
                _platform = ScalarPlatform.Vespoli;
            }
            else if (scalar.IsCapSupported(ScalarConsts.kVCPxE3_BLASTER))
            {
                _platform = ScalarPlatform.Blaster;
            }
            else if (scalar.IsCapSupported(ScalarConsts.kVCPxE0_RALRALOR_OSD_STATUS) 
                    && scalar.IsCapSupported(ScalarConsts.kVCPxE1_RALRALOR_OSD_SCAN_CODE))
            {
                _platform = ScalarPlatform.Nisene;
            }
            else
            {
                _platform = ScalarPlatform.Unknown;
            }

            // 101-step brightness is probed only when IsWindowsEight reports true; otherwise it is
            // false.
            if (DTuneInterface.PelbenexExtension.IsWindowsEight(System.Environment.OSVersion))
            {
                _isBrightness101StepsSupported = scalar.IsCapSupported(ScalarConsts.kVCPxE4_BRIGHTNESS_101STEPS);
            }
            else
            {
                _isBrightness101StepsSupported = false;
            }
            
            if (_platform != ScalarPlatform.Unknown)
            {
                _firmware = scalar.GetFirmwareVersion();
            }
            else
            {
                _firmware = 0;
            }
        }

        public ScalarPlatform Platform 
        { 
            get { return _platform; }
        }

        public int FirmwareMajor
        {
            // Firmware is stored as major*100+minor, so 102 gives major 1 and minor 2.
            get { return _firmware/100; }
        }

        public int FirmwareMinor
        {
            get { return _firmware % 100; }
        }

        public bool IsOldNiseneFirmware
        {
            get
            {
                // True for Nisene firmware from 1 to 99, that is, major version 0; 0 means the
                // version was not read and is excluded.
                return (_firmware != 0) 
                        && (_platform == ScalarPlatform.Nisene) 
                        && (_firmware < 100);
            }
        }

        public bool IsScalarSupported
        {
            get { return _platform != ScalarPlatform.Unknown; }
        }

        public bool IsBrightness101Steps
        {
            get { return _isBrightness101StepsSupported; }
        }
    }
}
