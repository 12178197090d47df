/*
 * Tests the Displays gamma, DPI and generic-driver helpers, plus FileMapping and PSAPI, against
 * Stub state and temporary registry values. Each test loads its own Stub script, and the registry
 * values it writes are removed in finally.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using telviVia;
using Xunit;

namespace Tests
{
    public class TvSystem
    {
        [Fact]
        public void GammaRampReadBack()
        {
            // Two adapters are loaded so the ramp is addressed to DISPLAY2 by name rather than to
            // the first device.
            Stub.Load(@"adapter|\\.\DISPLAY1|A|0x5|PCI\A|", @"adapter|\\.\DISPLAY2|B|0x1|PCI\B|");
            var set = new Displays.GammaRamp { Red = Ramp(3), Green = Ramp(5), Blue = Ramp(7) };
            Assert.True(Displays.SetGammaRamp(@"\\.\DISPLAY2", ref set));
            // Starting from all zeros, the comparison passes only if GetGammaRamp fills all three
            // channels.
            var got = new Displays.GammaRamp { Red = Ramp(0), Green = Ramp(0), Blue = Ramp(0) };
            Assert.True(Displays.GetGammaRamp(@"\\.\DISPLAY2", ref got));
            Assert.Equal(set.Red.Concat(set.Green).Concat(set.Blue), got.Red.Concat(got.Green).Concat(got.Blue));
            Assert.Equal(0, Stub.State("dcs")); // each device context deleted
        }

        /// <summary>
        /// 256 entries of i times k. The largest, 255 * 7 = 1785, fits in a ushort.
        /// </summary>
        static ushort[] Ramp(int k) => Enumerable.Range(0, 256).Select(i => (ushort)(i * k)).ToArray();

        [Fact]
        public void Dpi()
        {
            Stub.Load("dpi|144");
            // GetDPI gives 96 divided by the loaded dpi, here 96 / 144 ≈ 0.6667, compared to 10
            // decimal places.
            Assert.Equal(96.0 / 144, Displays.GetDPI(), 10);
        }

        [Theory]
        [InlineData("tvdrv,vgapnp", false, true)]
        [InlineData("tvdrv", false, false)]
        [InlineData(null, false, true)]
        [InlineData("vga", true, false)]
        public void GenericDriver(string drivers, bool checkOff, bool generic)
        {
            using (var video = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Control\Video\{TVG}\0000"))
            using (var dtune = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Sample Vendor\DTune"))
                try
                {
                    // Cases: tvdrv with vgapnp, or no value at all, count as generic; tvdrv alone
                    // does not. Vga is not reported generic once CheckGenericVideoDriver is 0.
                    if (drivers != null) video.SetValue("InstalledDisplayDrivers", drivers.Split(','));
                    if (checkOff) dtune.SetValue("CheckGenericVideoDriver", 0);
                    // The path uses the \Registry\Machine form and points at the HKLM key created
                    // above.
                    Assert.Equal(generic, Displays.IsUsingDefaultDisplayDriver(
                        @"\Registry\Machine\System\CurrentControlSet\Control\Video\{TVG}\0000"));
                }
                finally
                {
                    // Only the values are removed; the keys stay, and false stops a missing value
                    // from throwing.
                    video.DeleteValue("InstalledDisplayDrivers", false);
                    dtune.DeleteValue("CheckGenericVideoDriver", false);
                }
        }

        [Fact]
        public void SharedMemoryAndWorkingSet()
        {
            using (FileMapping.WriteSharedMemoryData(IntPtr.Zero, "tv text"))
                Assert.Equal("tv text", FileMapping.ReadSharedMemoryData(16));
            // Loading an empty script resets Stub's counters, so the count reflects only this
            // call.
            Stub.Load();
            PSAPI.MinimizeWorkingSet();
            Assert.Equal(1, Stub.State("emptyworkingset"));
        }
    }
}
