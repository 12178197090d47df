/*
 * Tests the menu builders: the WinForms menu tree DTMenuBuilder makes, with its handlers and tags,
 * and the byte layout MenuBuilder writes into the shared block through SharedMemoryWriter. The
 * layout tests write with a writer and read the same named block back through a second
 * SharedMemory while the writer still holds it. They then walk the bytes record by record with a
 * BinaryReader.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using melbeRel;
using telviVia;
using Xunit;

namespace Tests
{
    public class MelMenus
    {
        /// <summary>
        /// Block size mapped by both the writer and the reading view.
        /// </summary>
        const int Size = 4096;

        [Fact]
        public void BuildMenuKeepsTree()
        {
            string log = "";
            // Each handler appends its letter, so the final log shows which ran and in what order.
            EventHandler popup = (s, e) => log += "P";
            var items = DTMenuBuilder.BuildMenu(new[] { new MenuInfo("Sub", new[] {
                new MenuInfo("A", (s, e) => log += "A", "ta"), new MenuInfo("B", (s, e) => log += "B") }, popup) });
            var sub = Assert.Single(items);
            Assert.Equal("Sub", sub.Text);
            // An item given no tag gets an empty string, not null.
            Assert.Equal("", sub.Tag);
            Assert.Equal(new[] { "A", "B" }, new[] { sub.MenuItems[0].Text, sub.MenuItems[1].Text });
            Assert.Equal(new object[] { "ta", "" }, new[] { sub.MenuItems[0].Tag, sub.MenuItems[1].Tag });
            sub.MenuItems[1].PerformClick();
            sub.MenuItems[0].PerformClick();
            // OnPopup is protected, so it is called through reflection to raise the submenu's
            // Popup event.
            typeof(MenuItem).GetMethod("OnPopup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sub, new object[] { EventArgs.Empty });
            // B and A come from the two clicks in that order and P from the popup handler, so each
            // handler is bound to its own item.
            Assert.Equal("BAP", log);
        }

        // Writes with the writer, then returns a reader over the block and the bytes written.
        static BinaryReader Write(Action<SharedMemoryWriter> build, out int length)
        {
            using (var w = new SharedMemoryWriter(Size))
            {
                build(w);
                length = w.Length;
                var bytes = new byte[Size];
                // The block is opened by name inside the writer's using, so the mapping still
                // exists while it is read.
                using (var mem = new SharedMemory(Size, FileMapping.SharedFile))
                    unsafe { Marshal.Copy((IntPtr)mem.Address, bytes, 0, Size); }
                return new BinaryReader(new MemoryStream(bytes));
            }
        }

        /// <summary>
        /// Reads and checks one item record: type, a length field (returned), the two given
        /// numbers, the title length with its zero, a zero ushort, the title, then the command and
        /// its parameter. ReadChars decodes as UTF-8, so titles passed here must be ASCII.
        /// </summary>
        static uint Item(BinaryReader r, ushort type, string title, uint a, uint b, uint cmd, uint param)
        {
            Assert.Equal(type, r.ReadUInt16());
            uint len = r.ReadUInt32();
            Assert.Equal(new[] { a, b, (uint)title.Length + 1 }, new[] { r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32() });
            Assert.Equal(0, r.ReadUInt16());
            Assert.Equal(title + "\0", new string(r.ReadChars(title.Length + 1)));
            Assert.Equal(new[] { cmd, param }, new[] { r.ReadUInt32(), r.ReadUInt32() });
            return len;
        }

        [Fact]
        public void BlockLayout()
        {
            var icon = new Bitmap(16, 16);
            icon.SetPixel(3, 2, Color.FromArgb(255, 10, 20, 30));
            Stub.Load();
            int length;
            var r = Write(w =>
            {
                MenuBuilder.BuildHeader(w, new IntPtr(0x1234), new byte[] { 9, 8, 7 }, 4);
                MenuBuilder.BuildStringItem(w, "On", 7, 8, true);
                MenuBuilder.BuildStringItem(w, "Off", 5, 6, false);
                MenuBuilder.BuildPopupItem(w, "Pic", 2, icon);
                MenuBuilder.BuildPopupItem(w, "No", 1, null);
            }, out length);
            // The header holds the window handle at pointer size, then the bytes as given, then
            // the ushort 4.
            Assert.Equal(0x1234L, IntPtr.Size == 8 ? r.ReadInt64() : r.ReadInt32());
            Assert.Equal(new byte[] { 9, 8, 7 }, r.ReadBytes(3));
            Assert.Equal(4, r.ReadUInt16());
            // A string item's length field is its title bytes with the zero plus 34: 37 for "On",
            // 38 for "Off". The bool passed to BuildStringItem becomes the second number, 1 or 0.
            Assert.Equal(3u + 34, Item(r, 32772, "On", 0, 1, 7, 8));
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(4u + 34, Item(r, 32772, "Off", 0, 0, 5, 6));
            Assert.Equal(0u, r.ReadUInt32());
            Item(r, 32770, "Pic", 2, 0, uint.MaxValue, uint.MaxValue);
            // A popup with an icon is followed by the icon as a BMP file of 1090 bytes. That is
            // the 14-byte file header, plus 52 bytes up to the pixels (offset 66), plus 16 × 16 ×
            // 4 pixel bytes.
            Assert.Equal(1090u, r.ReadUInt32());
            Assert.Equal("BM", new string(r.ReadChars(2)));
            Assert.Equal(new[] { 1090u, 0u, 66u }, new[] { r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32() });
            var info = r.ReadBytes(52);
            // The BMP header is 40 bytes and describes 16 × 16 with a positive height (rows
            // bottom-up). It has 1 plane and 32 bits packed in one int (0x200001), no compression
            // and 1024 image bytes.
            Assert.Equal(new[] { 40, 16, 16, 0x200001, 0, 1024 }, new[] { 0, 4, 8, 12, 16, 20 }.Select(i => BitConverter.ToInt32(info, i)));
            var px = r.ReadBytes(1024);
            // Pixel (3, 2) lies in stored row 15 − 2 = 13, at byte (13 × 16 + 3) × 4 = 844, in B,
            // G, R, A order.
            Assert.Equal(new byte[] { 30, 20, 10, 255 }, px.Skip(((15 - 2) * 16 + 3) * 4).Take(4));
            Item(r, 32770, "No", 1, 0, uint.MaxValue, uint.MaxValue);
            // Without an icon, a popup item ends with a zero size and no bitmap.
            Assert.Equal(0u, r.ReadUInt32());
            // The walk ends exactly at the writer's Length, so nothing beyond these records was
            // written.
            Assert.Equal(length, r.BaseStream.Position);
            Assert.Equal(1, Stub.State("deletedbitmaps")); // the icon's GDI bitmap

        }

        // titleLen counts characters, so the title must take one byte a character plus the zero.
        [Fact]
        public void AccentedTitleOneByteAChar()
        {
            int length;
            var r = Write(w => MenuBuilder.BuildStringItem(w, "Français", 1, 2, false), out length);
            // Skips the 20 bytes before the title: type, length, three numbers and the zero
            // ushort.
            r.ReadBytes(20);
            // At one byte per character, "Français" takes 9 bytes with its zero, and the last four
            // are "ais" and the zero. UTF-8 would give ç two bytes and shift them.
            Assert.Equal(new byte[] { (byte)'a', (byte)'i', (byte)'s', 0 }, r.ReadBytes(9).Skip(5));
            // 41 bytes are written in all: 9 for the title and 32 for the rest of the record.
            Assert.Equal(9 + 32, length);
        }
    }
}
