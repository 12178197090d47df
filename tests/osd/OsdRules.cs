/*
 * Checks the scaler rules against a fake DDC plugin: decoding of scan codes and mode codes, how a
 * game menu state is read from VCP E0h, and how a pending mode set is resolved. FakeScaler keeps
 * VCP values in a dictionary. GetDdcRange reads that dictionary and SendVCPCommand writes it. Its
 * Controller helper registers the fake under the DDC plugin name in a Rig, so a ScalarController
 * built on that config reaches it. Tests change the dictionary directly between calls to drive the
 * controller.
 */
using System.Collections.Generic;
using DTuneInterface;
using DTuneInterface.Plugin;
using product;
using product.scalar;
using Xunit;
using I = product.scalar.ScalarGameMenuItem;
using S = product.scalar.ScalarGameState;

namespace Tests
{
    /// <summary>A scaler the test holds; Frozen, it takes no writes (a switch not done).</summary>
    class FakeScaler : IDdc
    {
        /// <summary>
        /// E0h and E1h start at zero and 60h at 0x03, which ToScalarMode maps to PC in the decode
        /// test; IsCapSupported answers from these keys, so only codes present here count as
        /// supported.
        /// </summary>
        public readonly Dictionary<int, int> Vcp = new Dictionary<int, int> { { 0xE0, 0 }, { 0xE1, 0 }, { 0x60, 0x03 } };
        /// <summary>
        /// Set by the pending-mode test so a requested mode never shows up in 60h and the set stays
        /// pending.
        /// </summary>
        public bool Frozen;

        public PluginStatus Status => PluginStatus.Ready;
        public event PluginChanged m_PluginChanged;
        public List<int> GetCapSupportedValues(uint dispId, int vcp) => new List<int>();
        public bool IsCapSupported(uint dispId, int vcp) => Vcp.ContainsKey(vcp);

        /// <summary>
        /// Reports the stored value as cur with max fixed at 0xFFFF and min left as the caller
        /// passed it; an unknown code returns false and leaves all three untouched.
        /// </summary>
        public bool GetDdcRange(uint dispId, int vcp, ref int min, ref int max, ref int cur)
        {
            int value;
            if (!Vcp.TryGetValue(vcp, out value))
                return false;
            cur = value;
            max = 0xFFFF;
            return true;
        }

        public void SendVCPCommand(uint dispId, int vcp, short value)
        {
            // The short is cast to ushort before it is stored, so a value above 0x7FFF sent as a
            // negative short is kept as its unsigned 16-bit form, e.g. (short)0xE079 reads back as
            // 0xE079 rather than a negative int.
            if (!Frozen)
                Vcp[vcp] = (ushort)value;
        }

        /// <summary>
        /// No named DDC calls are served; callers get false and a null result.
        /// </summary>
        public bool CallDdc(string cmd, uint dispId, object param, out WorkItemResult result)
        {
            result = null;
            return false;
        }

        public static ScalarController Controller(FakeScaler scaler)
        {
            // The rig starts from the shared Osd capabilities and VCP table; the fake is
            // registered under the DDC plugin name so lookups through rig.Config reach it.
            Rig rig = new Rig(Osd.Caps, Osd.Vcps);
            DisplayInfoManager displays = new DisplayInfoManager(rig.Config);
            rig.Config.Register(PluginNames.DDCPlugin, typeof(IPlugin), scaler);
            return new ScalarController(rig.Config, displays.GetControlDisplayInfo());
        }
    }

