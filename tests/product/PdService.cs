/*
 * Checks DTuneService's calls twice: first with no service process running, then with
 * DTuneSrvc.exe started as a child under mono. After each call, the test waits for the child to
 * print the matching request line. The child's output is collected on another thread into a list
 * that is guarded by a lock and polled through Rig.Until. The finally block clears DTuneService's
 * static init flag and shuts the child down by closing its standard input, killing it if it has
 * not exited within five seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DTuneInterface;
using melbeRel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DTuneService against the service stand-in. Under Mono WaitForPipeDrain throws, so DTSrvc.call
    /// writes the request and fails before the reply: the requests reach the stand-in, and every
    /// call reports false.
    /// </summary>
    public class PdService
    {
        [Fact]
        public void RequestsReachTheService()
        {
            var rig = new Rig("(vcp(10))", "10|50|100");
            DTuneService.Init(rig.Config, rig);
            Process srv = null;
            var lines = new List<string>();
            try
            {
                uint cur;
                object levels;
                Assert.False(DTuneService.WMIIsBrightnessSupported());
                // These run before the child process exists, so nothing is there to answer and
                // both calls must report false.
                Assert.False(DTuneService.WMIGetBrightness(out cur));

                // The path is relative to the test assembly's own directory: one level up, then
                // into DTuneSrvc.
                string exe = Path.Combine(Path.GetDirectoryName(typeof(PdService).Assembly.Location), "..", "DTuneSrvc", "DTuneSrvc.exe");
                // The path is quoted so a directory with spaces stays one argument. Standard input
                // is redirected only so that closing it later can end the child.
                srv = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --levels 0,25,50,75,100 --current 50")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                // The handler runs on a thread-pool thread and gets null Data at end of stream,
                // hence the null check and the lock.
                srv.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                srv.BeginOutputReadLine();
                Func<string, bool> seen = text => Rig.Until(() => { lock (lines) return lines.Contains(text); });
                // Waits until the child reports it is listening, so the calls below do not run
                // before it can take a request.
                Assert.True(seen("listening"));

                DTuneService.SyncDisplayModeBetweenAccounts((uint)DisplayMode.MOVIE);
                Assert.True(seen("request SrvcType=11 result=1"));
                // The call also writes the mode into user-scope config; the default -1 makes a
                // missing value fail the check.
                Assert.Equal((int)DisplayMode.MOVIE, rig.Config.GetRegInt(DataScope.eUser, "SyncDisplayMode", -1));

                Assert.False(DTuneService.WMIIsBrightnessSupported());
                Assert.True(seen("request SrvcType=6 result=1"));
                Assert.False(DTuneService.WMISetBrightness(75));
                Assert.True(seen("request SrvcType=9 result=1"));
                Assert.False(DTuneService.WMIGetBrightness(out cur));
                // On failure the out values come back as 0 and null.
                Assert.Equal(0u, cur);
                Assert.True(seen("request SrvcType=7 result=1"));
                Assert.False(DTuneService.WMIGetBrightnessLevels(out levels));
                Assert.Null(levels);
                Assert.True(seen("request SrvcType=8 result=1"));
            }
            finally
            {
                // Clears the static flag so a later test can call Init again.
                DTuneService._initialized = false;
                if (srv != null)
                {
                    srv.StandardInput.Close();
                    if (!srv.WaitForExit(5000))
                        srv.Kill();
                    // The second WaitForExit makes sure a killed child has really ended before the
                    // Process is left behind.
                    srv.WaitForExit();
                }
            }
        }
    }
}
