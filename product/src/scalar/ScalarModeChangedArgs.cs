/*
 * Immutable event data carrying the new scalar mode for the ModeChanged event that
 * ScalarController handles.
 */
using System;

namespace product.scalar
{
    public class ScalarModeChangedArgs : EventArgs
    {
        private readonly ScalarMode _mode;
        
        public ScalarModeChangedArgs(ScalarMode mode)
        {
            _mode = mode;
        }

        public ScalarMode Mode
        {
            get { return _mode; }
        }
    }
}
