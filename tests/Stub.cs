using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// The stand-ins and the registry are one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets up the Windows stand-in (stubs/win32) with the displays and monitors a test describes,
    /// and reads back its state.
    /// </summary>
    public static class Stub
    {
        [DllImport("user32.dll")]
        private static extern int Win32StubLoad(string path);

        [DllImport("user32.dll")]
        private static extern int Win32StubState(string name);

        public static void Load(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Assert.Equal(1, Win32StubLoad(path));
        }

        public static int State(string name)
        {
            return Win32StubState(name);
        }
    }
}
