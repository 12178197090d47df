/*
 * Runs the config manager's window-procedure handling against a rig whose monitor has scaler codes
 * E0h and E1h and display modes on DCh. Osd holds that monitor's capability string and VCP table,
 * with helpers that read and write VCP values through the rig's DDC plugin and push notifications
 * into the config. Power reads the active power scheme, UiCmds counts ShowMainUI requests, and
 * AboutConfig counts About requests. Each test opens a WndProc on the config, sends commands or
 * notifications, and then checks VCP values, data items, settings, or the system state that Game
 * mode changes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using DTuneInterface;
using DTuneInterface.DTuneInternal;
using DTuneInterface.Plugin;
using DTuneInterface.VM;
using product;
using telviVia.VM;
using Xunit;

namespace Tests
{
    /// <summary>A monitor with a Nisene scaler (E0, E1) and display modes (DC).</summary>
    static class Osd
    {
        /// <summary>
        /// 60h offers 03 and 11 and DCh offers 00, 03 and 05. Each Vcps entry is code, current
        /// value and maximum joined by bars.
        /// </summary>
        public const string Caps = "vcp(04 10 12 60(03 11) 62 DC(00 03 05) E0 E1)";
        public static readonly string[] Vcps = { "10|50|100", "12|50|100", "60|3|255", "62|30|100", "DC|0|7", "E0|0|65535", "E1|0|65535" };

        public static Rig Start() => new Rig(Caps, Vcps).Start();

        /// <summary>
        /// DispID of the display the studio plugin currently controls; every VCP helper addresses
        /// that display.
        /// </summary>
        static uint Disp(Rig r) => ((IDisplayManager)r.Config.GetPlugin("StudioPlugin")).GetControlDisplayInfo().DispID;
        static IDdc Ddc(Rig r) => (IDdc)r.Config.GetPlugin("DDCPlugin");

        /// <summary>
        /// Fails the test when the code cannot be read, so a returned value is always a real
        /// reading.
        /// </summary>
        public static int Vcp(Rig r, int code)
        {
            int min = 0, max = 0, cur = 0;
            Assert.True(Ddc(r).GetDdcRange(Disp(r), code, ref min, ref max, ref cur));
            return cur;
        }

        /// <summary>
        /// The value is narrowed to short: 0x0210 fits, while anything above 0x7FFF wraps to a
        /// negative short before sending.
        /// </summary>
        public static void SetVcp(Rig r, int code, int value) => Ddc(r).SendVCPCommand(Disp(r), code, (short)value);

        /// <summary>
        /// wparam travels in MSG_PARAMS with the second value set to 0.
        /// </summary>
        public static void Note(Rig r, DTuneNotification msg, uint wparam) =>
            r.Config.Notify(r, new DTuneNotificationArgs(msg, new MSG_PARAMS(wparam, 0)));

        /// <summary>
        /// A Command notification carries the command id and its parameter as a two-element array.
        /// </summary>
        public static void Command(Rig r, uint command, object param) =>
            r.Config.Notify(r, new DTuneNotificationArgs(DTuneNotification.Command, new object[] { command, param }));

        /// <summary>
        /// Searches the runtime type and then each base type in turn for a non-public instance
        /// field, so private fields declared on a base class are found.
        /// </summary>
        public static object Field(object o, string name, Type t = null)
        {
            FieldInfo f = (t = t ?? o.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return f != null ? f.GetValue(o) : Field(o, name, t.BaseType);
        }

        /// <summary>
        /// Disposes the tray's NotifyIcon; the null-conditional call skips a tray whose notify icon
        /// is null.
        /// </summary>
        public static void DropTray(Rig r) => ((IDisposable)Field(Field(r.Config, "m_TrayIcon"), "m_notifyicon"))?.Dispose();
    }

    /// <summary>The power button's action (AC) in the active scheme.</summary>
    static class Power
    {
        [DllImport("powrprof.dll")]
        static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);

        [DllImport("powrprof.dll")]
        static extern uint PowerReadACValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, out uint value);

        public static uint ButtonAction()
        {
            Guid buttons = new Guid("4f971e89-eebd-4455-a8de-9e59040e7347"), action = new Guid("7648efa3-dd9c-4e3e-b566-50f929386280");
            IntPtr scheme;
            uint value;
            PowerGetActiveScheme(IntPtr.Zero, out scheme);
            // Only a zero status passes; the value returned is the AC index of the setting in the
            // active scheme.
            Assert.Equal(0u, PowerReadACValueIndex(IntPtr.Zero, scheme, ref buttons, ref action, out value));
            return value;
        }
    }

    /// <summary>The UIManager's ShowMainUI, counted.</summary>
    class UiCmds : ICmdCollection
    {
        public int Shown;

        /// <summary>
        /// Any other command name yields null; each run of the ShowMainUI command increments Shown.
        /// </summary>
        public IPelbenexCommand GetCommand(string name) => name == "ShowMainUI" ? new pelbenexCommand(p => ++Shown) : null;

        public static UiCmds On(Rig r)
        {
            UiCmds ui = new UiCmds();
            // Registered under the UI manager name so the config finds this collection when it
            // asks for ShowMainUI.
            r.Config.Register(PluginNames.UIManager, typeof(ICmdCollection), ui);
            return ui;
        }
    }

    class AboutConfig : ConfigManager_RALRALOR
    {
        public int About;
        public AboutConfig(IPelbenexApp app) : base(app) { }
        /// <summary>
        /// Counts each About request so the test can check that command 44257 reaches it.
        /// </summary>
        public override void ShowAboutBox() => About++;
    }

    public class OsdWndProc
    {
        [Fact]
        public void CommandsSetTheModeShowAndAbout()
        {
            Rig rig = new Rig(Osd.Caps, Osd.Vcps);
            AboutConfig config = new AboutConfig(rig);
            // The counting config replaces rig.Config before Start, so the started rig runs on it.
            rig.Config = config;
            rig.Start();
            UiCmds ui = UiCmds.On(rig);
            // The WndProc exists only inside this block and is disposed at its end.
            using (new WndProc(rig.Config))
            {
                Assert.Equal(DisplayMode.NORMAL, rig.Data("DisplayManager", "mode"));
                // An unknown command id, and the mode command with a non-uint parameter, both
                // leave the mode at NORMAL.
                Osd.Command(rig, 12345u, (uint)DisplayMode.MOVIE);
                Osd.Command(rig, 44259u, "FOO");
                Assert.Equal(DisplayMode.NORMAL, rig.Data("DisplayManager", "mode"));

                // With a uint parameter, 44259 sets MOVIE. It lands as DCh 3, the 03 in the
                // capability list. The VCP value and the saved setting are polled for rather than
                // read once.
                Osd.Command(rig, 44259u, (uint)DisplayMode.MOVIE);
                Assert.True(Rig.Until(() => Osd.Vcp(rig, 0xDC) == 3));
                Assert.True(Rig.Until(() => DisplayMode.MOVIE.Equals(rig.Config.GetAppSettings("DisplayMode", null))));

                // 44258 opens the main UI and leaves a tray icon behind, which is disposed at
                // once.
                Osd.Command(rig, 44258u, 0u);
                Assert.Equal(1, ui.Shown);
                Assert.NotNull(Osd.Field(rig.Config, "m_TrayIcon"));
                Osd.DropTray(rig);

                // 44257 reaches ShowAboutBox; the ClearShortcut notification afterwards must be
                // handled without throwing.
                Osd.Command(rig, 44257u, 0u);
                Assert.Equal(1, config.About);
                rig.Config.Notify(rig, new DTuneNotificationArgs(DTuneNotification.ClearShortcut, null));
            }
        }

        [Fact]
        public void ScalarModeButtonAndSwitchTogglePcAndGame()
        {
            Rig rig = Osd.Start();
            // Counted before any toggling; toggling must neither add nor drop volume listeners.
            int scalars = VolumeScalars(rig);
            using (new WndProc(rig.Config))
            {
                // Each button press flips 60h between 0x03 and 0x11 and applies or lifts the Game
                // side effects.
                Osd.Note(rig, DTuneNotification.ScalarModeButtonDown, 0);
                Assert.Equal(0x11, Osd.Vcp(rig, 0x60));
                AssertGame(true);
                Osd.Note(rig, DTuneNotification.ScalarModeButtonDown, 0);
                Assert.Equal(0x03, Osd.Vcp(rig, 0x60));
                AssertGame(false);

                // Auto-switch codes change the Game state without writing 60h: 0xE00018 enters it,
                // 0xE00017 leaves it, and 60h still reads 0x03.
                Osd.Note(rig, DTuneNotification.ScalarModeChanged, 0xE00018);
                AssertGame(true);
                Osd.Note(rig, DTuneNotification.ScalarModeChanged, 0xE00017);
                AssertGame(false);
                Assert.Equal(0x03, Osd.Vcp(rig, 0x60));
                Assert.Equal(scalars, VolumeScalars(rig));
            }
        }

        /// <summary>The scalers a volume change is written to.</summary>
        static int VolumeScalars(Rig r) => ((Delegate)Osd.Field(r.Config.GetData("DisplayManager", "volume"), "PropertyChanged"))
            ?.GetInvocationList().Count(d => d.Target is product.scalar.Scalar) ?? 0;

        [Fact]
        public void SelectAudioOnVespoliWritesE8()
        {
            // This monitor lists 10h, 60h, E2h and E8h, with E8h ranging from 0 to 1.
            Rig rig = new Rig("(vcp(10 60(03 11) E2 E8))", "10|50|100", "60|3|255", "E8|0|1").Start();
            using (new WndProc(rig.Config))
            {
                // SelectAudio with wparam 1 ends up as 1 in E8h.
                Osd.Note(rig, DTuneNotification.SelectAudio, 1);
                Assert.Equal(1, Osd.Vcp(rig, 0xE8));
            }
        }

        [Fact]
        public void KeysGoToE1AndTheNavigatorFollowsE0()
        {
            Rig rig = Osd.Start();
            OSDManager osd = (OSDManager)rig.Config.GetPlugin("OSDManager");
            Osd.SetVcp(rig, 0x10, 80);
            // The key is forwarded to E1h as 0xE000 plus the low byte of the scan code, so
            // 0xE00079 becomes 0xE079.
            osd.ParseScanCodeSilently(0xE00079, 0);
            Assert.Equal(0xE079, Osd.Vcp(rig, 0xE1) & 0xFFFF);
            // The data item still holds the 50 from startup; the direct write of 80 has not been
            // picked up.
            Assert.Equal(50d, rig.Data("DisplayManager", "brightness"));

            // 0x0210 is the Adjust/Brightness state from the E0 decoding; in that state each key
            // still goes to E1h, and afterwards brightness reads 80 from the monitor.
            Osd.SetVcp(rig, 0xE0, 0x0210);
            foreach (uint key in new uint[] { 0xE00078, 0xE0007A, 0xE0007B })
            {
                osd.ParseScanCodeSilently(key, 0);
                // For example, 0xE00078 leaves 0xE078 in the low word of E1h.
                Assert.Equal(0xE000 | (int)(key & 0xFF), Osd.Vcp(rig, 0xE1) & 0xFFFF);
            }
            Assert.Equal(80d, rig.Data("DisplayManager", "brightness"));
        }

        /// <summary>Game: sleep held off, power button off, input blocked; PC: all restored.</summary>
        static void AssertGame(bool game)
        {
            // Reads the stub's recorded blockinput state, the flags recorded from the exec call,
            // and the power button's AC action.
            Assert.Equal(game ? 1 : 0, Stub.State("blockinput"));
            Assert.Equal(game ? unchecked((int)0x80000003) : unchecked((int)0x80000000), Stub.State("exec"));
            Assert.Equal(game ? 0u : 1u, Power.ButtonAction());
        }
    }
}
