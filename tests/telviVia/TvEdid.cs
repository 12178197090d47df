using System;
using System.Text;
using telviVia;
using Xunit;

namespace Tests
{
    public class TvEdid
    {
        /// <summary>
        /// A 128-byte EDID: maker letters, product 0x1234, serial bytes A1 B2 C3 D4, a 1920x1080
        /// timing (2200x1125 total, clock in 10 kHz) marked preferred or not, and optional 0xFF
        /// serial and 0xFC name descriptors.
        /// </summary>
        public static byte[] Make(string mfg = "TVA", string ser = null, string name = null, int clock = 14850, bool pref = true)
        {
            var b = new byte[128];
            int v = (mfg[0] - 64) << 10 | (mfg[1] - 64) << 5 | (mfg[2] - 64);
            b[8] = (byte)(v >> 8); b[9] = (byte)v; b[10] = 0x34; b[11] = 0x12;
            b[12] = 0xA1; b[13] = 0xB2; b[14] = 0xC3; b[15] = 0xD4;
            b[24] = (byte)(pref ? 0x0A : 0x08);
            new byte[] { (byte)clock, (byte)(clock >> 8), 0x80, 0x18, 0x71, 0x38, 0x2D, 0x40 }.CopyTo(b, 54);
            Text(b, 72, 0xFF, ser);
            Text(b, 90, 0xFC, name);
            return b;
        }

        static void Text(byte[] b, int at, byte tag, string s)
        {
            if (s == null) return;
            b[at + 3] = tag;
            Encoding.ASCII.GetBytes((s + "\n").PadRight(13)).CopyTo(b, at + 5);
        }

        [Theory]
        [InlineData("TVA", "S-77", "S-77")]
        [InlineData("ACR", "S-77", "MMS-77")]
        [InlineData("ZYX", null, "A1B2C3D4")]
        public void SerialAndPnpId(string mfg, string ser, string serial)
        {
            var e = new EDID(Make(mfg, ser));
            Assert.Equal(serial + " " + mfg + "1234", e.SerialNumber + " " + e.PnpId);
        }

        [Theory]
        [InlineData(14600, true, "True 1920x1080@60")] // 58.99 Hz
        [InlineData(15100, true, "True 1920x1080@60")] // 61.01 Hz
        [InlineData(14350, true, "True 1920x1080@58")]
        [InlineData(0, true, "True 1920x1080@0")]
        [InlineData(14850, false, "False 1x2@3")]
        public void PreferedTiming(int clock, bool pref, string expected)
        {
            uint h = 1, v = 2, f = 3;
            bool ok = new EDID(Make(clock: clock, pref: pref)).GetPreferedResolution(ref h, ref v, ref f);
            Assert.Equal(expected, $"{ok} {h}x{v}@{f}");
        }

        [Fact]
        public void SameEdidByContent()
        {
            var e = new EDID(Make(ser: "S-77"));
            Assert.Equal("True True False False", $"{e.IsSameEdid(Make(ser: "S-77"))} {e.IsSameEdid(new EDID(Make(ser: "S-77")))} " +
                $"{e.IsSameEdid(Make(ser: "S-78"))} {e.IsSameEdid(new EDID(Make()))}");
        }

        [Fact]
        public void ShortBufferIsNoEdid()
        {
            var b = Make(ser: "S-77", name: "Tv One");
            Array.Resize(ref b, 127);
            var e = new EDID(b);
            uint h = 1, v = 2, f = 3;
            Assert.Equal("|00000000||Plug&Play Monitor|False",
                $"{e.Manufacturer}|{e.SerialNumber}|{e.PnpId}|{e.Description}|{e.GetPreferedResolution(ref h, ref v, ref f)}");
        }
    }
}
