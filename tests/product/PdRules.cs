/*
 * Checks three rules of the base config. Capability strings are parsed into VCP codes and value
 * lists. Reads and writes use defined registry scopes. App settings are converted to their
 * declared types regardless of the current culture. The parsing test calls the DDC plugin's static
 * parser directly, and the other two build a rig only for its config.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using DTuneInterface;
using Microsoft.Win32;
using product;
using Xunit;

namespace Tests
{
    public class PdRules
    {
        [Theory]
        // Sections before and after vcp(...), value lists with inner spaces and none after ')'.
        [InlineData("(prot(monitor)type(LCD)model(ABC)cmds(01 0C E3)vcp(02 10 14(05 08 0B) 60( 0F 11 )DC(00 03)E0)mccs_ver(2.2)vcpname(E0(Boost)))",
            "2: 16: 20:5,8,11 96:15,17 220:0,3 224:")]
        [InlineData("(VCP(E2(00(01 02) 03) 10))", "226:0,3 16:")]
        [InlineData("(prot(monitor)cmds(01))", "")]
        public void CapabilitiesParsing(string caps, string codes)
        {
            // Codes come out in decimal, in input order, each with its value list; other sections,
            // vcpname included, are ignored, uppercase VCP is accepted, the nested E2(00(01 02)
            // 03) keeps only 0 and 3, and a string without vcp gives an empty result.
            var parsed = DDCPlugIn.DdcPlugin.ParseCapabilities(caps);
            Assert.Equal(codes, string.Join(" ", parsed.Select(c => c.Key + ":" + string.Join(",", c.Value))));
        }

        [Fact]
        public void RegistryScopes()
        {
            var config = new Rig("(vcp(10))", "10|50|100").Config;
            config.SetRegUInt32(DataScope.eMachine, "Both", 1);
            config.SetRegUInt32(DataScope.eUser, "Both", 2);
            config.SetRegUInt32(DataScope.eMachine, "MachineOnly", 3);
            // Writes under HL go to the current user's key.
            config.SetRegUInt32(DataScope.HL, "Written", 4);
            // HL reads the user value first and falls back to the machine value, so Both gives 2
            // and MachineOnly gives 3; eUser sees no machine value and returns the default -1.
            Assert.Equal(new[] { 2, 1, 2 }, new[] { DataScope.HL, DataScope.eMachine, DataScope.eUser }.Select(s => config.GetRegInt(s, "Both", -1)));
            Assert.Equal(new[] { 3, 3, -1 }, new[] { DataScope.HL, DataScope.eMachine, DataScope.eUser }.Select(s => config.GetRegInt(s, "MachineOnly", -1)));
            Assert.Equal(4, Registry.GetValue(Registry.CurrentUser.Name + "\\" + SConsts.RegKeyBase, "Written", null));
            // GetRegString returns the number as text, and an empty string for a missing name.
            Assert.Equal("3", config.GetRegString(DataScope.HL, "MachineOnly"));
            Assert.Equal("", config.GetRegString(DataScope.HL, "Missing"));
        }

        /// <summary>
        /// A value of another type is converted to the setting's type, whatever the user's culture.
        /// </summary>
        [Fact]
        public void AppSettingsConversion()
        {
            var config = new Rig("(vcp(10))", "10|50|100").Config;
            // The string game matches GAME despite its case, and the number 8 converts to K9300.
            Assert.True(config.SetAppSettings("DisplayMode", "game"));
            Assert.Equal(DisplayMode.GAME, config.GetAppSettings("DisplayMode", null));
            Assert.True(config.SetAppSettings("ColorTemp", 8));
            Assert.Equal(ColorTemp.K9300, config.GetAppSettings("ColorTemp", null));
            // A failed conversion returns false and keeps the old 50; an unknown name returns
            // false and reads back as the given default.
            Assert.False(config.SetAppSettings("Brightness", "bright"));
            Assert.Equal(50d, config.GetAppSettings("Brightness", null));
            Assert.False(config.SetAppSettings("NoSuchSetting", 1));
            Assert.Equal("none", config.GetAppSettings("NoSuchSetting", "none"));

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under de-DE the decimal separator is a comma, yet 62.5f must still store 62.5,
                // so the conversion must not depend on culture-formatted text.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(config.SetAppSettings("Brightness", 62.5f), "62.5f under de-DE");
                Assert.Equal(62.5, config.GetAppSettings("Brightness", null));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
