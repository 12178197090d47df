/*
 * Drives the shell pieces of the config manager: the tray icon, the shared-memory block that lists
 * display modes for a context menu, and the help-file lookup by culture. Private fields and
 * handlers are reached through Osd.Field and reflection, and UiCmds counts main-window requests in
 * place of the UI manager. The tray test disposes the notify icon in finally. The help test
 * restores the culture, the viewer variable and any help folder it created.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DTuneInterface;
using DTuneInterface.VM;
using product;
using telviVia;
using Xunit;

namespace Tests
{
    public class OsdShell
    {
        [Fact]
        public void TrayIconShowsOnceExitsAndOpensTheMainUi()
        {
            Rig rig = new Rig(Osd.Caps, Osd.Vcps);
            // Registered before the clicks so that ShowMainUI resolves to the counter.
            UiCmds ui = UiCmds.On(rig);
            bool exited = false;
            rig.Config.AppExit += (s, e) => exited = true;

            rig.Config.ActivateSysTrayIcon();
            object tray = Osd.Field(rig.Config, "m_TrayIcon");
            // A second activation must reuse the same tray object rather than build another.
            rig.Config.ActivateSysTrayIcon();
            Assert.Same(tray, Osd.Field(rig.Config, "m_TrayIcon"));
            try
            {
                NotifyIcon icon = (NotifyIcon)Osd.Field(tray, "m_notifyicon");
                Assert.Equal("RALRALOR", icon.Text);
                Assert.True(icon.Visible);

                ((ContextMenu)Osd.Field(tray, "m_menu")).MenuItems.Cast<MenuItem>().Single(i => i.Text == "Exit").PerformClick();
                Assert.True(exited);

                // notifyIcon_Click is non-public and declared on the base type of the tray object,
                // so it is looked up there; a right click must not open the main UI, and only the
                // left click does.
                MethodInfo click = tray.GetType().BaseType.GetMethod("notifyIcon_Click", BindingFlags.Instance | BindingFlags.NonPublic);
                click.Invoke(tray, new object[] { icon, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0) });
                Assert.Equal(0, ui.Shown);
                click.Invoke(tray, new object[] { icon, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                Assert.Equal(1, ui.Shown);
            }
            finally
            {
                // Disposing the NotifyIcon removes it from the notification area even when an
                // assertion above failed.
                Osd.DropTray(rig);
            }
        }

        [Fact]
        public unsafe void ContextMenuBlockListsTheModes()
        {
            Rig rig = Osd.Start();
            IDataService mode = rig.Config.GetData("DisplayManager", "mode");
            DisplayMode[] modes = ((IEnumerable)mode.Values).Cast<DisplayMode>().ToArray();
            Assert.Equal(new[] { DisplayMode.NORMAL, DisplayMode.MOVIE, DisplayMode.GAME }, modes);
            // Sized as a pointer-width value, 9 name bytes, a 16-bit count, then 34 bytes per mode
            // plus its title and terminator; NORMAL, MOVIE and GAME give 7+6+5 = 18 plus 3*34 =
            // 102, so on 64-bit the size is 8+9+2+120 = 139, covering the 32 fixed bytes per entry
            // the reads below consume.
            int size = IntPtr.Size + 9 + 2 + modes.Sum(m => m.ToString().Length + 1 + 34);

            // The test reads the block in place through mem.Address, so it sees whatever the
            // config has written to this mapping.
            using (SharedMemory mem = new SharedMemory(size, FileMapping.SharedFile))
            {
                // Written at start after the monitor's DCh list replaced the default one, and again
                // when the mode changes.
                foreach (DisplayMode current in new[] { DisplayMode.NORMAL, DisplayMode.GAME })
                {
                    // Setting the mode rewrites the block before the next line reads it; no
                    // waiting is done.
                    mode.Value = current;
                    // A fresh reader each pass starts again at offset 0.
                    BinaryReader r = new BinaryReader(new UnmanagedMemoryStream(mem.Address, size));
                    // The leading value is read with the width of a pointer in this process.
                    Assert.Equal(0x1234L, IntPtr.Size == 8 ? r.ReadInt64() : r.ReadInt32());
                    Assert.Equal("RALRALOR\0", Encoding.ASCII.GetString(r.ReadBytes(9)));
                    Assert.Equal(modes.Length, r.ReadUInt16());
                    foreach (DisplayMode m in modes)
                    {
                        string title = m.ToString();
                        // Per entry: a fixed 32772, the title length plus 35, a zero, a flag set
                        // only for the current mode, the title length with terminator, a zero
                        // word, the title, the command 44259 that the WndProc test uses to set a
                        // mode, the mode value as its parameter, and a final zero.
                        Assert.Equal(32772, r.ReadUInt16());
                        Assert.Equal((uint)title.Length + 35, r.ReadUInt32());
                        Assert.Equal(0u, r.ReadUInt32());
                        Assert.Equal(m == current ? 1u : 0u, r.ReadUInt32());
                        Assert.Equal((uint)title.Length + 1, r.ReadUInt32());
                        Assert.Equal(0, r.ReadUInt16());
                        Assert.Equal(title + "\0", Encoding.ASCII.GetString(r.ReadBytes(title.Length + 1)));
                        Assert.Equal(44259u, r.ReadUInt32());
                        Assert.Equal((uint)m, r.ReadUInt32());
                        Assert.Equal(0u, r.ReadUInt32());
                    }
                }

                // Zeroed so that any byte written by the next activation shows.
                for (int i = 0; i < size; i++)
                    mem.Address[i] = 0;
                // With the ContextMenu setting off, activation writes nothing.
                Assert.True(rig.Config.SetAppSettings("ContextMenu", false));
                rig.Config.ActivateContextMenu();
                Assert.True(Enumerable.Range(0, size).All(i => mem.Address[i] == 0));

                // Turning EnableMenuContext on makes activation write again; byte 0 then holds
                // 0x34, the low byte of 0x1234 stored little-endian.
                rig.Config.GetData("KIOSK_PLUGIN", "EnableMenuContext").Value = true;
                rig.Config.ActivateContextMenu();
                Assert.Equal(0x34, mem.Address[0]);
            }
        }

        [Fact]
        public void HelpFileAndTopicFollowTheCulture()
        {
            // Culture and MONO_HELP_VIEWER are saved so finally can put them back.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string viewer = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
            string help = Path.Combine(Path.GetDirectoryName(typeof(UserGuide).Assembly.Location), "Help");
            string esn = Path.Combine(help, "hlp_esn.chm");
            // The Help folder is deleted afterwards only when this test created it.
            bool made = !Directory.Exists(help);
            try
            {
                Directory.CreateDirectory(help);
                File.WriteAllText(esn, "");
                // An empty hlp_esn.chm is enough for the culture built from 10 to pick esn; sv-SE
                // falls back to enu.
                Check("en-US", "enu", "enu");
                Check(new CultureInfo(10).Name, "esn", "esn");
                Check("sv-SE", "enu", "enu");

                // Mono's help viewer is chmsee, absent here; "true" stands in for it.
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", "true");
                // Each of these calls must return without throwing once the viewer variable is
                // set.
                UserGuide.Show();
                UserGuide.ShowIndex();
                UserGuide.ShowTopic(100);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
                File.Delete(esn);
                if (made)
                    Directory.Delete(help);
            }
        }

        /// <summary>
        /// HelpFile is checked only by its ending, so where the Help folder lives does not matter;
        /// TopicPrefix is lowered, so its case does not matter either.
        /// </summary>
        static void Check(string culture, string file, string prefix)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            Assert.EndsWith(@"Help\hlp_" + file + ".chm", UserGuide.HelpFile);
            Assert.Equal(prefix, UserGuide.TopicPrefix.ToLower());
        }
    }
}
