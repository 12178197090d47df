using System;
using System.Threading;
using DTuneInterface;
using Microsoft.Win32;
using product;
using telviVia.VM;

namespace Tests
{
    /// <summary>
    /// The program as its start joins it, on a stand-in display whose monitor has the given
    /// capabilities and VCP values ("10|50|100": code, current, max), with the user's and the
    /// machine's product values and the saved settings cleared.
    /// </summary>
    public class Rig : IPelbenexApp
    {
        public readonly IntPtr Window = new IntPtr(0x1234);
        public ConfigManager_RALRALOR Config;

        public Rig(string caps, params string[] vcps)
        {
            string[] lines = new string[vcps.Length + 6];
            lines[0] = @"adapter|\\.\DISPLAY1|Adapter One|0x5|PCI\VEN_1|\Registry\Machine\System\CurrentControlSet\Control\Video\{A}\0000";
            lines[1] = @"monitor|\\.\DISPLAY1\Monitor0|Monitor|0x3|MONITOR\TST0001\{4d36e96e-e325-11ce-bfc1-08002be10318}\0000|\Registry\Machine\X";
            lines[2] = "mode|1920|1080|60|0";
            lines[3] = "current|1920|1080|60|0|0|0";
            lines[4] = "ddc|Monitor|" + caps;
            lines[5] = "vcp|04|0|1";
            for (int i = 0; i < vcps.Length; i++)
                lines[i + 6] = "vcp|" + vcps[i];
            Stub.Load(lines);

            Registry.CurrentUser.DeleteSubKeyTree(SConsts.RegKeyBase, false);
            Registry.LocalMachine.DeleteSubKeyTree(SConsts.RegKeyBase, false);
            product.Properties.Settings.Default.Reset();
            Config = new ConfigManager_RALRALOR(this);
        }

        public object QueryAppInfo(AppInfo what)
        {
            return Window;
        }

        /// <summary>
        /// The plug-ins of the start that run without WPF, in its order.
        /// </summary>
        public Rig Start()
        {
            new DisplayInfoManager(Config);
            new melbeRel.Preferences(Config);
            new DisplayModeManager(Config);
            new Updater(Config);
            new OSDManager(Config);
            return this;
        }

        public object Data(string plugin, string key)
        {
            return Config.GetDataValue(plugin, key, null);
        }

        /// <summary>
        /// Waits up to 5 s for the work threads to make the condition true.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
