/*
 * Tests Displays enumeration and mode changes. Stub is scripted with adapter, monitor and mode
 * lines, and each test creates registry keys that are deleted again in Dispose. The constructor
 * writes EDID blobs under the monitor Enum key and driver values under a Video key. Load scripts
 * two adapters and returns the enumerated list, Current reads DISPLAY1's present mode back, and
 * Show flattens a device into one string so a single assert covers every field. Kept scripts small
 * setups to check which adapters and monitors survive enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using telviVia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Adapter 1 drives two monitors (EDID in the registry for the first only), adapter 2 one.
    /// </summary>
    public class TvDisplays : IDisposable
    {
        /// <summary>
        /// Driver prefix shared by the Enum entries' Driver values and the monitor IDs in Load. A
        /// monitor whose ID ends in Drv + "0001" matches the Enum instance whose Driver value is
        /// the same.
        /// </summary>
        const string Drv = @"{4d36e96e-e325-11ce-bfc1-08002be10318}\";
        const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\DISPLAY\TVA1234", VideoKey = @"System\CurrentControlSet\Control\Video\{TV1}";
        const string D1 = @"\\.\DISPLAY1", D2 = @"\\.\DISPLAY2";

        public TvDisplays()
        {
            // No monitor in Load names driver 0009. The expected output shows only instance 1's
            // EDID (TVA, S-77, Tv One) being used.
            Edid("0", "0009", TvEdid.Make("ZZZ")); // the same model on another driver
            Edid("1", "0001", TvEdid.Make(ser: "S-77", name: "Tv One"));
            using (var k = Registry.LocalMachine.CreateSubKey(VideoKey + @"\0000"))
            {
                k.SetValue("DriverDate", "5-6-2020");
                // A multi-string holding only "tvdrv". With this value GenericDriver in TvSystem
                // expects no generic driver, which gives gFalse for DISPLAY1.
                k.SetValue("InstalledDisplayDrivers", new[] { "tvdrv" });
            }
        }

        static void Edid(string instance, string driver, byte[] edid)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(EnumKey + @"\" + instance))
            using (var p = k.CreateSubKey("Device Parameters"))
            {
                k.SetValue("Driver", Drv + driver);
                p.SetValue("EDID", edid);
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from the constructor's
        /// keys and these deletes leave nothing behind.
        /// </summary>
        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(EnumKey);
            Registry.LocalMachine.DeleteSubKeyTree(VideoKey);
        }

        /// <summary>
        /// The current line carries width, height, frequency, a fourth field and a position.
        /// DISPLAY2's position 1920,0 shows up in Show's output.
        /// </summary>
        static List<DisplayDevInfo> Load(string current = "1920|1080|60|0|0|0")
        {
            Stub.Load(@"adapter|\\.\DISPLAY1|Tv Adapter|0x5|PCI\TV1|\Registry\Machine\" + VideoKey + @"\0000",
                @"monitor|m0|M|0x3|MONITOR\TVA1234\" + Drv + "0001",
                @"monitor|m1|M|0x3|MONITOR\TVB0000\" + Drv + "0002",
                "current|" + current, "mode|1920|1080|60|0", "mode|1280|720|60|0",
                "mode|1920|1080|60|1", "mode|1920|1080|60|2", "mode|1920|1080|60|3", "mode|1920|1080|60|5",
                @"adapter|\\.\DISPLAY2|Tv Adapter 2|0x1|PCI\TV2|\Registry\Machine\System\TV2",
                @"monitor|m0|M|0x3|MONITOR\TVC0000\" + Drv + "0003",
                "current|1280|1024|60|0|1920|0", "mode|1280|1024|60|0");
            return Enum();
        }

        static List<DisplayDevInfo> Enum()
        {
            Assert.True(Displays.EnumDisplayDevices(out var list));
            return list;
        }

        static string Current()
        {
            // dmSize is set before the call, as EnumDisplaySettings requires.
            var m = new Win32.DEVMODE { dmSize = 220 };
            Win32.EnumDisplaySettings(D1, Win32.ENUM_CURRENT_SETTINGS, ref m);
            return $"{m.dmPelsWidth}x{m.dmPelsHeight}@{m.dmDisplayFrequency} o{m.dmDisplayOrientation}";
        }

        /// <summary>
        /// DispID is shown in hex; in every expectation here it equals monitor index times 0x10000
        /// plus adapter index, e.g. B's second monitor is 10001.
        /// </summary>
        static string Show(DisplayDevInfo d) => $"{d.DeviceName} {d.DispID:X} {d.Position.x},{d.Position.y} " +
            $"{d.Resolution.width}x{d.Resolution.height} o{d.Orientations} {d.AdapterDescription} '{d.AdapterDriverDate}' " +
            $"g{d.IsUsingGenericVideoDriver} c{d.IsCloneMode} {d.Manufacturer} {d.SerialNumber} {d.PnpID} {d.Description}";

        [Fact]
        public void EnumeratesMonitors()
        {
            // The second monitor has no EDID, so its fields fall back to serial 00000000 and
            // "Plug&Play Monitor". DISPLAY2's Video path has no registry key, which gives an empty
            // driver date and gTrue.
            Assert.Equal(new[] {
                D1 + " 0 0,0 1920x1080 o15 Tv Adapter '5-6-2020' gFalse cTrue TVA S-77 TVA1234 Tv One",
                D1 + " 10000 0,0 1920x1080 o15 Tv Adapter '5-6-2020' gFalse cTrue  00000000  Plug&Play Monitor",
                D2 + " 1 1920,0 1280x1024 o1 Tv Adapter 2 '' gTrue cFalse  00000000  Plug&Play Monitor" },
                Load().Select(Show));
        }

        /// <summary>
        /// 800x600 is not among DISPLAY1's mode lines, so the change fails and the mode stays at
        /// 1920x1080@60.
        /// </summary>
        [Theory]
        [InlineData(1280u, 720u, 60u, true, "1280x720@60 o0")]
        [InlineData(1080u, 1920u, 75u, true, "1920x1080@60 o0")] // the current size: no change
        [InlineData(800u, 600u, 60u, false, "1920x1080@60 o0")]
        public void ChangeResolution(uint w, uint h, uint f, bool ok, string after)
        {
            Assert.Equal(ok, Load()[0].ChangeResolution(w, h, f));
            Assert.Equal(after, Current());
        }

        [Fact]
        public void ChangeOrientation()
        {
            var d = Load()[0];
            // The loop ends with 0 so orientations 1 to 3 are each set and then undone. The size
            // reads 1920x1080 after every step.
            foreach (uint o in new uint[] { 1, 2, 3, 0 })
            {
                Assert.True(d.ChangeOrientation(o));
                Assert.Equal("1920x1080@60 o" + o, Current());
            }
            // 5 is refused even though a 1920x1080 mode line ends in 5.
            Assert.False(d.ChangeOrientation(5));
        }

        [Fact]
        public void SetToPreferedResolution()
        {
            // The current 1280x720@75 differs from the EDID's preferred timing, which has the
            // default clock and is read as 1920x1080@60.
            var d = Load("1280|720|75|0|0|0")[0];
            Assert.False(d.IsPreferedResolution);
            Assert.True(d.SetToPreferedResolution());
            Assert.Equal("1920x1080@60 o0", Current());
            // The list is enumerated again because the earlier DisplayDevInfo was built before the
            // change.
            Assert.True(Enum()[0].IsPreferedResolution);
        }

        /// <summary>
        /// Each device is written as name:DispID in hex, with "c" added when IsCloneMode is set.
        /// </summary>
        static string Kept(params string[] lines)
        {
            Stub.Load(lines);
            return string.Join(" ", Enum().Select(d => $"{d.DeviceName}:{d.DispID:X}{(d.IsCloneMode ? "c" : "")}"));
        }

        [Theory]
        [InlineData("0x1", "0x1", "A:0 A:10000")]
        [InlineData("0x0", "0x0", "A:10000")] // monitor 0 only when attached, later ones always
        [InlineData("0x1", "0x3", "A:10000")] // flag 0x2 on one monitor only: that one, no clone
        public void MonitorsKept(string f0, string f1, string kept)
        {
            Assert.Equal(kept, Kept("adapter|A|A|0x1|PCI|", "monitor|m0|M|" + f0 + @"|MONITOR\X\0", "monitor|m1|M|" + f1 + @"|MONITOR\X\0"));
        }

        [Theory]
        [InlineData("0x04000001", "A:0 B:10001")]
        [InlineData("0x04000000", "B:10001")]
        [InlineData("0x02000000", "B:10001")]
        public void AdaptersKept(string flags, string kept)
        {
            // When A's flags leave it out, B's second monitor keeps DispID 10001; B's first
            // monitor has flags 0x0 and is dropped.
            Assert.Equal(kept, Kept("adapter|A|A|" + flags + "|PCI|", @"monitor|m0|M|0x1|MONITOR\X\0", @"monitor|m1|M|0x1|MONITOR\X\0",
                "adapter|B|B|0x1|PCI|", @"monitor|m0|M|0x0|MONITOR\X\0", @"monitor|m1|M|0x1|MONITOR\X\0"));
        }
    }
}
