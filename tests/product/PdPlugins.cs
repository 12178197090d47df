/*
 * Checks the updater and preferences plugins on rigs with a minimal VCP table. The updater test
 * writes the product name, version and build under the machine key before Start, then checks the
 * collected info and the update URL. The preferences tests create melbeRel.Preferences on the
 * config. They drive it through the kiosk plugin's data items and its SetPreference and
 * GetPreference calls, and check that values reach the app settings.
 */
using System.Collections.Generic;
using System.Linq;
using DTuneInterface;
using Microsoft.Win32;
using product;
using Xunit;

namespace Tests
{
    public class PdPlugins
    {
        [Fact]
        public void UpdaterCollectsProductInfo()
        {
            // C9h is seeded with 0x0105, which comes out below as firmware text 1.05.
            var rig = new Rig("(vcp(10 C9))", "10|50|100", "C9|0x0105|0xFFFF");
            using (var key = Registry.LocalMachine.CreateSubKey(SConsts.RegKeyBase))
            {
                key.SetValue(RegValues.AppNameTag, "P201S Touch Smart Display");
                key.SetValue(RegValues.VersionTag, "2.10.0.0005");
                key.SetValue(RegValues.BuildInfoTag, "B77");
            }
            rig.Start();
            Assert.Equal("P201S Touch Smart Display", rig.Data("Updater", "AppTitle"));
            Assert.Equal(true, rig.Data("Updater", "IsTouchSmart"));

            object info = null;
            // The call fills info with a VersionInfo and also publishes each field as Updater
            // data.
            Assert.True(rig.Config.Call("Updater", "CollectProductInfo", ref info));
            Assert.IsType<melbeRel.VersionInfo>(info);
            Assert.Equal(new object[] { "P201S Touch Smart Display", "2.10.0.0005", "B77", "1.05" },
                new[] { "AppName", "Version", "Build", "PIPFirmware" }.Select(k => rig.Data("Updater", k)));
            // The URL starts with the base address and the build as the first query parameter, and
            // carries the version as another parameter.
            string url = (string)rig.Data("Updater", "UpdateUrl");
            Assert.StartsWith(SConsts.UpdateBaseUrl + "?BUILD=B77&", url);
            Assert.Contains("&VER=2.10.0.0005", url);
        }

        /// <summary>
        /// Transparency comes from the saved setting when it is a percentage, 0 otherwise.
        /// </summary>
        [Theory]
        [InlineData(100d, 100d)]
        [InlineData(100.5, 0d)]
        public void PreferencesTransparency(double saved, double shown)
        {
            var rig = new Rig("(vcp(10))", "10|50|100");
            // The saved value is in place before Preferences is built, and the data item reflects
            // it right after construction.
            Assert.True(rig.Config.SetAppSettings("Transparency", saved));
            new melbeRel.Preferences(rig.Config);
            Assert.Equal(shown, rig.Data("KIOSK_PLUGIN", "Transparency"));

            rig.Config.GetData("KIOSK_PLUGIN", "Transparency").Value = 35d;
            // Reload rereads the stored settings, so 35 must have been persisted and not only held
            // in memory.
            product.Properties.Settings.Default.Reload();
            Assert.Equal(35d, rig.Config.GetAppSettings("Transparency", null));
        }

        [Fact]
        public void PreferencesCommandsAndLanguages()
        {
            var rig = new Rig("(vcp(10))", "10|50|100");
            new melbeRel.Preferences(rig.Config);
            // SetPreference takes a KeyValuePair<string, object>, converts the text 120 to the
            // setting's int, and replaces p with the outcome.
            object p = new KeyValuePair<string, object>("OSDXPos", "120");
            Assert.True(rig.Config.Call("KIOSK_PLUGIN", "SetPreference", ref p));
            Assert.Equal(true, p);
            p = "OSDXPos";
            rig.Config.Call("KIOSK_PLUGIN", "GetPreference", ref p);
            Assert.Equal(120, p);

            // Each is refused with false: a plain string, a pair of another generic type, an
            // unknown setting, and a value that does not convert.
            foreach (object wrong in new object[] { "OSDXPos=5", new KeyValuePair<string, int>("OSDXPos", 5),
                new KeyValuePair<string, object>("NoSuchSetting", 5), new KeyValuePair<string, object>("OSDXPos", "left") })
            {
                p = wrong;
                rig.Config.Call("KIOSK_PLUGIN", "SetPreference", ref p);
                Assert.Equal(false, p);
            }
            // The refused values left the earlier 120 in place.
            Assert.Equal(120, rig.Config.GetAppSettings("OSDXPos", null));
            // A name that is not a string gives null.
            p = 7;
            rig.Config.Call("KIOSK_PLUGIN", "GetPreference", ref p);
            Assert.Null(p);

            var languages = (IEnumerable<string>)rig.Config.GetData("KIOSK_PLUGIN", "Language").Values;
            Assert.Contains("English", languages);
            Assert.Contains("Deutsch", languages);
        }
    }
}
