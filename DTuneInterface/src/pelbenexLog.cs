/*
 * Writes log lines to System.Diagnostics.Trace, each stamped with the local time and a level. Both
 * Add overloads write at Error level, and Info and Warning write at their own levels. The text
 * goes to whatever trace listeners are attached.
 */
using System;
using System.Diagnostics;

namespace DTuneInterface
{
    /// <summary>
    /// The program's log: one line a call on the trace listeners, with its level and time.
    /// </summary>
    public static class pelbenexLog
    {
        public static void Add(Exception e)
        {
            Write("Error", e.ToString());
        }

        public static void Add(string format, params object[] args)
        {
            Write("Error", Format(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            Write("Info", Format(format, args));
        }

        public static void Warning(string format, params object[] args)
        {
            Write("Warning", Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            // Without arguments, the text is written as it is, so braces in a plain message do not
            // make string.Format throw.
            return (args == null || args.Length == 0) ? format : string.Format(format, args);
        }

        private static void Write(string level, string text)
        {
            // The time has millisecond precision and no date. The level appears in square brackets
            // before the text.
            Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text));
        }
    }
}