    public class OsdRules
    {
        [Fact]
        public void ScanCodesAndModeCodesDecode()
        {
            Assert.Equal(ScalarCommand.Minus, 0xE00078u.ToCommand());
            Assert.Equal(ScalarCommand.Plus, 0xE00079u.ToCommand());
            Assert.Equal(ScalarCommand.Select, 0xE0007Au.ToCommand());
            Assert.Equal(ScalarCommand.Exit, 0xE0007Bu.ToCommand());
            // 0xE00018 also decodes to Select, yet the round trip through ToScanCode gives
            // 0xE0007A for Select, so each command has a single canonical scan code.
            Assert.Equal(ScalarCommand.Select, 0xE00018u.ToCommand());
            foreach (ScalarCommand c in new[] { ScalarCommand.Select, ScalarCommand.Exit, ScalarCommand.Plus, ScalarCommand.Minus })
                Assert.Equal(c, c.ToScanCode().ToCommand());
            Assert.Equal(0xE0007Au, ScalarCommand.Select.ToScanCode());

            // The same code 0xE00018 read as an auto switch gives Game; for VCP 60h, 0x11 and 0x13
            // map to Game, 0x03 to PC and the unlisted 0x0F to Unknown.
            Assert.Equal(ScalarMode.Game, 0xE00018u.FromAutoSwitch());
            Assert.Equal(ScalarMode.PC, 0xE00019u.FromAutoSwitch());
            Assert.Equal(ScalarMode.PC, 0x03.ToScalarMode());
            Assert.Equal(ScalarMode.Game, 0x11.ToScalarMode());
            Assert.Equal(ScalarMode.Game, 0x13.ToScalarMode());
            Assert.Equal(ScalarMode.Unknown, 0x0F.ToScalarMode());
        }

        [Fact]
        public void GameMenuStateComesFromE0()
        {
            FakeScaler scaler = new FakeScaler();
            ScalarController c = FakeScaler.Controller(scaler);
            // Each tuple is an E0h value with the state and item expected from it; the rows show
            // the high byte choosing the state (02 Adjust, 01 MenuOn, 00 MenuOff, 03 GameOff) and,
            // under Adjust, the low byte choosing the item, with 0x99 giving Invalid and 0xFFFF
            // giving PCMode.
            foreach (var (e0, state, item) in new[]
            {
                (0x0210, S.Adjust, I.Brightness), (0x0212, S.Adjust, I.Contrast), (0x0214, S.Adjust, I.WhitePoint),
                (0x0262, S.Adjust, I.Volume), (0x0204, S.Adjust, I.RestoreDefault), (0x0260, S.Adjust, I.PCMode),
                (0x0299, S.Adjust, I.Invalid), (0xFFFF, S.Adjust, I.PCMode), (0x0110, S.MenuOn, I.Invalid),
                (0x0010, S.MenuOff, I.Invalid), (0x0310, S.GameOff, I.Invalid),
            })
            {
                // Nothing is reset between rows, so each GetGameState call must read E0h afresh
                // for the next row to pass.
                scaler.Vcp[0xE0] = e0;
                ScalarGameMenu menu = c.GetGameState(0);
                Assert.Equal(state, menu.State);
                Assert.Equal(item, menu.Menu);
            }
            // The last row wrote 0x0010, and VCP reports that raw E0h value.
            Assert.Equal(0x10, c.GetGameState(0).VCP);
        }

        [Fact]
        public void PendingSetEndsOnlyWithItsModeAndHoldsAgainstSync()
        {
            FakeScaler scaler = new FakeScaler { Frozen = true };
            ScalarController c = FakeScaler.Controller(scaler);
            // Built on the frozen scaler, so a set mode never lands in 60h.
            ScalarModeManager m = new ScalarModeManager(c, 0, true);
            int changed = 0;
            m.ModeChanged += (s, e) => changed++;

            // With writes dropped the set stays pending, and Mode reads Unknown meanwhile.
            m.Mode = ScalarMode.Game;
            Assert.True(m.IsPending);
            Assert.Equal(ScalarMode.Unknown, m.Mode);
            // A PC reading does not end a pending Game set. Only the matching Game reading clears
            // it, and that call returns PC. ModeChanged is not raised at any point.
            Assert.Equal(ScalarMode.Unknown, m.UpdateCachedMode(ScalarMode.PC));
            Assert.True(m.IsPending);
            Assert.Equal(ScalarMode.PC, m.UpdateCachedMode(ScalarMode.Game));
            Assert.False(m.IsPending);
            Assert.Equal(0, changed);

            // The controller follows the same rule: after SetMode(Game), a sync leaves GetMode at
            // Unknown, and only once UpdateMode reports Game does a sync yield a known mode, PC
            // here.
            c.SetMode(ScalarMode.Game);
            c.SyncMode();
            Assert.Equal(ScalarMode.Unknown, c.GetMode());
            c.UpdateMode(ScalarMode.Game);
            c.SyncMode();
            Assert.Equal(ScalarMode.PC, c.GetMode());
        }
    }
}
