using System.Linq;

namespace product.scalar
{
    //NOTE: target scancodes are in the 'ScalarMode' section
    public enum ScalarCommand
    {
        /// <summary>
        /// Values are assigned explicitly; keep them stable since code may map them to scalar
        /// commands.
        /// </summary>
        Select = 0, //Addendum 06_01
        Exit = 1, //Remote
        Plus = 2, //'V' key
        Minus = 3 //'C' key
    }

    public enum ScalarGameState
    {
        /// <summary>
        /// Numbering follows the scalar's state values; do not reorder.
        /// </summary>
        MenuOff = 0, //Unable to select menu items with keyboard or remote. Enters this mode when moving back from MenuOn.
        MenuOn = 1, //keyboard & remote can move the menu. Enters this mode after power on, and when entering from any sub-menu.
        Adjust = 2, //adjust values using G.OSDAdjustUP or G.OSDAdjustDown
        GameOff = 3 //Not in Game mode. Enters this mode automatically when leaving game mode.
    }

    /// <summary>
    /// Menu items correspond to scan codes in Addendum 06_01
    /// </summary>
    public enum ScalarGameMenuItem
    {
        /// <summary>
        /// 0 marks no item selected.
        /// </summary>
        Invalid = 0,
        PCMode = 1, //switch to this item to enter 'PC' mode from any OSD mode, ScalarMode.Game or ScalarMode.PC
        Brightness = 2,
        Volume = 3,
        Contrast = 4,
        WhitePoint = 5,
        RestoreDefault = 6 //Load factory settings does not exit OSD
    }

    /// <summary>
    /// Unknown is the power-up state until the scalar reports a mode.
    /// </summary>
    public enum ScalarMode
    {
        /// <summary>
        /// Default mode when system powers up
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// OSD Mode. Uses proprietary serial commands to adjust values
        /// </summary>
        PC = 1,
        /// <summary>
        /// Stand alone gaming OSD mode. Displays menu when GameButton is pressed
        /// </summary>
        Game = 2
    }

    public delegate void ScalarModeChangedEventHandler(object sender, ScalarModeChangedArgs e);

    public enum ScalarPlatform
    {
        Unknown = 0,
        Nisene = 1,
        Vespoli = 2,
        Blaster = 3
    }

    /// <summary>
    /// Navigate returns the navigator to use next, so a command can hand control to a different
    /// menu level.
    /// </summary>
    public interface IScalarNavigator
    {
        /// <summary>
        /// Moves through the scalar menu in response to a command and scan code.
        /// </summary>
        IScalarNavigator Navigate(ScalarCommand command, uint scancode, int repeat);

        /// <summary>
        /// Sync values on the Navigator with data from the monitor's scalar (updates values only, not menu state)
        /// </summary>
        void Update(uint scancode);
    }
}
