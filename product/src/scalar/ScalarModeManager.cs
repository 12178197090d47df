using System.Threading;

namespace product.scalar
{
    /// <summary>
    /// The scaler's mode as last known. A mode set is written to the input source (VCP 60h: 03h
    /// PC, 11h Game) and is pending until the scaler reads back with it; then it is the cached
    /// mode and ModeChanged is raised.
    /// </summary>
    public class ScalarModeManager
    {
        private const int InputSourcePC = 0x03;
        private const int InputSourceGame = 0x11;

        private readonly ScalarController _owner;
        private ScalarMode _mode = ScalarMode.Unknown;
        private ScalarMode? _pendingMode;

        public event ScalarModeChangedEventHandler ModeChanged;

        /// <summary>
        /// The scaler is reached through the owner, which is made for that display and platform.
        /// </summary>
        public ScalarModeManager(ScalarController owner, int dispId, bool isNisene)
        {
            _owner = owner;
        }

        public ScalarMode Mode
        {
            get { return _mode; }
            set { WriteMode(value, true); }
        }

        public bool IsPending
        {
            get { return _pendingMode != null; }
        }

        /// <summary>
        /// Takes the mode the scaler reported, ending a set that was waiting for it.
        /// </summary>
        public ScalarMode UpdateCachedMode(ScalarMode newMode)
        {
            ScalarMode oldMode = _mode;
            _mode = newMode;
            if (_pendingMode == newMode)
            {
                _pendingMode = null;
            }
            return oldMode;
        }

        /// <summary>
        /// Writes PC whatever the cached mode; waitForScalar waits for the scaler to read back
        /// with it, otherwise PC is taken at once.
        /// </summary>
        public void ForceSetPCMode(bool waitForScalar)
        {
            WriteMode(ScalarMode.PC, waitForScalar);
        }

        /// <summary>
        /// When waitForScalar, reads the input source back for about 2 s, until it shows the mode
        /// written; otherwise the mode is taken at once.
        /// </summary>
        private void WriteMode(ScalarMode mode, bool waitForScalar)
        {
            _pendingMode = mode;
            _owner.Scalar.SendVCPCommand(ScalarConsts.kVCPx60_InputSource, mode == ScalarMode.Game ? InputSourceGame : InputSourcePC);

            ScalarMode read = ScalarMode.Unknown;
            for (int i = 0; waitForScalar && i < 10 && !(_owner.Scalar.TryGetMode(ref read) && read == mode); i++)
            {
                Thread.Sleep(200);
            }

            if (!waitForScalar || read == mode)
            {
                Confirm(mode);
            }
        }

        private void Confirm(ScalarMode mode)
        {
            if (UpdateCachedMode(mode) != mode)
            {
                ScalarModeChangedEventHandler handler = ModeChanged;
                if (handler != null)
                {
                    handler(this, new ScalarModeChangedArgs(mode));
                }
            }
        }
    }
}
