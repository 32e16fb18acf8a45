/*
 * Runs a scripted end-to-end check of install, sync, repair and self-update against the live
 * server, and turns each expectation into a PASS or FAIL log line. The exit code is 0 when no
 * check failed, 1 when any did, and 2 when no directory is given. Run sets up logging and the test
 * registry key, then hands off to either FullTest or SelfUpdateTest. Every sync goes through
 * SyncTest, which wraps Sync: Sync builds a fresh SyncEngine, polls its snapshot until it stops,
 * may cancel it midway, and leaves it in the static Engine field so callers can read
 * DownloadedPaths afterwards. The static failure counter and the two self-update flags carry state
 * across steps, so FullTest's steps must run in order on the same directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxnoFen
{
    // End-to-end pipeline verification against the live server:
    //   fresh install (copy this exe + HKCU registry key) -> aborted ZIP download (.part kept) -> resumed
    //   download via HTTP Range -> extraction -> verification -> 2nd sync from launcher.cache ->
    //   corrupt 2 files + delete 1 -> targeted re-download -> fallback to per-file download when the
    //   manifest has no package (and when the package URL fails) -> self-update dry run -> swap mechanics.
    // Registry writes go to HKCU\Software\IxnoFen_Test so the real game installer is never touched.
    internal static class PipelineTest
    {
        /// <summary>
        /// Run assigns this to Installer.RegKey before installing, so the InstallPath check in step
        /// 1 reads the value back from this key rather than the real one.
        /// </summary>
        public const string TestRegKey = @"Software\IxnoFen_Test";

        /// <summary>
        /// Stays null until Run sets it, and Log skips file output while it is null, so anything
        /// logged earlier reaches only the console.
        /// </summary>
        static string logFile;
        /// <summary>
        /// Counts the Check calls that failed; Run returns 0 only while this is still 0.
        /// </summary>
        static int fails;
        /// <summary>
        /// Replaced on every Sync call, so it always refers to the most recent run; the checks
        /// after a sync call DownloadedPaths on it, which only makes sense once a Sync has run.
        /// </summary>
        static SyncEngine Engine;
        /// <summary>
        /// Set the first time SyncTest sees a Restarting phase. From then on every SyncTest run
        /// disables self-update, and Run prints a note before the result.
        /// </summary>
        static bool selfUpdateWarning;
        /// <summary>
        /// Ensures the "up-to-date" self-update result is asserted at most once, on the first
        /// SyncTest run that does not restart.
        /// </summary>
        static bool selfUpdateChecked;
        /// <summary>
        /// Started by Run; its elapsed time stamps every log line and the final duration.
        /// </summary>
        static readonly Stopwatch total = new Stopwatch();

        static void Log(string s)
        {
            // The colons are escaped because TimeSpan custom formats need literal separators; 75
            // seconds elapsed gives "[00:01:15] ".
            string line = "[" + total.Elapsed.ToString("hh\\:mm\\:ss") + "] " + s;
            // Console and file errors are swallowed so logging can never abort a test step.
            try { Console.WriteLine(line); } catch { }
            // The file is reopened for each line and appended as UTF-8 without a BOM, matching the
            // empty file Run creates.
            if (logFile != null)
                try { File.AppendAllText(logFile, line + "\r\n", new UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Never throws, so a failed expectation is recorded and the flow goes on to the next
        /// check.
        /// </summary>
        static void Check(bool ok, string what)
        {
            Log((ok ? "PASS  " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        public static int Run(string dir, bool noShortcuts, bool selfUpdateOnly, string log)
        {
            total.Start();
            // -1 attaches to the parent process's console, so output shows up when started from a
            // command prompt; failure is ignored.
            try { Native.AttachConsole(-1); Console.WriteLine(); } catch { }

            // Exits with 2 before touching the log when no install directory was given.
            if (string.IsNullOrEmpty(dir)) { Console.WriteLine("usage: --pipeline-test <installDir> [--no-shortcuts] [--selfupdate-only] [--log file]"); return 2; }
            dir = Path.GetFullPath(dir);
            // Without --log the log goes to a fixed file in the temp directory.
            logFile = log != null ? Path.GetFullPath(log) : Path.Combine(Path.GetTempPath(), "ixnofen_pipeline_test.log");
            // Truncates the log left by any earlier run.
            try { File.WriteAllText(logFile, "", new UTF8Encoding(false)); } catch { }

            L.Code = "Eng";
            // Must happen before any install or sync so that all registry writes land under the
            // test key.
            Installer.RegKey = TestRegKey;

            Log("IxnoFen pipeline test - launcher " + Config.LauncherVersion + ", exe " + Application.ExecutablePath);
            Log("server " + Config.BaseUrl + ", install dir " + dir);
            // Any exception escaping a test counts as one failure and still reaches the summary
            // lines below.
            try
            {
                // The self-update-only mode runs the dry-run update and the swap test, skipping
                // install and sync steps.
                if (selfUpdateOnly) SelfUpdateTest(dir);
                else FullTest(dir, noShortcuts);
            }
            catch (Exception e) { Check(false, "unexpected exception: " + e); }

            if (selfUpdateWarning)
                Log("NOTE: self-update 'up-to-date' check skipped - running build differs from the published launcher.");
            Log(fails == 0 ? "RESULT: ALL CHECKS PASSED (" + total.Elapsed.TotalSeconds.ToString("0.0") + " s)"
                           : "RESULT: " + fails + " CHECK(S) FAILED");
            // 0 only when every check passed; 1 otherwise.
            return fails == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------ main flow
        static void FullTest(string dir, bool noShortcuts)
        {
            // The installed copy of the launcher; it is also passed to each sync as the launcher
            // target.
            var selfExe = Path.Combine(dir, Config.LauncherFileName);
            var zip = Path.Combine(dir, Config.PackagePartName);
            // GetFileNameWithoutExtension drops only the last extension, so for a name ending
            // ".zip.part" this is the ".zip" name; steps 3 and 7 check that both files are gone.
            var zipData = Path.Combine(dir, Path.GetFileNameWithoutExtension(Config.PackagePartName));
            var game = Path.Combine(dir, Config.GameExe);

            Log("== STEP 1: install ==");
            var sw = Stopwatch.StartNew();
            // Both shortcut flags follow --no-shortcuts. The callback logs progress as a
            // percentage, so p = 0.42 prints "  42%".
            string err = Installer.Install(dir, !noShortcuts, !noShortcuts, delegate(double p, string key)
            {
                Log(string.Format("  install {0,3:0}%  {1}", p * 100, L.Get(key)));
            });
            Check(err == null, "Installer.Install succeeded" + (err != null ? ": " + err : "") + " (" + sw.ElapsedMilliseconds + " ms)");
            Check(File.Exists(selfExe), "launcher copied to " + selfExe);
            // The installed copy must hash the same as the exe running this test.
            string runningSha = Hashing.Sha1File(Application.ExecutablePath, null);
            Check(File.Exists(selfExe) && Hashing.Sha1File(selfExe, null) == runningSha,
                "installed copy identical to running exe (sha1 " + runningSha + ")");
            string regPath = Installer.ReadInstallPath();
            // PathsEqual is used instead of string equality when comparing the registry path with
            // dir.
            Check(regPath != null && Installer.PathsEqual(regPath, dir), "HKCU\\" + TestRegKey + "\\InstallPath = " + regPath);

            // A separate manifest download gives the expected file list and sizes, independent of
            // what the engine itself fetches.
            var realManifest = Manifest.Parse(Net.DownloadString(Config.BaseUrl + Config.ManifestName));
            long realTotal = 0; foreach (var f in realManifest.Files) realTotal += f.Size;
            Log("manifest version " + realManifest.Version + ": " + realManifest.Files.Count + " files, " + Scene.Mb(realTotal) +
                ", launcher sha1 " + realManifest.LauncherSha1 + ", warnings " + realManifest.Warnings.Count);
            foreach (var w in realManifest.Warnings) Log("  manifest warning: " + w);

            Log("== STEP 2: fresh install via the package - abort the download midway ==");
            // Used below both as the cancel threshold and to judge whether the kept .part is
            // partial.
            long pkgSize = realManifest.PackageSize;
            Check(realManifest.PackageUrl != null, "manifest has a package line: " + realManifest.PackageUrl + " (" + Scene.Mb(pkgSize) + ", sha1 " + realManifest.PackageSha1 + ")");

            // Run 1: cancel once the ZIP download has passed ~35 % (simulates closing the launcher).
            SyncSnapshot r1 = SyncTest(dir, selfExe, null,
                s => s.Phase == SyncPhase.Package && s.BytesDone > pkgSize * 0.35);
            // Measured after the cancelled run; 0 when no .part exists.
            long kept = File.Exists(zip) ? new FileInfo(zip).Length : 0;
            Check(r1.Phase == SyncPhase.Failed && r1.StatusKey == "st_cancelled",
                "first run stopped during the package download (" + r1.Phase + ", " + r1.StatusKey + ", http " + r1.PackageHttp + ")");
            // Requires a strictly partial file. The cancel fires after BytesDone passes 35 % and
            // polling is every 200 ms, so kept may be somewhat above 35 %.
            bool midway = kept > 0 && kept < pkgSize;
            // Math.Max keeps the percentage finite if the manifest reports a package size of 0.
            Check(midway, ".part kept after the abort: " + kept.ToString("N0") + " bytes (" + (100.0 * kept / Math.Max(1, pkgSize)).ToString("0.0") + "%)");
            Check(File.Exists(zip + ".id"), "package id file kept next to the .part");

            // Run 2: resume from the .part via Range, extract, verify everything.
            Log("== STEP 3: restart - resume from the .part, extract, verify ==");
            SyncSnapshot r2 = SyncTest(dir, selfExe, null, null);
            // The resumed download must start exactly where the kept .part ended.
            Check(r2.PackageResumeOffset == kept, "resumed from offset " + r2.PackageResumeOffset.ToString("N0") + " (expected " + kept.ToString("N0") + ")");
            // A 206 status shows the server honoured the Range header instead of resending the
            // whole package.
            Check(r2.PackageHttp.StartsWith("206"), "server answered the Range request with 206 Partial Content: " + r2.PackageHttp);
            Check(r2.UsedPackage, "package path used: " + r2.PackageResult);
            // Every manifest file must come out of the ZIP, and each is hashed once afterwards.
            Check(r2.Extracted == realManifest.Files.Count, "extracted " + r2.Extracted + " files (manifest has " + realManifest.Files.Count + ")");
            Check(r2.Hashed == realManifest.Files.Count, "per-file verify hashed every file once (" + r2.Hashed + ")");
            // The downloaded paths are listed only when something was fetched, to show which files
            // the ZIP and manifest disagree on.
            Check(r2.Downloaded == 0, "per-file sync after extraction downloaded " + r2.Downloaded + " files (expected 0: zip == manifest)" +
                (r2.Downloaded > 0 ? " -> " + string.Join(", ", Engine.DownloadedPaths()) : ""));
            // StatusArg holds '|'-separated arguments that are split into the format arguments for
            // the status text.
            Check(r2.Phase == SyncPhase.Done && r2.CanPlay, "sync finished Done/CanPlay (phase " + r2.Phase + ", status " + L.Fmt(r2.StatusKey, r2.StatusArg.Split('|')) + ")");
            Check(!File.Exists(zip) && !File.Exists(zipData) && !File.Exists(zip + ".id"), "zip, .part and .id removed after extraction");

            // Only the first five missing or wrong-size files are named, to keep the log short;
            // all are counted.
            int missing = 0, wrongSize = 0;
            foreach (var f in realManifest.Files)
            {
                var fi = new FileInfo(Path.Combine(dir, f.Path));
                if (!fi.Exists) { missing++; if (missing <= 5) Log("  missing: " + f.Path); continue; }
                if (fi.Length != f.Size) { wrongSize++; if (wrongSize <= 5) Log("  wrong size: " + f.Path); }
            }
            Check(missing == 0 && wrongSize == 0, "every manifest file present with the right size (missing " + missing + ", wrong size " + wrongSize + ")");
            Check(File.Exists(Path.Combine(dir, Config.CacheFileName)), "launcher.cache written");
            // Searches subdirectories too, since a stray .part may sit anywhere under the install.
            var leftoverParts = Directory.GetFiles(dir, "*.part", SearchOption.AllDirectories);
            Check(leftoverParts.Length == 0, "no leftover .part files (" + leftoverParts.Length + ")");

            Log("== STEP 4: second sync (must use the cache) ==");
            SyncSnapshot r3 = SyncTest(dir, selfExe, null, null);
            Check(r3.Phase == SyncPhase.Done && r3.CanPlay, "sync Done/CanPlay");
            Check(!r3.UsedPackage, "package not used: " + r3.PackageResult);
            Check(r3.Downloaded == 0, "downloaded 0 files (" + r3.Downloaded + ")");
            // Zero hashes means every file's state was taken from launcher.cache instead of being
            // recomputed.
            Check(r3.Hashed == 0, "re-hashed 0 files thanks to launcher.cache (" + r3.Hashed + ")");

            Log("== STEP 5: corrupt 2 files + delete 1, then sync ==");
            // Files under 64 bytes and the game exe are excluded; steps 6 and 7 delete the game
            // exe themselves.
            var damageable = new List<ManifestFile>();
            foreach (var f in realManifest.Files)
                if (f.Size >= 64 && !f.Path.Equals(Config.GameExe, StringComparison.OrdinalIgnoreCase)) damageable.Add(f);
            // The fixed seed makes the same files be picked for the same manifest on every run.
            var rng = new Random(1234);
            var picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var targets = new List<ManifestFile>();
            // Needs at least three distinct damageable paths, or this loop cannot finish.
            while (targets.Count < 3)
            {
                var f = damageable[rng.Next(damageable.Count)];
                // HashSet.Add returns false for a path already picked, so duplicates are redrawn.
                if (!picked.Add(f.Path)) continue;
                targets.Add(f);
            }
            // 2 corrupted, same size
            for (int i = 0; i < 2; i++)
            {
                string p = Path.Combine(dir, targets[i].Path);
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.ReadWrite))
                {
                    // XOR with 0xFF always changes the byte; a 100-byte file gets position 50
                    // flipped. The size stays the same, so only a hash catches it.
                    fs.Position = fs.Length / 2; int b = fs.ReadByte(); fs.Position = fs.Length / 2; fs.WriteByte((byte)(b ^ 0xFF));
                    // Byte 0 is changed too, XOR 0x5A, which also always differs from the
                    // original.
                    fs.Position = 0; int h = fs.ReadByte(); fs.Position = 0; fs.WriteByte((byte)(h ^ 0x5A));
                }
                Log("  corrupted (same size): " + targets[i].Path);
            }
            // 1 deleted
            File.Delete(Path.Combine(dir, targets[2].Path));
            Log("  deleted: " + targets[2].Path);

            SyncSnapshot r4 = SyncTest(dir, selfExe, null, null);
            var re = Engine.DownloadedPaths();
            Log("  re-downloaded: " + string.Join(", ", re));
            // Case-insensitive, like the picked set, so SetEquals ignores path casing.
            var reSet = new HashSet<string>(re, StringComparer.OrdinalIgnoreCase);
            Check(r4.Phase == SyncPhase.Done && r4.CanPlay, "sync Done/CanPlay");
            // A repair of three files must go per-file, with the engine reporting the package as
            // "not needed".
            Check(!r4.UsedPackage && r4.PackageResult.StartsWith("not needed"), "package not used for a small repair: " + r4.PackageResult);
            Check(r4.Downloaded == 3 && reSet.SetEquals(picked), "re-downloaded exactly the 3 damaged files (" + r4.Downloaded + ")");
            // The deleted file has nothing to hash, so only the two rewritten files should be
            // re-hashed; the rest come from the cache.
            Check(r4.Hashed == 2, "re-hashed only the 2 modified files (" + r4.Hashed + ")");
            bool fixedAll = true;
            // Each target must hash to its manifest sha1 after the repair.
            foreach (var t in targets) { var got = Hashing.Sha1File(Path.Combine(dir, t.Path), null); if (got != t.Sha1) fixedAll = false; }
            Check(fixedAll, "repaired files match the manifest sha1");

            Log("== STEP 6: fallback - manifest without a package line (IxnoFen.exe deleted) ==");
            // Deleting the game exe leaves exactly one file missing, so the fallback should
            // download exactly one file.
            File.Delete(game);
            // The setup runs before the engine starts, making it behave as if the manifest had no
            // package line.
            SyncSnapshot r5 = SyncTest(dir, selfExe, e => e.TestStripPackage = true, null);
            Check(!r5.UsedPackage && r5.PackageResult.StartsWith("no package line"), "package path skipped: " + r5.PackageResult);
            // Only IxnoFen.exe is missing, so the per-file fallback should fetch exactly that one
            // file.
            Check(r5.Downloaded == 1 && Engine.DownloadedPaths()[0].Equals("IxnoFen.exe", StringComparison.OrdinalIgnoreCase),
                "per-file sync restored " + string.Join(", ", Engine.DownloadedPaths()));
            Check(r5.Phase == SyncPhase.Done && r5.CanPlay, "sync Done/CanPlay");

            Log("== STEP 7: fallback - package URL returns an error (IxnoFen.exe deleted) ==");
            File.Delete(game);
            SyncSnapshot r6 = SyncTest(dir, selfExe, e =>
            {
                // A relative URI starting with "/" replaces the whole path of BaseUrl while
                // keeping its scheme and host.
                e.TestPackageUrl = new Uri(new Uri(Config.BaseUrl), "/download/__launcher_test_missing_package__.zip").AbsoluteUri;
            }, null);
            Check(!r6.UsedPackage && r6.PackageResult.StartsWith("download failed"), "package failure detected, fell back: " + r6.PackageResult + " (http " + r6.PackageHttp + ")");
            Check(r6.Downloaded == 1 && Engine.DownloadedPaths()[0].Equals("IxnoFen.exe", StringComparison.OrdinalIgnoreCase),
                "per-file sync restored " + string.Join(", ", Engine.DownloadedPaths()));
            Check(r6.Phase == SyncPhase.Done && r6.CanPlay, "sync Done/CanPlay");
            // A failed package download must not leave a ZIP or .part behind.
            Check(!File.Exists(zip) && !File.Exists(zipData), "no package leftovers after the fallback");

            Log("== STEP 8: self-update swap command ==");
            SwapTest();
        }

        // One synchronous sync run; retries with self-update off when this build is not the published one.
        static SyncSnapshot SyncTest(string dir, string target, Action<SyncEngine> setup, Func<SyncSnapshot, bool> cancelWhen)
        {
            // Self-update stays enabled until the first run shows this build differs from the
            // published launcher.
            SyncSnapshot s = Sync(dir, target, true, !selfUpdateWarning, setup, cancelWhen);
            // Restarting means the engine would restart into another launcher build; the run is
            // repeated with the same setup and cancel condition but self-update off.
            if (s.Phase == SyncPhase.Restarting && !selfUpdateWarning)
            {
                // Running build != published launcher: the real build would restart into itself. Expected
                // until bin/CallaTo.exe is republished. Re-run with self-update off so the rest pass.
                Log("WARNING: self-update check says this build is NOT the published launcher (" + s.SelfUpdateResult + ").");
                Log("         Expected until bin\\CallaTo.exe is republished; continuing with self-update disabled.");
                selfUpdateWarning = true;
                selfUpdateChecked = true;
                s = Sync(dir, target, true, false, setup, cancelWhen);
            }
            else if (!selfUpdateChecked)
            {
                // Only the first run that does not restart asserts the self-update result.
                Check(s.SelfUpdateResult == "up-to-date", "self-update check: " + s.SelfUpdateResult);
                selfUpdateChecked = true;
            }
            return s;
        }

        /// <summary>
        /// Convenience overload with self-update allowed and no setup or cancel condition;
        /// SelfUpdateTest calls it with dryRun true.
        /// </summary>
        static SyncSnapshot Sync(string dir, string selfExe, bool dryRun)
        {
            return Sync(dir, selfExe, dryRun, true, null, null);
        }

        static SyncSnapshot Sync(string dir, string selfExe, bool dryRun,
            bool allowSelfUpdate, Action<SyncEngine> setup, Func<SyncSnapshot, bool> cancelWhen)
        {
            Engine = new SyncEngine(dir, selfExe);
            Engine.AllowSelfUpdate = allowSelfUpdate;
            Engine.SelfUpdateDryRun = dryRun;
            // Test overrides are applied before Start so they affect this run.
            if (setup != null) setup(Engine);
            var sw = Stopwatch.StartNew();
            Engine.Start(false);
            Thread.Sleep(100);
            double nextMark = 0;
            bool cancelled = false;
            SyncPhase lastPhase = SyncPhase.Idle;
            SyncSnapshot s = Engine.Snapshot();
            // Polls every 200 ms until the engine reports it has stopped; the snapshot is
            // refreshed each time.
            while (Engine.Running)
            {
                Thread.Sleep(200);
                s = Engine.Snapshot();
                // The cancelled flag makes Cancel be called at most once, even while the engine
                // winds down.
                if (cancelWhen != null && !cancelled && cancelWhen(s))
                {
                    cancelled = true;
                    Log("  >> aborting the run at " + s.BytesDone.ToString("N0") + " / " + s.BytesTotal.ToString("N0") + " bytes (simulates closing the launcher)");
                    Engine.Cancel();
                }
                // Progress is logged at most every 5 seconds, but always when the phase changes.
                if (sw.Elapsed.TotalSeconds >= nextMark || s.Phase != lastPhase)
                {
                    nextMark = sw.Elapsed.TotalSeconds + 5;
                    lastPhase = s.Phase;
                    if (s.Phase == SyncPhase.Downloading || s.Phase == SyncPhase.Package)
                    {
                        Log(string.Format("  {0}: {1}/{2} files, {3} / {4}, {5}, ETA {6}  [{7}]",
                            s.Phase, s.FilesDone, s.FilesTotal, Scene.Mb(s.BytesDone), Scene.Mb(s.BytesTotal),
                            Scene.Speed(s.Speed), Scene.Eta(s.Eta), L.Get(s.StatusKey)));
                    }
                    else
                    {
                        Log(string.Format("  {0}: {1:0.0}%  {2}/{3} files", s.Phase, s.Overall * 100, s.FilesDone, s.FilesTotal));
                    }
                }
            }
            // One more snapshot after the loop so the returned values are those after the engine
            // stopped.
            s = Engine.Snapshot();
            Log(string.Format("  finished in {0:0.0} s: phase {1}, downloaded {2}, hashed {3}, extracted {4}, failed {5}, package '{6}', self-update '{7}', status \"{8}\"",
                sw.Elapsed.TotalSeconds, s.Phase, s.Downloaded, s.Hashed, s.Extracted, s.FailedCount, s.PackageResult, s.SelfUpdateResult,
                L.Fmt(s.StatusKey, s.StatusArg.Split('|'))));
            return s;
        }

        // ------------------------------------------------------------------ self-update
        static void SelfUpdateTest(string dir)
        {
            Log("== SELF-UPDATE TEST (dry run) ==");
            string exe = Application.ExecutablePath;
            string runSha = Hashing.Sha1File(exe, null);
            var launcherManifest = Manifest.Parse(Net.DownloadString(Config.BaseUrl + Config.ManifestName));
            Log("running exe sha1 " + runSha + ", manifest launcher sha1 " + launcherManifest.LauncherSha1);
            // The dry run only proves something when the running build differs from the published
            // launcher.
            Check(runSha != launcherManifest.LauncherSha1, "running exe differs from the published launcher (test precondition)");

            // The install directory may not exist in this mode, and the engine needs it.
            Directory.CreateDirectory(dir);
            // A dry run downloads and verifies the new launcher without swapping it in.
            SyncSnapshot s = Sync(dir, exe, true);
            Check(s.SelfUpdateResult.StartsWith("mismatch: new launcher downloaded + verified"), "mismatch detected and new launcher downloaded + verified: " + s.SelfUpdateResult);
            Check(s.Phase == SyncPhase.Restarting, "engine stops in Restarting phase like the real update (" + s.Phase + ")");
            // The downloaded launcher sits next to the running exe with ".new" appended.
            string nf = exe + ".new";
            Check(File.Exists(nf) && new FileInfo(nf).Length == launcherManifest.LauncherSize && Hashing.Sha1File(nf, null) == launcherManifest.LauncherSha1,
                ".new file matches launcher= size + sha1");
            // Removed afterwards so the dry run leaves no ".new" next to the running exe.
            try { File.Delete(nf); } catch { }

            SwapTest();
        }

        static void SwapTest()
        {
            // A random 6-character hex suffix gives a fresh temp directory; its name contains
            // spaces.
            string selfDir = Path.Combine(Path.GetTempPath(), "ixnofen swap test " + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(selfDir);
            string target = Path.Combine(selfDir, Config.LauncherFileName);
            string nf = target + ".new";
            try
            {
                // Placeholder content so the target's hash differs from the new build until the
                // swap happens.
                File.WriteAllText(target, "old launcher placeholder");
                // A copy of the running exe plays the downloaded new launcher.
                File.Copy(Application.ExecutablePath, nf, true);
                string nfSha = Hashing.Sha1File(nf, null);
                Log("  in-process swap: " + target);
                var sw = Stopwatch.StartNew();
                SyncEngine.StartSwap(nf, target);
                Process found = null;
                // Waits up to 15 s, checking every 300 ms, for a process whose main module path is
                // the swapped target.
                while (sw.Elapsed.TotalSeconds < 15 && found == null)
                {
                    Thread.Sleep(300);
                    foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
                    {
                        // Reading MainModule can throw for some processes; those are skipped.
                        try { if (Installer.PathsEqual(p.MainModule.FileName, target)) { found = p; break; } }
                        catch { }
                    }
                }
                Check(!File.Exists(nf), "swap: .new moved away");
                Check(File.Exists(target) && Hashing.Sha1File(target, null) == nfSha, "swap: exe replaced by the new build");
                Check(found != null, "swap: restarted exe detected after " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s" + (found != null ? " (pid " + found.Id + ")" : ""));
                // The restarted copy is killed so it does not keep running or lock the temp
                // directory.
                if (found != null) { try { found.Kill(); found.WaitForExit(5000); } catch { } }
            }
            finally
            {
                // Gives the killed process a moment before the directory is removed; deletion
                // errors are ignored.
                Thread.Sleep(500);
                try { Directory.Delete(selfDir, true); } catch { }
            }
        }
    }
}
