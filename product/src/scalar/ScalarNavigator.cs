using DTuneInterface;
using DTuneInterface.VM;

namespace product.scalar
{
    public static class ScalarNavigatorFactory
    {
        /// <summary>
        /// A navigator from the game-menu state the scaler reports; null for a scaler that takes
        /// no OSD scan codes (only Nisene does, through VCP E1h).
        /// </summary>
        public static IScalarNavigator CreateNavigator(ScalarController c)
        {
            if (c.Info.Platform != ScalarPlatform.Nisene)
                return null;
            return new NiseneNavigator(c, c.GetGameState(0));
        }
    }

    /// <summary>
    /// Moves a Nisene scaler's game menu by scan codes, for the menu state it was made at.
    /// </summary>
    internal class NiseneNavigator : IScalarNavigator
    {
        /// <summary>
        /// How long the scaler takes to show a key in its E0h state.
        /// </summary>
        private const int DelayQueryState = 200;

        private readonly ScalarController _controller;
        private readonly ScalarGameMenu _menu;

        public NiseneNavigator(ScalarController controller, ScalarGameMenu menu)
        {
            _controller = controller;
            _menu = menu;
        }

        /// <summary>
        /// Sends the key, then reads the state it led to; while an item is adjusted, its value
        /// is synced. The navigator returned is made at that state.
        /// </summary>
        public IScalarNavigator Navigate(ScalarCommand command, uint scancode, int repeat)
        {
            _controller.SendE1ScanCode(scancode);
            NiseneNavigator next = new NiseneNavigator(_controller, _controller.GetGameState(DelayQueryState));
            next.Update(scancode);
            return next;
        }

        /// <summary>
        /// Brings the value of the item being adjusted from the scaler into the data it stands
        /// for: brightness, contrast, white point, or the master volume.
        /// </summary>
        public void Update(uint scancode)
        {
            string item = null;
            switch (_menu.Menu)
            {
                case ScalarGameMenuItem.Brightness:
                    item = "brightness";
                    break;
                case ScalarGameMenuItem.Contrast:
                    item = "contrast";
                    break;
                case ScalarGameMenuItem.WhitePoint:
                    item = "colortemp";
                    break;
                case ScalarGameMenuItem.Volume:
                    int min = 0, max = 0, cur = 0;
                    _controller.Scalar.GetVCPCurValues(ScalarConsts.kVCPx62_SpeakerVolume, ref min, ref max, ref cur);
                    _controller.Scalar.UpdateMasterVolume(cur);
                    break;
            }

            if (item != null)
            {
                IDataService data = _controller.Config.GetData(PluginNames.DisplayManager.ToString(), item);
                if (data != null)
                {
                    data.Update();
                }
            }
        }
    }
}
