/*
 * Converts between raw DDC values, scan codes and the mode, game state and command enums used by
 * Scalar and ScalarController. ScalarGameMenu holds a state and a VCP code read from register 0xE0
 * and resolves that VCP code to a menu item only in the Adjust state. ScalarExtension supplies the
 * mappings: input source to mode, OSD status to game state, and scan codes to and from commands.
 */
namespace product.scalar
{
    public class ScalarGameMenu
    {
        private readonly ScalarGameState _state;

        private readonly ScalarGameMenuItem _menuitem;

        private readonly int _vcp;

        public ScalarGameMenu(ScalarGameState state, int vcp)
        {
             _state = state;
            // Outside Adjust the item is Invalid whatever vcp holds, though the raw vcp is still
            // stored.
            if (state == ScalarGameState.Adjust)
            {
                _menuitem = VcpToMenu(vcp);
            }
            else
            {
                _menuitem = ScalarGameMenuItem.Invalid;
            }

            _vcp = vcp;
        }

        public ScalarGameState State 
        { 
            get { return _state; }
        }

        public ScalarGameMenuItem Menu
        {
            get { return _menuitem; }
        }

        public int VCP 
        { 
            get { return _vcp;  }
        }

        /// <summary>
        /// Maps the six listed VCP codes to menu items; any other code, such as 0xE4, gives
        /// Invalid.
        /// </summary>
        private ScalarGameMenuItem VcpToMenu(int vcp)
        {
            ScalarGameMenuItem retval;
            switch (vcp)
            {
            case ScalarConsts.kVCPx60_InputSource:
                retval = ScalarGameMenuItem.PCMode;
                break;

            case ScalarConsts.kVCPx10_Brightness:
                retval = ScalarGameMenuItem.Brightness;
                break;

            case ScalarConsts.kVCPx62_SpeakerVolume:
                retval = ScalarGameMenuItem.Volume;
                break;

            case ScalarConsts.kVCPx12_Contrast:
                retval = ScalarGameMenuItem.Contrast;
                break;

            case ScalarConsts.kVCPx14_ColorTemp:
                retval = ScalarGameMenuItem.WhitePoint;
                break;

            case ScalarConsts.kVCPx04_FactoryDefaults:
                retval = ScalarGameMenuItem.RestoreDefault;
                break;

            default:
                retval = ScalarGameMenuItem.Invalid;
                break;
            }

            return retval;
        }
    }

    public static class ScalarExtension
    {
        /// <summary>
        /// Only 0x03 maps to PC and only 0x11 or 0x13 to Game. Every other value is Unknown, which
        /// SyncMode treats as a failed read.
        /// </summary>
        public static ScalarMode ToScalarMode(this int ddc_read)
        {
            switch (ddc_read)
            {
            case 0x03:
                return ScalarMode.PC;

            case 0x11:
            case 0x13:
                return ScalarMode.Game;

            default:
                return ScalarMode.Unknown;
            }
        }

        /// <summary>
        /// Only 0xE00018 means Game; every other code means PC.
        /// </summary>
        public static ScalarMode FromAutoSwitch(this uint scancode)
        {
            switch (scancode)
            {
            case 0xE00018:
                return ScalarMode.Game;

            default:
                return ScalarMode.PC;
            }
        }

        /// <summary>
        /// Values 0, 1 and 2 map to MenuOff, MenuOn and Adjust; anything else, including 255, is
        /// GameOff.
        /// </summary>
        public static ScalarGameState ToGameState(this uint ddc_read)
        {
            switch (ddc_read)
            {
            case 0:
                return ScalarGameState.MenuOff;

            case 1:
                return ScalarGameState.MenuOn;

            case 2:
                return ScalarGameState.Adjust;

            default:
                return ScalarGameState.GameOff;
            }
        }

        /// <summary>
        /// 0xE0007A and any unlisted code both map to Select.
        /// </summary>
        public static ScalarCommand ToCommand(this uint scancode)
        {
            switch (scancode)
            {
            case 0xE00078:
                return ScalarCommand.Minus;

            case 0xE00079:
                return ScalarCommand.Plus;

            case 0xE0007B:
                return ScalarCommand.Exit;

            case 0xE0007A:
            default:
                return ScalarCommand.Select;
            }
        }

        /// <summary>
        /// Inverse of ToCommand, so ToScanCode(ToCommand(0xE00079)) is 0xE00079; an unlisted
        /// command falls back to Select's code.
        /// </summary>
        public static uint ToScanCode(this ScalarCommand cmd)
        {
            switch (cmd)
            {
            default:
            case ScalarCommand.Select:
                return 0x00E0007A;
            
            case ScalarCommand.Exit:
                return 0x00E0007B;

            case ScalarCommand.Plus:
                return 0x00E00079;

            case ScalarCommand.Minus:
                return 0x00E00078;
            }
        }
    }
}
