/*
 * Starts rigs from capability strings and seeded VCP tables, then checks how the display mode
 * manager turns modes into VCP writes, settings and registry profiles. Vcp reads a value back
 * through the DDC plugin for the controlled display, and Prof reads a profile value under the
 * current user's product key. Cmd calls a named display manager command and returns its updated
 * parameter, and Saved checks that a mode has reached both the app setting and the machine
 * registry. Mode changes are checked by polling Saved with Rig.Until.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DTuneInterface;
using DTuneInterface.Plugin;
using Microsoft.Win32;
using product;
using Xunit;

namespace Tests
{
    public class PdModes
    {
        const string Dmm = "DisplayManager";

        static IDdc Ddc(Rig rig) => (IDdc)rig.Config.GetPlugin("DDCPlugin");
        static uint Id(Rig rig) => ((IDisplayManager)rig.Config.GetPlugin("StudioPlugin")).GetControlDisplayInfo().DispID;

        static int Vcp(Rig rig, int code)
        {
            // cur starts at -1 so that an untouched value cannot pass for a reading of 0.
            int min = 0, max = 0, cur = -1;
            Assert.True(Ddc(rig).GetDdcRange(Id(rig), code, ref min, ref max, ref cur));
            return cur;
        }

        static object Prof(string profile, string name)
        {
            // Yields null when the profile key does not exist; the key is closed after each read.
            using (var key = Registry.CurrentUser.OpenSubKey(SConsts.RegKeyBase + "\\" + profile))
                return key?.GetValue(name);
        }

        static object Cmd(Rig rig, string cmd, object param)
        {
            // The call must succeed; the command's answer comes back in the same param.
            Assert.True(rig.Config.Call(Dmm, cmd, ref param));
            return param;
        }

        static bool Saved(Rig rig, DisplayMode mode) =>
            mode.Equals(rig.Config.GetAppSettings("DisplayMode", null))
            && rig.Config.GetRegInt(DataScope.eMachine, "CurrentMode", -1) == (int)mode;

        [Fact]
        public void MonitorWithDisplayModes()
        {
            // Seeds are code|current|max: brightness 40 of 100, contrast 60, white point 14h at 5,
            // volume 62h at 30, and DCh at 0.
            var rig = new Rig("(prot(monitor)type(LCD)vcp(10 12 14(02 05 08) 62 DC(00 03 05))mccs_ver(2.2))",
                "10|40|100", "12|60|100", "14|5|12", "62|30|100", "DC|0|7").Start();
            Assert.Equal(PluginStatus.Ready, Ddc(rig).Status);
            Assert.Equal(@"\\.\DISPLAY1", ((IDisplayManager)rig.Config.GetPlugin("StudioPlugin")).GetControlDisplayInfo().DeviceName);
            var mode = rig.Config.GetData(Dmm, "mode");
            Assert.Equal(new[] { DisplayMode.NORMAL, DisplayMode.MOVIE, DisplayMode.GAME }, ((IEnumerable<DisplayMode>)mode.Values).ToArray());
            Assert.Equal(40d, rig.Data(Dmm, "brightness"));
            Assert.Equal(60d, rig.Data(Dmm, "contrast"));
            Assert.Equal(ColorTemp.NATIVE_6500, rig.Data(Dmm, "colortemp"));
            // The volume data item is null even though 62h is listed, while the reset profile
            // still records 30 from it.
            Assert.Null(rig.Data(Dmm, "volume"));
            // First run: the reset profile holds the monitor's values, the volume from VCP 62h.
            Assert.Equal(new object[] { DisplayMode.NORMAL.ToString(), "40", "60", "NATIVE_6500", "30" },
                new[] { "Mode", "Brightness", "Contrast", "WhitePoint", "Volume" }.Select(n => Prof(DisplayModeItem.prof_reset, n)));

            // 14h offers 02, 05 and 08; K9300 is supported while K4000 is not, and a string is
            // refused rather than parsed.
            Assert.True((bool)Cmd(rig, "CheckWhitePointSupported", ColorTemp.K9300));
            Assert.False((bool)Cmd(rig, "CheckWhitePointSupported", ColorTemp.K4000));
            Assert.False((bool)Cmd(rig, "CheckWhitePointSupported", "K9300"));

            mode.Value = DisplayMode.GAME;
            Assert.True(Rig.Until(() => Saved(rig, DisplayMode.GAME)));
            // GAME is written as DCh 5, the last value in the DC list.
            Assert.Equal(5, Vcp(rig, 0xDC));

            // The brightness write reaches 10h at once, while the profile update is polled for.
            rig.Config.GetData(Dmm, "brightness").Value = 70d;
            Assert.Equal(70, Vcp(rig, 0x10));
            Assert.True(Rig.Until(() => "70".Equals(Prof(DisplayModeItem.prof_current, "Brightness"))));
            Assert.Equal("GAME", Prof(DisplayModeItem.prof_current, "Mode"));

            // Changed behind the program's back, then synced.
            Ddc(rig).SendVCPCommand(Id(rig), 0x10, 25);
            Ddc(rig).SendVCPCommand(Id(rig), 0x14, 8);
            Cmd(rig, "SyncRALRALORSettings", null);
            Assert.Equal(25d, rig.Data(Dmm, "brightness"));
            Assert.Equal(ColorTemp.K9300, rig.Data(Dmm, "colortemp"));
        }

        /// <summary>
        /// Without VCP DCh a mode is its preset, in percent of each control's maximum; NORMAL's
        /// NATIVE white point is the stored reset one.
        /// </summary>
        [Fact]
        public void MonitorWithoutDisplayModes()
        {
            // 10h is 100 of 200, 12h is 30 of 60 and 14h is 8; the data is in percent, so both
            // read 50.
            var rig = new Rig("(vcp(10 12 14(05 08)))", "10|100|200", "12|30|60", "14|8|12").Start();
            var mode = rig.Config.GetData(Dmm, "mode");
            Assert.Equal(new[] { DisplayMode.NORMAL, DisplayMode.GAME, DisplayMode.MOVIE, DisplayMode.BESTIMAGE },
                ((IEnumerable<DisplayMode>)mode.Values).ToArray());
            Assert.Equal(50d, rig.Data(Dmm, "brightness"));
            Assert.Equal(50d, rig.Data(Dmm, "contrast"));

            mode.Value = DisplayMode.GAME;
            Assert.True(Rig.Until(() => Saved(rig, DisplayMode.GAME)));
            // GAME's preset: brightness 200 is 100% of 200, contrast 36 is 60% of 60, and white
            // point 5.
            Assert.Equal(new[] { 200, 36, 5 }, new[] { Vcp(rig, 0x10), Vcp(rig, 0x12), Vcp(rig, 0x14) });

            mode.Value = DisplayMode.NORMAL;
            Assert.True(Rig.Until(() => Saved(rig, DisplayMode.NORMAL)));
            // NORMAL: 180 is 90% of 200, and contrast 30 is 50% of 60.
            Assert.Equal(new[] { 180, 30, 8 }, new[] { Vcp(rig, 0x10), Vcp(rig, 0x12), Vcp(rig, 0x14) });
        }

        /// <summary>
        /// The DDC reset of the Reset command (ResetProc itself is WPF) restores the monitor's
        /// factory defaults through VCP 04h.
        /// </summary>
        [Fact]
        public void DdcResetWritesVcp04()
        {
            // Brightness moves from 40 to 70 so the reset has something to undo.
            var rig = new Rig("(vcp(04 10))", "10|40|100").Start();
            rig.Config.GetData(Dmm, "brightness").Value = 70d;
            // ResetDDC is private and takes the DDC plugin; afterwards brightness reads the seeded
            // 40 again.
            var reset = typeof(DisplayModeManager).GetMethod("ResetDDC", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True((bool)reset.Invoke(rig.Config.GetPlugin(Dmm), new object[] { Ddc(rig) }));
            Assert.Equal(40, Vcp(rig, 0x10));
        }
    }
}
