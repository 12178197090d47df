/*
 * Two Win32 wrappers. DTSrvcController blocks or unblocks input through BlockInput and throws a
 * Win32Exception carrying the last error when the call fails. PowerButton saves the power button's
 * AC and DC actions from the active scheme, writes 0 to both, and restore writes the saved pair
 * back. The static s_saved links the two calls, so restore does nothing until a disable has saved
 * values.
 */
using System;
using System.Runtime.InteropServices;

namespace product.scalar
{
    /// <summary>
    /// Locks the keyboard and mouse input of the session.
    /// </summary>
    public class DTSrvcController
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool BlockInput(bool block);

        public void LockInput(bool lockIt)
        {
            if (!BlockInput(lockIt))
            {
                // SetLastError on the import is what lets GetLastWin32Error return BlockInput's
                // failure code.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }

    /// <summary>
    /// Turns the power button's action off in the active power scheme, and back to what it was.
    /// </summary>
    public static class PowerButton
    {
        private static Guid SubgroupButtons = new Guid("4f971e89-eebd-4455-a8de-9e59040e7347");
        private static Guid PowerButtonAction = new Guid("7648efa3-dd9c-4e3e-b566-50f929386280");
        /// <summary>
        /// Holds { AC, DC }; null means nothing is saved.
        /// </summary>
        private static uint[] s_saved;

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveScheme(IntPtr root, IntPtr scheme);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadACValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, out uint value);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadDCValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, out uint value);

        [DllImport("powrprof.dll")]
        private static extern uint PowerWriteACValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, uint value);

        [DllImport("powrprof.dll")]
        private static extern uint PowerWriteDCValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, uint value);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        /// <summary>
        /// Keeps the actions it replaces, for restore; a second disable keeps the first ones.
        /// </summary>
        public static void disable()
        {
            IntPtr scheme;
            // A nonzero result is an error code; nothing is changed or freed then.
            if (PowerGetActiveScheme(IntPtr.Zero, out scheme) != 0)
                return;

            // Without this check, a second call would save the 0s the first one wrote, and restore
            // could no longer bring back the old actions.
            if (s_saved == null)
            {
                uint ac, dc;
                PowerReadACValueIndex(IntPtr.Zero, scheme, ref SubgroupButtons, ref PowerButtonAction, out ac);
                PowerReadDCValueIndex(IntPtr.Zero, scheme, ref SubgroupButtons, ref PowerButtonAction, out dc);
                s_saved = new uint[] { ac, dc };
            }
            Apply(scheme, 0, 0);
        }

        public static void restore()
        {
            IntPtr scheme;
            if (s_saved == null || PowerGetActiveScheme(IntPtr.Zero, out scheme) != 0)
                return;

            Apply(scheme, s_saved[0], s_saved[1]);
            // Cleared so the next disable saves the actions then in force.
            s_saved = null;
        }

        private static void Apply(IntPtr scheme, uint ac, uint dc)
        {
            PowerWriteACValueIndex(IntPtr.Zero, scheme, ref SubgroupButtons, ref PowerButtonAction, ac);
            PowerWriteDCValueIndex(IntPtr.Zero, scheme, ref SubgroupButtons, ref PowerButtonAction, dc);
            // Reapplying the scheme makes the written values take effect.
            PowerSetActiveScheme(IntPtr.Zero, scheme);
            // Frees the scheme that PowerGetActiveScheme allocated, so each caller must not touch
            // scheme after Apply.
            LocalFree(scheme);
        }
    }
}
