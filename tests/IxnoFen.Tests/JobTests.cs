using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace IxnoFen.Tests
{
    // Jobs 5, 6, 7, 12, 13 and 14 started the way the program starts them: clicks on the Scene a
    // real LauncherForm holds (its host), and the helper modes through the calls Program makes.
    public class JobTests : IDisposable
    {
        // tests/IxnoFen.Tests/bin/Release/net48: CodeBase, because the runner may shadow-copy.
        static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(
            new Uri(typeof(JobTests).Assembly.CodeBase).LocalPath), "..", "..", "..", "..", ".."));
        static readonly string StandIn = Path.Combine(Root, "stubs", "Game", "bin", "Release", "net48", Config.GameExe);
        const string TestKey = @"Software\IxnoFen_JobTest";
        readonly string dir = Path.Combine(Path.GetTempPath(), "ixf-jobs-" + Guid.NewGuid().ToString("N"));

        public JobTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // The form keeps its Scene and its resync flag private: read by reflection.
        static T Own<T>(LauncherForm f, string field)
        {
            return (T)typeof(LauncherForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static void Click(Scene s, int x, int y) { s.MouseDown(new Point(x, y)); s.MouseUp(new Point(x, y)); }

        static Scene MainScreen(LauncherForm f, SyncSnapshot sync)
        {
            Scene s = Own<Scene>(f, "scene");
            s.View = ViewKind.Main;
            s.Sync = sync;
            s.Update(0);
            return s;
        }

        // Job 5: PLAY without the game shows st_play_error; with the game stand-in it starts the
        // game for GameWatch, whose report after a plain kill is no crash.
        [Fact]
        public void PlayStartsTheGameForGameWatchOrShowsTheErrorNotice()
        {
            using (var form = new LauncherForm(LauncherMode.Installer, dir, false))
            {
                Scene s = MainScreen(form, new SyncSnapshot { Phase = SyncPhase.Done, CanPlay = true });
                Click(s, 962, 644);
                Assert.StartsWith(L.Get("st_play_error").Split('{')[0], s.Notice);
                Assert.False(GameWatch.Active);

                File.Copy(StandIn, Path.Combine(dir, Config.GameExe));
                Click(s, 962, 644);
                Assert.True(GameWatch.Active);
            }
            int pid = int.Parse(Regex.Match(File.ReadAllText(Path.Combine(dir, Config.LogFileName)), @"game started \(pid (\d+)").Groups[1].Value);
            try { Process.GetProcessById(pid).Kill(); } catch { }
            Assert.Equal(0, GameWatch.WaitAndReport(Config.CrashReportUrl));
            Assert.False(GameWatch.Active);
            Assert.Empty(Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories));
        }

        // Job 6: after a failed sync PLAY is RETRY, whose click runs the form's engine again against
        // the stub: the game arrives. justUpdated keeps it from "updating" the test runner, which is
        // Application.ExecutablePath here.
        [Fact]
        public void RetryAfterAFailedSyncRunsTheSyncAgain()
        {
            using (var form = new LauncherForm(LauncherMode.Launcher, dir, true))
            {
                Scene s = MainScreen(form, new SyncSnapshot { Phase = SyncPhase.Failed, NeedRetry = true });
                Click(s, 962, 644);
                string cache = Path.Combine(dir, Config.CacheFileName);
                for (int i = 0; i < 300 && !File.Exists(cache); i++) Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(dir, Config.GameExe)));
            }
        }

        // Job 7: SETTINGS, tick lite, Save writes the game's settings (the key starts empty, so the
        // defaults: lite lowers quality 3 to 1) and the lite flag, and makes the form resync; a
        // second edit dropped with Escape changes nothing. The game's key is restored after.
        [Fact]
        public void SettingsSaveWritesTheRegistryAndResyncsOnLiteAndEscapeDropsTheEdit()
        {
            Dictionary<string, object> was;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Config.GameConfigKey))
            {
                was = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n));
                foreach (string n in was.Keys) k.DeleteValue(n);
            }
            Installer.RegKey = TestKey;
            try
            {
                using (var form = new LauncherForm(LauncherMode.Launcher, dir, true))
                {
                    Scene s = MainScreen(form, new SyncSnapshot { Phase = SyncPhase.Done, CanPlay = true });
                    Click(s, 100, 426);        // menu SETTINGS
                    Click(s, 340, 344);        // lite
                    Click(s, 670, 473);        // Save
                    Assert.True(GameSettings.ReadLite());
                    Assert.True(Own<bool>(form, "resyncPending"));
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Config.GameConfigKey))
                        Assert.Equal(GameSettings.LiteMaxQuality, k.GetValue("GraphicsPreset"));

                    Click(s, 100, 426);
                    Click(s, 340, 344);
                    s.Escape();
                    Assert.False(s.SettingsOpen);
                    Assert.True(s.Settings.Lite && GameSettings.ReadLite());
                }
            }
            finally
            {
                Installer.RegKey = Config.RegistryKey;
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Config.GameConfigKey))
                {
                    foreach (string n in k.GetValueNames()) k.DeleteValue(n);
                    foreach (KeyValuePair<string, object> v in was) k.SetValue(v.Key, v.Value);
                }
            }
        }

        // Job 12 (--register-wer <dir>, --unregister-wer): only a folder holding the launcher gets
        // the machine-wide key. Under Mono HKLM is /etc/mono/registry, writable as root.
        [Fact]
        public void WerHelperWritesTheKeyForAnInstallOnlyAndRemovesIt()
        {
            Assert.Equal(3, WerDumps.RegisterElevated(dir));
            File.WriteAllText(Path.Combine(dir, Config.LauncherFileName), "");
            try
            {
                Assert.Equal(0, WerDumps.RegisterElevated(dir));
                Assert.True(WerDumps.IsRegistered(dir));
            }
            finally { Assert.Equal(0, WerDumps.UnregisterElevated()); }
            Assert.False(WerDumps.Exists());
        }

        // Job 13 (--selftest log): every check passes but two that can't here (NOTES.md): Mono keeps
        // mtimes to microseconds, and the context names the OS Windows only on Windows.
        [Fact]
        public void SelfTestPassesButTheMonoOnlyChecks()
        {
            string log = Path.Combine(dir, "selftest.log");
            SelfTest.Run(log);
            string[] lines = File.ReadAllLines(log);
            Assert.True(lines.Count(l => l.StartsWith("PASS  ")) > 40);
            Assert.DoesNotContain(lines, l => l.StartsWith("FAIL") && !l.Contains("same size + mtime trusts the cache")
                                              && !l.Contains("crash upload: context fields"));
        }

        // Job 14: `CallaTo.exe --pipeline-test` against a stub of its own that sends the package and
        // files at 64 KB/s, so the run can stop it midway. Under Mono the restarted exe's MainModule
        // is mono: that check fails and the restarted launcher is left running, so it is killed here.
        [Fact]
        public void PipelineTestPassesAgainstTheStub()
        {
            string game = Path.Combine(dir, "game"), log = Path.Combine(dir, "pipeline.log");
            string exe = Path.Combine(Root, "src", "bin", "Release", "net48", Config.LauncherFileName);
            Directory.CreateDirectory(Path.Combine(game, "Data"));
            File.Copy(StandIn, Path.Combine(game, Config.GameExe));
            var rnd = new Random(1);
            foreach (string f in new[] { "a", "b", "c", "d" })
            {
                var b = new byte[65536];
                rnd.NextBytes(b);
                File.WriteAllBytes(Path.Combine(game, "Data", f + ".bmd"), b);
            }
            int port;
            Process stub = StartStub("--game \"" + game + "\" --launcher \"" + exe + "\" --reports \"" + Path.Combine(dir, "reports") + "\" --rate 65536", out port);
            Process p = null;
            try
            {
                p = Start(exe, "--pipeline-test \"" + Path.Combine(dir, "inst") + "\" --no-shortcuts --log \"" + log + "\"",
                    "http://127.0.0.1:" + port + "/launcher/");
                Assert.True(p.WaitForExit(120000));
                // The test key is recorded, but the real install's uninstall entry is not touched.
                Assert.Null(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));
            }
            finally
            {
                foreach (Process q in new[] { stub, p }) try { q.Kill(); } catch { }
                Registry.CurrentUser.DeleteSubKeyTree(PipelineTest.TestRegKey, false);
                string swapped = Regex.Match(File.Exists(log) ? File.ReadAllText(log) : "", @"in-process swap: (.*)\r").Groups[1].Value;
                // Mono names it mono-sgen; its command line names the swapped exe.
                foreach (Process q in Process.GetProcesses())
                    try { if (swapped.Length > 0 && File.ReadAllText("/proc/" + q.Id + "/cmdline").Contains(swapped)) q.Kill(); } catch { }
            }
            string[] lines = File.ReadAllLines(log);
            Assert.Contains(lines, l => l.Contains("PASS  resumed from offset"));
            Assert.DoesNotContain(lines, l => l.Contains("FAIL  ") && !l.Contains("FAIL  swap: restarted exe detected"));
        }

        // A stub update server of a test's own on a free loopback port, returned once it answers.
        internal static Process StartStub(string args, out int port)
        {
            port = FreePort();
            Process stub = Start(Path.Combine(Root, "stubs", "UpdateServer", "bin", "Release", "net48", "UpdateServer.exe"), "--port " + port + " " + args, null);
            for (int i = 0; i < 100; i++)
                try { new TcpClient("127.0.0.1", port).Close(); break; } catch { Thread.Sleep(100); }
            return stub;
        }

        // A loopback port that was free a moment ago.
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Its output is read and dropped: the log file holds the run.
        static Process Start(string exe, string args, string baseUrl)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            if (baseUrl != null) psi.EnvironmentVariables["IXNOFEN_BASE_URL"] = baseUrl;
            Process p = Process.Start(psi);
            p.OutputDataReceived += delegate { };
            p.BeginOutputReadLine();
            return p;
        }
    }
}
