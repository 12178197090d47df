/*
 * Unit tests of melbeRel's culture lookups, pipe reply decoding and update-URL building, each
 * checked against fixed expected values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using melbeRel;
using Xunit;

namespace Tests
{
    public class MelClient
    {
        [Fact]
        public void Cultures()
        {
            Assert.Equal(new[] { "English", "français", "français (Canada)", "Deutsch", "Nederlands", "中文(中华人民共和国)",
                "中文(简体) 旧版", "中文(简体)", "中文(繁體) 舊版", "中文(繁體)", "dansk", "italiano", "日本語", "한국어", "polski",
                "Português", "Português (Brasil)", "русский", "español", "euskara", "català", "galego" },
                SupportedCultures.GetListNativeLanguageNames());
            // Basque (LCID 1069, eu-ES) counts as supported but resolves to Spanish, both by
            // native name and by LCID.
            Assert.Equal("es", SupportedCultures.GetCultureFromNativeName("euskara"));
            Assert.Equal("es", SupportedCultures.GetSupportedCulture(1069).Name);
            // The result for Japanese (1041) follows the current UI culture. The culture is
            // switched for the call and restored in finally so later tests are unaffected.
            var ui = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            try { Assert.Equal("ja-JP", SupportedCultures.GetSupportedCulture(1041).Name); }
            finally { Thread.CurrentThread.CurrentUICulture = ui; }
            Assert.True(SupportedCultures.IsCultureSupported(1069));
            // Though 1041 resolved to ja-JP above, it is not among the supported LCIDs.
            Assert.False(SupportedCultures.IsCultureSupported(1041));
            Assert.True(SupportedCultures.IsCultureSupported("eu-ES"));
            // Native names are not accepted as culture names.
            Assert.False(SupportedCultures.IsCultureSupported("euskara"));
        }

        // A reply shorter than the struct decodes as the default struct.
        [Fact]
        public void ShortReplyDecodesAsDefault()
        {
            // Only 8 bytes are given, half the 16 that cbSize claims.
            var data = (MARSHAL_DWORD)new DTPipePacket().Decode(DTuneSrvcType.WMI_Brightness_Get, new byte[] { 16, 0, 0, 0, 7, 0, 0, 0 });
            Assert.Equal("0 0", $"{data.cbSize} {data.SrvcType}");
        }

        [Fact]
        public void UpdateUrl()
        {
            var v = new VersionInfo("http://upd.test/check? ");
            v.IncludeParam("OS", "10");
            v.IncludeParam("MFG", "a");
            v.IncludeParam("XTRA", "1");
            v.IncludeParam("VER", "");
            v.IncludeParam("BUILD", "5");
            v.IncludeParam("MFG", "b");
            v.IncludeParam("NDevDesc", "R&D=1+2 ü");
            // Parameters come out sorted by name, with the two MFG values joined by a comma and
            // VER and XTRA left out. The space after the base is removed, and values are
            // percent-encoded from UTF-8 (ü as %C3%BC, space as %20).
            Assert.Equal("http://upd.test/check?BUILD=5&MFG=a%2Cb&NDevDesc=R%26D%3D1%2B2%20%C3%BC&OS=10", v.ToUpdateUrl());
        }
    }
}
