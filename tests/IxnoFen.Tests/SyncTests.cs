using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IxnoFen.Tests
{
    // Sync and self-update against the stub update server that tests/run.sh starts and names in
    // IXNOFEN_BASE_URL (Config.BaseUrl); the engine is driven as LauncherForm drives it.
    public class SyncTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "ixf-sync-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        // The launcher path lies in the folder, where it only exists when a test puts it there.
        static SyncEngine Engine(string dir)
        {
            return new SyncEngine(dir, Path.Combine(dir, Config.LauncherFileName));
        }

        static SyncSnapshot Run(SyncEngine e)
        {
            e.Start(false);
            SyncSnapshot s;
            while ((s = e.Snapshot()).Running) Thread.Sleep(50);
            return s;
        }

        static Manifest Published()
        {
            return Manifest.Parse(Net.DownloadString(Config.BaseUrl + Config.ManifestName));
        }

        [Fact]
        public void FreshFolderSyncsThroughThePackageToDoneWithEveryFilePublished()
        {
            SyncSnapshot s = Run(Engine(root));
            Assert.Equal(SyncPhase.Done, s.Phase);
            Assert.True(s.CanPlay);
            Assert.True(s.UsedPackage, s.PackageResult);
            Assert.Equal(0, s.Downloaded);
            foreach (ManifestFile f in Published().Files)
                Assert.Equal(f.Sha1, Hashing.Sha1File(Path.Combine(root, f.Path), null));
        }

        [Fact]
        public void ADamagedFileIsDownloadedAgainAlone()
        {
            Run(Engine(root));
            ManifestFile f = Published().Files.First(x => x.Path.StartsWith(@"Data\"));
            string p = Path.Combine(root, f.Path);
            byte[] b = File.ReadAllBytes(p);
            b[b.Length / 2] ^= 0xFF;
            File.WriteAllBytes(p, b);

            SyncEngine e = Engine(root);
            SyncSnapshot s = Run(e);
            Assert.Equal(SyncPhase.Done, s.Phase);
            Assert.False(s.UsedPackage, s.PackageResult);
            Assert.Equal(new[] { f.Path }, e.DownloadedPaths());
            Assert.Equal(f.Sha1, Hashing.Sha1File(p, null));
        }

        // Config reads IXNOFEN_BASE_URL once per AppDomain, so this run goes to a new domain whose
        // setting names a loopback port nobody listens on: the update server really is unreachable.
        [Fact]
        public void AnUnreachableManifestGivesOfflineAndPlayOnlyWithTheGame()
        {
            int port = JobTests.FreePort();
            Assert.Equal("Offline st_offline_fail False, Offline st_offline_ok True", InDomain(port, OfflineRuns));
        }

        // Runs a callback in a new domain whose IXNOFEN_BASE_URL names the port; returns its result.
        object InDomain(int port, CrossAppDomainDelegate run)
        {
            string was = Environment.GetEnvironmentVariable("IXNOFEN_BASE_URL");
            Environment.SetEnvironmentVariable("IXNOFEN_BASE_URL", "http://127.0.0.1:" + port + "/launcher/");
            AppDomain d = AppDomain.CreateDomain("stub " + port, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                d.SetData("dir", root);
                d.DoCallBack(run);
                return d.GetData("result");
            }
            finally
            {
                AppDomain.Unload(d);
                Environment.SetEnvironmentVariable("IXNOFEN_BASE_URL", was);
            }
        }

        static void OfflineRuns()
        {
            string dir = (string)AppDomain.CurrentDomain.GetData("dir");
            SyncSnapshot a = Run(Engine(dir));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Config.GameExe), "game");
            SyncSnapshot b = Run(Engine(dir));
            AppDomain.CurrentDomain.SetData("result", string.Join(", ", new[] { a, b }.Select(s => s.Phase + " " + s.StatusKey + " " + s.CanPlay)));
        }

        // A stub of its own sends the files at 8 KB/s, so the game's 64 KB takes 8 s: a cancel while
        // it downloads ends the run at once, as cancelled.
        [Fact]
        public void ACancelStopsAFileDownloadMidway()
        {
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            File.WriteAllBytes(Path.Combine(game, Config.GameExe), new byte[65536]);
            int port;
            Process stub = JobTests.StartStub("--game \"" + game + "\" --rate 8192", out port);
            try { Assert.Equal("Failed st_cancelled True", InDomain(port, CancelledRun)); }
            finally { stub.Kill(); }
        }

        static void CancelledRun()
        {
            SyncEngine e = Engine(Path.Combine((string)AppDomain.CurrentDomain.GetData("dir"), "inst"));
            e.TestStripPackage = true;
            e.Start(false);
            while (e.Running && e.Snapshot().BytesDone == 0) Thread.Sleep(50);
            var sw = Stopwatch.StartNew();
            e.Cancel();
            SyncSnapshot s;
            while ((s = e.Snapshot()).Running) Thread.Sleep(50);
            AppDomain.CurrentDomain.SetData("result", s.Phase + " " + s.StatusKey + " " + (sw.Elapsed.TotalSeconds < 2));
        }

        [Fact]
        public void ALauncherOtherThanThePublishedOneGetsTheNewOneDownloadedAndVerified()
        {
            string self = Path.Combine(root, Config.LauncherFileName);
            Directory.CreateDirectory(root);
            File.WriteAllText(self, "an older launcher");

            SyncSnapshot s = Run(new SyncEngine(root, self) { SelfUpdateDryRun = true });
            Assert.Equal(SyncPhase.Restarting, s.Phase);
            Assert.StartsWith("mismatch: new launcher downloaded + verified", s.SelfUpdateResult);
            Assert.Equal(Published().LauncherSha1, Hashing.Sha1File(self + ".new", null));
            Assert.Equal("an older launcher", File.ReadAllText(self));
        }
    }
}
