/*
 * Runs one update pass on a background thread: fetch the manifest, optionally replace the launcher
 * exe, optionally download and extract a whole-game zip, then check each manifest file against a
 * size/mtime hash cache and download the ones that fail using parallel workers. Progress lives in
 * one SyncSnapshot guarded by lk; worker threads write it and the UI reads copies through
 * Snapshot. Start prevents a second run from overlapping, Cancel sets a flag that each stage turns
 * into OperationCanceledException, and Run maps every ending to a Failed, Offline or Done state.
 * StartSwap and CleanupOldExe replace the running launcher exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.IO.Compression;
using System.Text;

namespace IxnoFen
{
    class SyncEngine
    {
        /// <summary>
        /// One in-flight download. Got is the number of bytes received so far, added on top of
        /// bytesCompleted for progress, and reset to 0 on failure so discarded bytes are not
        /// counted.
        /// </summary>
        class Active
        {
            public ManifestFile F;
            public long Got;
        }
        /// <summary>
        /// Raised for HTTP 403, 404 and 410 so the package download gives up at once instead of
        /// using its network retries.
        /// </summary>
        class PackageUnavailableException : Exception
        {
            public PackageUnavailableException(string msg) : base(msg) { }
        }

        private readonly string dir, selfPath;
        private readonly object lk = new object();
        /// <summary>
        /// Written only under lk. Readers never see it directly, only the copies returned by
        /// Snapshot.
        /// </summary>
        private readonly SyncSnapshot st = new SyncSnapshot();
        /// <summary>
        /// Read without the lock by the download loops, so setting it from the UI thread is seen
        /// promptly.
        /// </summary>
        private volatile bool cancel;
        public bool AllowSelfUpdate = true;
        public bool SelfUpdateDryRun;
        public bool TestStripPackage;   /* selftest aid: simulate a manifest without a package line */
        public string TestPackageUrl;   /* selftest aid: redirect the package URL (local range server) */
        public bool? LiteOverride;      /* selftest aid: force lite mode on or off for the run */
        /// <summary>
        /// Filled before the workers start and dequeued only under lk.
        /// </summary>
        private Queue<ManifestFile> queue;
        private List<string> downloadedPaths = new List<string>();
        /// <summary>
        /// Returns a copy, so a caller can iterate it while workers are still adding paths.
        /// </summary>
        public string[] DownloadedPaths()
        {
            lock (lk) return downloadedPaths.ToArray();
        }
        private List<Active> active = new List<Active>();
        private FileCache cache;
        /// <summary>
        /// Sum of the sizes of files finished in the download phase. Adding each active Got gives
        /// the live byte count.
        /// </summary>
        private long bytesCompleted;
        /// <summary>
        /// Number of files that used up all their retry attempts in this run.
        /// </summary>
        private int failed;
        private Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Pairs of (seconds since start, bytes done) used as a sliding window for the speed
        /// estimate.
        /// </summary>
        private List<KeyValuePair<double, long>> samples = new List<KeyValuePair<double, long>>();

        public SyncEngine(string installDir, string selfExe) { dir = installDir; selfPath = selfExe; }

        public bool Running { get { lock (lk) return st.Running; } }
        /// <summary>
        /// The check and the set happen under the same lock, so two quick calls cannot both start a
        /// thread. Running is cleared only in Run's finally block.
        /// </summary>
        public void Start(bool forceRehash)
        {
            lock (lk)
            {
                if (st.Running) return;
                st.Running = true;
            }
            new Thread(delegate () { Run(forceRehash); }) { IsBackground = true, Name = "IxnoFen sync" }.Start();
        }
        public void Cancel() { cancel = true; }

        private void CheckCancel()
        {
            if (cancel) throw new OperationCanceledException();
        }

        /// <summary>
        /// Speed and byte totals are recomputed only while bytes are flowing; the other phases
        /// write their progress directly.
        /// </summary>
        public SyncSnapshot Snapshot()
        {
            lock (lk)
            {
                if (st.Phase == SyncPhase.Downloading || (st.Phase == SyncPhase.Package && active.Count > 0)) UpdateDownloadStats();
                return st.Clone();
            }
        }

        /// <summary>
        /// Caller must hold lk. A sample is kept every 0.25 s or more and samples older than 4 s
        /// are dropped, always keeping at least two. Example: 10 MB done now and the oldest sample
        /// 2 s ago at 6 MB gives 2 MB/s; with 30 MB total the ETA is (30 - 10) / 2 = 10 s.
        /// </summary>
        private void UpdateDownloadStats()
        {
            long got = bytesCompleted;
            for (int i = 0; i < active.Count; i++) got += active[i].Got;
            st.BytesDone = got;
            // A zero total counts as complete, which avoids dividing by zero.
            st.TotalProgress = st.BytesTotal > 0 ? Math.Min(1, got / (double)st.BytesTotal) : 1;
            st.Overall = st.TotalProgress;
            if (active.Count > 0)
            {
                // The most recently started download is the one shown as the current file.
                Active a = active[active.Count - 1];
                st.CurrentFile = a.F.Path;
                st.FileProgress = a.F.Size > 0 ? Math.Min(1, a.Got / (double)a.F.Size) : 1;
            }
            double now = clock.Elapsed.TotalSeconds;
            if (samples.Count == 0 || now - samples[samples.Count - 1].Key >= 0.25)
                samples.Add(new KeyValuePair<double, long>(now, got));
            while (samples.Count > 2 && now - samples[0].Key > 4.0) samples.RemoveAt(0);
            if (samples.Count >= 2)
            {
                double dt = now - samples[0].Key;
                // Speed is only updated once the window spans more than 0.4 s, so an early burst
                // cannot produce a wild figure.
                if (dt > 0.4) st.Speed = Math.Max(0, (got - samples[0].Value) / dt);
            }
            // -1 means the ETA is unknown; this applies whenever the speed is 1 byte/s or less.
            st.Eta = st.Speed > 1 ? (st.BytesTotal - got) / st.Speed : -1;
        }

        private void Set(SyncPhase p, string key, string arg)
        {
            lock (lk) { st.Phase = p; st.StatusKey = key; st.StatusArg = arg ?? ""; }
        }

        /// <summary>
        /// Turns every way the pass can end into a final state with NeedRetry set. A disk-space
        /// failure passes "needed|free" as text formatted by Scene.Mb. The generic error path
        /// leaves the active list as it is.
        /// </summary>
        private void Run(bool force)
        {
            try { RunCore(force); }
            catch (OperationCanceledException)
            {
                lock (lk) { st.Phase = SyncPhase.Failed; st.StatusKey = "st_cancelled"; st.StatusArg = ""; st.NeedRetry = true; st.CanPlay = false; active.Clear(); }
            }
            catch (DiskSpaceException ex)
            {
                lock (lk) { st.Phase = SyncPhase.Failed; st.StatusKey = "st_disk_space"; st.StatusArg = Scene.Mb(ex.Needed) + "|" + Scene.Mb(ex.Free); st.NeedRetry = true; st.CanPlay = false; active.Clear(); }
            }
            catch (Exception ex)
            {
                lock (lk) { st.Phase = SyncPhase.Failed; st.StatusKey = "st_error"; st.StatusArg = ex.Message; st.NeedRetry = true; st.CanPlay = false; }
            }
            finally { lock (lk) { st.Running = false; } }
        }

        private void RunCore(bool force)
        {
            // Resets every progress field for the new pass. Clearing cancel here also discards a
            // Cancel issued between passes.
            lock (lk) { st.CanPlay = false; st.NeedRetry = false; st.Overall = 0; st.FileProgress = 0; st.TotalProgress = 0; st.FilesDone = st.FilesTotal = 0; st.BytesDone = st.BytesTotal = 0; st.Speed = 0; st.Eta = -1; st.CurrentFile = ""; st.Downloaded = 0; st.Hashed = 0; st.FailedCount = 0; st.SelfUpdateResult = ""; st.UsedPackage = false; st.PackageResult = ""; st.PackageResumeOffset = -1; st.Extracted = 0; st.PackageHttp = ""; st.ManifestVersion = ""; st.LiteRemoved = 0; cancel = false; downloadedPaths.Clear(); }

            string gameExe = Path.Combine(dir, Config.GameExe);
            // Both the configured exe and a second, fixed exe name count. If either is running,
            // later stages skip anything that would overwrite or delete game files.
            bool gameRunning = IsGameRunning(gameExe) || IsGameRunning(Path.Combine(dir, "Pegasus.exe"));

            Set(SyncPhase.Connecting, "st_connecting", null);
            lock (lk) st.Overall = 0.02;
            string manifestText;
            // If the manifest cannot be fetched, the pass ends as Offline: playable when the game
            // exe exists, and asking for a retry when it does not.
            try { manifestText = Net.DownloadString(Config.BaseUrl + Config.ManifestName); }
            catch (Exception e)
            {
                bool can = File.Exists(gameExe);
                lock (lk) { st.Phase = SyncPhase.Offline; st.GameInstalled = can; st.CanPlay = can; st.NeedRetry = !can; st.StatusKey = can ? "st_offline_ok" : "st_offline_fail"; st.StatusArg = e.Message; st.Overall = can ? 1 : 0; st.TotalProgress = st.Overall; }
                return;
            }
            var m = Manifest.Parse(manifestText);
            lock (lk) st.ManifestVersion = m.Version;
            // Lite mode comes from LiteOverride, or else from GameSettings.ReadLite. It swaps in
            // the lite package fields only when the manifest has a package_lite line.
            bool lite = LiteOverride ?? GameSettings.ReadLite();
            if (lite && m.LitePackageUrl != null)
            {
                m.PackageUrl = m.LitePackageUrl; m.PackageSize = m.LitePackageSize; m.PackageSha1 = m.LitePackageSha1;
            }
            if (TestStripPackage) m.PackageUrl = null;           /* force the per-file path, as if the manifest had no package line */
            if (TestPackageUrl != null && m.PackageUrl != null) m.PackageUrl = TestPackageUrl;
            // A manifest with no files, no launcher line and an empty version is treated as
            // unusable, and the pass fails.
            if (m.Files.Count == 0 && m.LauncherSha1 == null && m.Version.Length == 0)
            {
                lock (lk) { st.Phase = SyncPhase.Failed; st.StatusKey = "st_bad_manifest"; st.NeedRetry = true; }
                return;
            }

            // The launcher is updated first. A successful swap ends this pass, and the newly
            // started launcher is left to run its own sync.
            if (AllowSelfUpdate && m.LauncherSha1 != null && File.Exists(selfPath))
            {
                Set(SyncPhase.SelfUpdate, "st_check_launcher", null);
                string cur = Hashing.Sha1File(selfPath, null);
                if (cur == m.LauncherSha1) { lock (lk) st.SelfUpdateResult = "up-to-date"; }
                else
                {
                    Set(SyncPhase.SelfUpdate, "st_update_launcher", null);
                    string newExe = selfPath + ".new";
                    ManifestFile lf = new ManifestFile();
                    lf.Path = Config.LauncherDownloadName; lf.Size = m.LauncherSize; lf.Sha1 = m.LauncherSha1;
                    bool ok = false;
                    // Retry delays grow linearly, 1 s after attempt 1 and 2 s after attempt 2,
                    // with no sleep after the last attempt or once cancelled.
                    for (int attempt = 1; attempt <= Config.DownloadRetries && !ok && !cancel; attempt++)
                    {
                        ok = DownloadTo(Config.BaseUrl + Config.LauncherDownloadName, newExe, lf, null);
                        if (!ok && attempt < Config.DownloadRetries && !cancel) Thread.Sleep(1000 * attempt);
                    }
                    if (ok)
                    {
                        // A dry run keeps the verified .new file and carries on with the normal
                        // sync.
                        if (SelfUpdateDryRun)
                        {
                            lock (lk) st.SelfUpdateResult = "mismatch: new launcher downloaded + verified (dry run, no swap)";
                        }
                        else
                        {
                            lock (lk) st.SelfUpdateResult = "mismatch: new launcher downloaded + verified, swapping";
                            // If the swap fails, the .new file is removed and ok becomes false, so
                            // the pass continues with the old launcher.
                            try { StartSwap(newExe, selfPath); }
                            catch (Exception e) { ok = false; TryDelete(newExe); lock (lk) st.SelfUpdateResult = "mismatch: swap FAILED (" + e.Message + ")"; }
                        }
                        if (ok) { Set(SyncPhase.Restarting, "st_restarting", null); return; }
                    }
                    else lock (lk) st.SelfUpdateResult = "mismatch: download of the new launcher FAILED";
                }
            }

            // Top-level files named like the launcher or the cache file are never synced, because
            // overwriting them would replace the running exe or clobber the cache. In lite mode,
            // files under optional folders are also skipped.
            var files = new List<ManifestFile>();
            foreach (var f in m.Files)
            {
                string fname = Path.GetFileName(f.Path);
                if (f.Path.IndexOf('\\') < 0 && (string.Equals(fname, Config.LauncherFileName, StringComparison.OrdinalIgnoreCase) || string.Equals(fname, Config.CacheFileName, StringComparison.OrdinalIgnoreCase))) continue;
                if (lite && m.IsOptional(f.Path)) continue;
                files.Add(f);
            }

            // Optional content is deleted only while the game is not running, since files in use
            // could not be removed anyway.
            if (lite && m.OptionalDirs.Count > 0 && !gameRunning) RemoveOptional(m);

            string cachePath = Path.Combine(dir, Config.CacheFileName);
            // Skipping the package while the game runs leaves any repair to the per-file path,
            // which itself stops before downloading.
            if (m.PackageUrl != null && !gameRunning) PackageStage(m, files, gameExe);
            else lock (lk) st.PackageResult = "no package line in the manifest";

            Set(SyncPhase.Verifying, "st_verifying", null);
            // A forced pass starts with an empty cache, so every file whose size matches gets
            // hashed.
            cache = force ? new FileCache() : FileCache.Load(cachePath);
            // Starting at 1 keeps the division below valid when there are no files or they all
            // have size 0.
            long totalBytes = 1; foreach (var f in files) totalBytes += f.Size;
            long processed = 0;
            var need = new List<ManifestFile>();
            lock (lk) { st.FilesTotal = files.Count; st.FilesDone = 0; }
            for (int i = 0; i < files.Count; i++)
            {
                var f = files[i];
                CheckCancel();
                lock (lk)
                {
                    st.CurrentFile = f.Path;
                    st.FilesDone = i;
                    st.Overall = processed / (double)totalBytes;
                    st.TotalProgress = st.Overall;
                    st.FileProgress = 0;
                }
                string lp = Path.Combine(dir, f.Path);
                bool good = false;
                try
                {
                    var fi = new FileInfo(lp);
                    // Only files of the right size are hashed. Missing or wrong-size files go
                    // straight to the download list without being read.
                    if (fi.Exists && fi.Length == f.Size)
                    {
                        // fsize is at least 1, so a zero-length file does not divide by zero in
                        // the progress callback.
                        long baseProcessed = processed; long fileDone = 0, fsize = Math.Max(1, f.Size);
                        string h = cache.GetHash(dir, f.Path, force, delegate (long n)
                        {
                            fileDone += n;
                            lock (lk)
                            {
                                // Overall + FileProgress only: these move per chunk.
                                // CurrentFile and FilesDone are set once per file above.
                                st.Overall = (baseProcessed + fileDone) / (double)totalBytes;
                                st.TotalProgress = st.Overall;
                                st.FileProgress = Math.Min(1, fileDone / (double)fsize);
                            }
                        }, out bool hashed);
                        if (hashed) lock (lk) st.Hashed++;
                        good = h == f.Sha1;
                    }
                }
                catch { good = false; }
                // Missing files still advance the processed count, so Overall reaches 1 at the end
                // of the loop.
                processed += f.Size;
                if (!good) need.Add(f);
            }
            lock (lk) { st.FilesDone = files.Count; st.Overall = 1; }
            // Saving now keeps the fresh hashes even if the download phase later fails.
            TrySaveCache(cachePath);

            if (need.Count == 0) { FinishOk(gameExe); return; }
            // Files are needed but the game is running, so nothing is written. The state is Done
            // with CanPlay false and NeedRetry true.
            if (gameRunning)
            {
                lock (lk)
                {
                    st.Phase = SyncPhase.Done; st.GameInstalled = File.Exists(gameExe); st.CanPlay = false; st.NeedRetry = true;
                    st.StatusKey = "st_game_running"; st.StatusArg = Config.GameExe;
                }
                return;
            }

            long totalDownload = 0; foreach (var f in need) totalDownload += f.Size;
            lock (lk)
            {
                st.Phase = SyncPhase.Downloading; st.StatusKey = "st_downloading"; st.StatusArg = "";
                st.FilesTotal = need.Count; st.FilesDone = 0; st.BytesTotal = totalDownload; st.BytesDone = 0;
                st.Overall = 0; st.TotalProgress = 0; st.FileProgress = 0; st.Speed = 0; st.Eta = -1;
                bytesCompleted = 0; active.Clear(); samples.Clear(); failed = 0;
                queue = new Queue<ManifestFile>(need);
            }

            // need.Count is at least 1 here, so at least one worker starts, and never more workers
            // than files.
            int workers = Math.Min(Config.ParallelDownloads, need.Count);
            var ts = new Thread[workers];
            for (int i = 0; i < workers; i++) { ts[i] = new Thread(Worker); ts[i].IsBackground = true; ts[i].Name = "IxnoFen download " + i; ts[i].Start(); }
            // The pass waits for every worker, so fcount below counts every file that failed.
            for (int i = 0; i < workers; i++) ts[i].Join();

            // Saved again because each successful download added a cache entry for the file it
            // wrote.
            TrySaveCache(cachePath);
            // Throws if cancelled during the downloads, so the cancelled state wins over a failure
            // count.
            CheckCancel();
            int fcount; lock (lk) fcount = failed;
            if (fcount > 0)
            {
                lock (lk)
                {
                    UpdateDownloadStats();
                    st.Phase = SyncPhase.Failed; st.StatusKey = "st_failed"; st.StatusArg = fcount.ToString(L.Culture); st.FailedCount = fcount;
                    st.NeedRetry = true; st.CanPlay = false; st.Speed = 0; st.Eta = -1;
                }
                return;
            }
            FinishOk(gameExe);
        }

        /// <summary>
        /// Deletes the optional folders for a lite install. Each target is resolved to a full path
        /// and must start with the install path plus a separator, so "C:\Game2" never passes as
        /// inside "C:\Game". Read-only flags are cleared first, single-file errors are ignored, and
        /// a cancel is rethrown.
        /// </summary>
        private void RemoveOptional(Manifest m)
        {
            string baseP = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int removed = 0;
            foreach (var dp in m.OptionalDirs)
            {
                string tgt = Path.GetFullPath(Path.Combine(dir, dp));
                if (!tgt.StartsWith(baseP, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(tgt)) continue;
                Set(SyncPhase.Verifying, "st_lite_cleanup", null);
                try
                {
                    foreach (var fp in Directory.GetFiles(tgt, "*", SearchOption.AllDirectories))
                    {
                        CheckCancel();
                        try { File.SetAttributes(fp, FileAttributes.Normal); File.Delete(fp); removed++; }
                        catch { }
                    }
                    // Throws if a file could not be removed. The outer catch then moves on to the
                    // next folder.
                    Directory.Delete(tgt, true);
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            lock (lk) st.LiteRemoved = removed;
        }

        private void Note(string s) { lock (lk) st.PackageResult = s; }

        /// <summary>
        /// Decides whether the whole-game zip is worth using, downloads or reuses it, and extracts
        /// only the manifest's files. Every failure except cancel or lack of disk space falls back
        /// to the per-file check that follows. Example: if the threshold were 0.25 with 4000 MB in
        /// total, 900 MB missing would skip the package whenever the game exe exists.
        /// </summary>
        private void PackageStage(Manifest m, List<ManifestFile> files, string gameExe)
        {
            long total = 0, missing = 0;
            foreach (var f in files)
            {
                total += f.Size;
                var fi = new FileInfo(Path.Combine(dir, f.Path));
                if (!fi.Exists || fi.Length != f.Size) missing += f.Size;
            }
            bool fresh = File.Exists(gameExe);
            if (fresh && missing <= total * Config.PackageThreshold) { Note("not needed (" + Scene.Mb(missing) + " of " + Scene.Mb(total) + " missing)"); return; }

            string part = Path.Combine(dir, Config.PackagePartName);
            // The .id file records the SHA-1 of the package that the partial download belongs to.
            // A different value means the manifest now points at another zip, so the old partial
            // and complete files are discarded.
            string idPath = part + ".id";
            // The finished zip's name is the partial file's name without its last extension.
            string zip = Path.Combine(dir, Path.GetFileNameWithoutExtension(Config.PackagePartName));
            try
            {
                if (File.Exists(idPath) && File.ReadAllText(idPath).Trim() != m.PackageSha1)
                { TryDelete(part); TryDelete(zip); }
            }
            catch { }
            bool verified = false;
            // A zip left from an earlier pass is reused only if both its size and its hash match
            // the manifest.
            if (File.Exists(zip))
            {
                try { verified = new FileInfo(zip).Length == m.PackageSize && Hashing.Sha1File(zip, null) == m.PackageSha1; }
                catch { verified = false; }
                if (!verified) TryDelete(zip);
            }

            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Disk needed is the rest of the zip plus the bytes the extracted files will take.
            // Example: a 600 MB package with 200 MB already downloaded and 500 MB missing needs
            // 900 MB.
            long need = (verified ? 0 : m.PackageSize - have) + missing;
            long free = FreeSpace(dir);
            if (free >= 0 && free < need)
            {
                // With 900 MB needed and 600 MB free while 500 MB is missing, 600 is more than 500
                // + 64, so per-file sync is used. With less free space, the pass fails with the
                // needed and free sizes.
                if (free > missing + 64L * 1024 * 1024) { Note("skipped: not enough disk space for the zip (" + Scene.Mb(free) + " free), using per-file sync"); return; }
                throw new DiskSpaceException(need, free);
            }

            if (!verified)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // The id is written before downloading, so a later pass can tell whether a
                    // leftover partial file still matches.
                    File.WriteAllText(idPath, m.PackageSha1);
                    string why;
                    if (!DownloadPackage(m, part, out why)) { Note("download failed: " + why + " - falling back to per-file sync"); return; }
                    TryDelete(zip);
                    // Only a fully verified download is renamed into the zip name.
                    File.Move(part, zip);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Note("download failed: " + e.Message + " - falling back to per-file sync"); return; }
            }
            bool canceled = false;
            try
            {
                var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in files) wanted.Add(f.Path);
                int skipped;
                int n = ExtractPackage(zip, wanted, out skipped);
                lock (lk) { st.UsedPackage = true; st.Extracted = n; }
                Note("package used: " + n + " files extracted" + (skipped > 0 ? ", " + skipped + " zip entries not in the manifest skipped" : "") + (verified ? " (zip reused)" : ""));
            }
            catch (OperationCanceledException) { canceled = true; throw; }
            catch (Exception e) { Note("extraction failed: " + e.Message + " - falling back to per-file sync"); }
            finally { if (!canceled) { TryDelete(zip); TryDelete(idPath); } }
        }

        /// <summary>
        /// Returns -1 when the drive cannot be queried, which skips the disk-space check.
        /// </summary>
        private static long FreeSpace(string path)
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; }
            catch { return -1; }
        }

        /// <summary>
        /// Loops over fetching the remaining bytes and then hashing the whole partial file. Network
        /// errors are retried up to PackageNetRetries times with a delay of min(10 s, 1.5 s ×
        /// fails), so 1.5 s, 3 s, 4.5 s and so on. A hash mismatch deletes the partial file and
        /// starts over, and a second mismatch gives up.
        /// </summary>
        private bool DownloadPackage(Manifest m, string part, out string why)
        {
            why = "";
            // The name used for display is the last segment of the URL's path, unescaped.
            var af = new ManifestFile(); af.Path = Path.GetFileName(Uri.UnescapeDataString(new Uri(m.PackageUrl).AbsolutePath)); af.Size = m.PackageSize; af.Sha1 = m.PackageSha1;
            var act = new Active { F = af };
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > af.Size) { TryDelete(part); have = 0; }
            lock (lk)
            {
                st.Phase = SyncPhase.Package; st.StatusKey = "st_downloading_package"; st.StatusArg = "";
                st.FilesTotal = 0; st.FilesDone = 0; st.BytesTotal = af.Size; st.BytesDone = have; st.Speed = 0; st.Eta = -1;
                st.PackageResumeOffset = have;
                // The package is the only active entry and bytesCompleted is 0, because act.Got
                // already includes the resumed bytes.
                bytesCompleted = 0; active.Clear(); samples.Clear(); act.Got = have; active.Add(act);
            }
            int fails = 0; int hashTries = 0;
            try
            {
                while (true)
                {
                    CheckCancel();
                    // The length is read again on every pass through the loop, so a retry resumes
                    // from wherever the failed fetch stopped.
                    long start = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (start > af.Size) { TryDelete(part); start = 0; }
                    if (start < af.Size)
                    {
                        try { FetchRange(m.PackageUrl, part, start, af.Size, act); }
                        catch (OperationCanceledException) { throw; }
                        catch (PackageUnavailableException e) { why = e.Message; return false; }
                        catch (Exception e)
                        {
                            fails++;
                            if (fails > Config.PackageNetRetries) { why = "network: " + e.Message; return false; }
                            Thread.Sleep(Math.Min(10000, 1500 * fails));
                            continue;
                        }
                    }
                    lock (lk) { st.StatusKey = "st_verifying"; st.Speed = 0; st.Eta = -1; }
                    // The hash callback only checks for cancel, so a long hash can still be
                    // interrupted.
                    string h = Hashing.Sha1File(part, delegate (long n) { CheckCancel(); });
                    if (new FileInfo(part).Length == af.Size && h == af.Sha1) return true;
                    hashTries++; TryDelete(part);
                    lock (lk) { act.Got = 0; st.StatusKey = "st_downloading_package"; samples.Clear(); }
                    if (hashTries >= 2) { why = "sha1 mismatch twice"; return false; }
                }
            }
            finally { lock (lk) active.Remove(act); }
        }

        /// <summary>
        /// Decompression is turned off so the byte counts and range offsets match the file as
        /// stored on the server. AddRange asks for bytes from have to the end.
        /// </summary>
        private void FetchRange(string url, string part, long have, long size, Active act)
        {
            var req = Net.Create(url);
            req.AutomaticDecompression = DecompressionMethods.None;
            if (have > 0) req.AddRange(have);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            {
                var er = we.Response as HttpWebResponse;
                if (er != null)
                {
                    int code = (int)er.StatusCode;
                    er.Close();
                    if (code == 416)
                    {
                        /* range not satisfiable: with the whole file already on disk there is nothing
                           left to fetch; otherwise restart from byte 0. */
                        if (have == size) return;
                        TryDelete(part);
                        throw new IOException("HTTP 416, restarting the package download");
                    }
                    if (code == 404 || code == 403 || code == 410) throw new PackageUnavailableException("HTTP " + code);
                }
                throw;
            }
            using (resp)
            {
                bool appending = false;
                // A 206 with the expected Content-Range is appended to the file. A 200 answer
                // means the server ignored the range, so the file is rewritten from byte 0.
                if (have > 0 && resp.StatusCode == HttpStatusCode.PartialContent)
                {
                    string cr = resp.Headers["Content-Range"] ?? "";
                    // Example: with have = 1048576, the header must start with "bytes 1048576-".
                    if (!cr.StartsWith("bytes " + have.ToString(CultureInfo.InvariantCulture) + "-")) throw new IOException("unexpected Content-Range '" + cr + "'");
                    appending = true;
                }
                else if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.PartialContent) throw new IOException("HTTP " + (int)resp.StatusCode);
                // Adds one entry per response, for example "206 (range from 1048576); ".
                lock (lk) { st.PackageHttp += (int)resp.StatusCode + (have > 0 ? " (range from " + have + ")" : "") + "; "; }
                long got = appending ? have : 0;
                lock (lk) act.Got = got;
                using (var stm = resp.GetResponseStream())
                using (var fs = new FileStream(part, appending ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 65536))
                {
                    var buf = new byte[65536]; int n;
                    while ((n = stm.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (cancel) throw new OperationCanceledException();
                        fs.Write(buf, 0, n); got += n;
                        lock (lk) act.Got = got;
                        if (got > size) throw new IOException("package larger than expected");
                    }
                }
                // A short body throws an IOException, which DownloadPackage counts as a network
                // failure and retries.
                if (got != size) throw new IOException("connection closed at byte " + got);
            }
        }

        /// <summary>
        /// Drops the first path segment, so "Game/Data/a.txt" becomes "Data\a.txt". A name with no
        /// separator is returned unchanged.
        /// </summary>
        private static string StripTop(string fullName)
        {
            string p = fullName.Replace('/', '\\');
            int i = p.IndexOf('\\');
            return i < 0 ? p : p.Substring(i + 1);
        }

        /// <summary>
        /// Entry names stored without the UTF-8 flag are decoded with the given encoding, so each
        /// candidate code page is tried and scored by how many non-folder entries match wanted
        /// paths. A tie keeps the earlier candidate, and a full match stops the search. The zip is
        /// opened once per candidate.
        /// </summary>
        private static Encoding PickNameEncoding(string zip, HashSet<string> wanted)
        {
            var codes = new List<int> { 850, 437 };
            // The current OEM code page is added only if it is not already a candidate; errors
            // reading it are ignored.
            try { int oem = CultureInfo.CurrentCulture.TextInfo.OEMCodePage; if (!codes.Contains(oem)) codes.Add(oem); } catch { }
            codes.Add(1252); codes.Add(65001);
            Encoding best = Encoding.UTF8; int bestScore = -1;
            foreach (int cp in codes)
            {
                Encoding enc;
                try { enc = Encoding.GetEncoding(cp); } catch { continue; }
                int score = 0;
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Read, enc))
                    foreach (var e in z.Entries)
                        if (!e.FullName.EndsWith("/") && wanted.Contains(StripTop(e.FullName))) score++;
                if (score > bestScore) { bestScore = score; best = enc; }
                if (score == wanted.Count) break;
            }
            return best;
        }

        /// <summary>
        /// A first pass adds up the wanted entries' sizes for the progress bar, and a second pass
        /// writes them. Entries whose path does not normalise, top-level launcher or cache names,
        /// and targets outside the install still advance FilesDone but are not counted as saved.
        /// </summary>
        private int ExtractPackage(string zip, HashSet<string> wanted, out int skipped)
        {
            string baseP = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            skipped = 0;
            Encoding enc = PickNameEncoding(zip, wanted);
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Read, enc))
            {
                long total = 0; int want = 0;
                foreach (var e in z.Entries)
                    if (!e.FullName.EndsWith("/") && wanted.Contains(StripTop(e.FullName))) { total += e.Length; want++; }
                lock (lk)
                {
                    st.Phase = SyncPhase.Extracting; st.StatusKey = "st_extracting"; st.StatusArg = "";
                    st.FilesTotal = want; st.FilesDone = 0; st.BytesTotal = total; st.BytesDone = 0;
                    st.Overall = 0; st.TotalProgress = 0; st.FileProgress = 0; st.Speed = 0; st.Eta = -1;
                }
                long done = 0; int saved = 0, i = 0;
                var buf = new byte[65536];
                foreach (var e in z.Entries)
                {
                    CheckCancel();
                    if (e.FullName.EndsWith("/")) continue;
                    string inner = StripTop(e.FullName);
                    if (!wanted.Contains(inner)) { skipped++; continue; }
                    i++;
                    string rel = Manifest.NormalizePath(inner);
                    if (rel == null) continue;
                    if (rel.IndexOf('\\') < 0 && (string.Equals(rel, Config.LauncherFileName, StringComparison.OrdinalIgnoreCase) || string.Equals(rel, Config.CacheFileName, StringComparison.OrdinalIgnoreCase))) continue;
                    string target = Path.GetFullPath(Path.Combine(dir, rel));
                    if (!target.StartsWith(baseP, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Clearing read-only lets FileMode.Create overwrite an existing file.
                    if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
                    // Kept at least 1 so an empty entry gives a valid progress value.
                    long fileDone = 0; double fsize = Math.Max(1, e.Length);
                    using (var src = e.Open())
                    using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        int r;
                        while ((r = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, r); fileDone += r; done += r;
                            lock (lk) { st.CurrentFile = rel; st.FileProgress = Math.Min(1, fileDone / fsize); st.BytesDone = done; st.Overall = total > 0 ? Math.Min(1, done / (double)total) : 1; st.TotalProgress = st.Overall; }
                        }
                    }
                    saved++;
                    lock (lk) { st.FilesDone = i; st.Extracted = saved; }
                }
                return saved;
            }
        }

        private static bool IsGameRunning(string gameExe)
        {
            try
            {
                // Full-path comparison: a process of the same name from another folder does not count.
                string target = Path.GetFullPath(gameExe);
                // Each Process object is disposed; any error listing processes leaves the result
                // as false.
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(gameExe)))
                    using (p)
                    {
                        try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase)) return true; }
                        catch { return true; }   /* elevated game already running */
                    }
            }
            catch { }
            return false;
        }

        private void FinishOk(string gameExe)
        {
            // Success still requires the game exe to exist; without it the pass ends with a
            // missing-game status and NeedRetry set.
            bool can = File.Exists(gameExe);
            lock (lk)
            {
                st.Phase = SyncPhase.Done; st.Overall = 1; st.TotalProgress = 1; st.FileProgress = 1;
                st.FilesDone = st.FilesTotal; st.BytesDone = st.BytesTotal; st.Speed = 0; st.Eta = -1; st.CurrentFile = "";
                st.GameInstalled = can; st.CanPlay = can; st.NeedRetry = !can;
                st.StatusKey = can ? "st_ready" : "st_game_missing";
                st.StatusArg = Config.GameExe;
            }
        }

        private void TrySaveCache(string path)
        {
            // Held under lk because DownloadFile calls cache.Set under the same lock from worker
            // threads.
            try { lock (lk) cache.Save(path); } catch { }
        }

        /// <summary>
        /// Takes files from the shared queue until it is empty or the pass is cancelled. Each file
        /// gets up to DownloadRetries attempts with linear backoff. A success adds its size to
        /// bytesCompleted; giving up adds to failed.
        /// </summary>
        private void Worker()
        {
            while (true)
            {
                ManifestFile f;
                lock (lk) { if (queue.Count == 0 || cancel) return; f = queue.Dequeue(); }
                bool ok = false;
                for (int attempt = 1; attempt <= Config.DownloadRetries && !ok && !cancel; attempt++)
                {
                    ok = DownloadFile(f);
                    if (!ok && attempt < Config.DownloadRetries && !cancel) Thread.Sleep(1000 * attempt);
                }
                lock (lk)
                {
                    if (ok) { st.FilesDone++; bytesCompleted += f.Size; }
                    else failed++;
                }
            }
        }

        /// <summary>
        /// Downloads to target + ".part" and replaces the target only after the size and hash are
        /// checked. The cache entry stores the new length, the write ticks and the manifest hash,
        /// so the next check trusts the file without reading it.
        /// </summary>
        private bool DownloadFile(ManifestFile f)
        {
            string target = Path.Combine(dir, f.Path);
            string part = target + ".part";
            var act = new Active { F = f };
            lock (lk) active.Add(act);
            try
            {
                string d = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                if (!DownloadTo(Manifest.FileUrl(Config.BaseUrl, f.Path), part, f, act)) return false;
                if (File.Exists(target))
                {
                    // Read-only is cleared so the old file can be deleted before the move.
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
                File.Move(part, target);
                var fi = new FileInfo(target);
                lock (lk)
                {
                    cache.Set(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha1);
                    st.Downloaded++;
                    downloadedPaths.Add(f.Path);
                }
                return true;
            }
            catch
            {
                TryDelete(part);
                return false;
            }
            finally
            {
                // Got is zeroed as well as removed, so no later progress total counts this
                // download.
                lock (lk) { act.Got = 0; active.Remove(act); }
            }
        }

        /// <summary>
        /// Streams to dest while hashing the same bytes. A negative size turns off the size checks.
        /// Any failure, including a cancel, deletes dest and returns false, so callers check the
        /// cancel flag themselves.
        /// </summary>
        private bool DownloadTo(string url, string dest, ManifestFile f, Active act)
        {
            try
            {
                var req = Net.Create(url);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stm = resp.GetResponseStream())
                using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                using (SHA1 sha = SHA1.Create())
                {
                    var buf = new byte[65536];
                    long got = 0;
                    int n;
                    while ((n = stm.Read(buf, 0, buf.Length)) > 0)
                    {
                        CheckCancel();
                        fs.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        got += n;
                        if (act != null) lock (lk) act.Got = got;
                        if (f.Size >= 0 && got > f.Size) throw new IOException("file larger than expected");
                    }
                    // Finishing with a zero-length block completes the hash over everything fed in
                    // so far.
                    sha.TransformFinalBlock(buf, 0, 0);
                    fs.Flush();
                    if (f.Size >= 0 && got != f.Size) throw new IOException("size mismatch");
                    // Compared as text with the manifest hash, which Manifest.Parse stores in
                    // lower case.
                    if (Hashing.Hex(sha.Hash) != f.Sha1) throw new IOException("sha1 mismatch");
                }
                return true;
            }
            catch
            {
                if (act != null) lock (lk) act.Got = 0;
                TryDelete(dest);
                return false;
            }
        }

        private static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        /* Atomic-ish swap of a running exe: rename current to .old (allowed while running), move the new
           file in over the freed name, start the new process, let the caller exit. */
        public static Process StartSwap(string newExe, string exe)
        {
            string old = exe + ".old";
            TryDelete(old);
            // If the old copy cannot be deleted, a random six-character suffix gives a free name,
            // such as "<exe>.1a2b3c.old".
            if (File.Exists(old)) old = exe + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".old";
            if (File.Exists(exe)) File.Move(exe, old);
            try { File.Move(newExe, exe); }
            catch
            {
                // Puts the old exe back under its original name if the move failed, then rethrows
                // so the caller sees the error.
                try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); } catch { }
                throw;
            }
            // The new process is started with the "--updated" argument and the exe's own folder as
            // its working directory.
            return Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        /// <summary>
        /// A background thread makes up to 20 attempts, 500 ms apart (about 10 s), to delete
        /// "&lt;name&gt;.*old" files, which matches both the plain and the suffixed names from
        /// StartSwap. It stops as soon as none are found or the folder cannot be listed.
        /// </summary>
        public static void CleanupOldExe(string exe)
        {
            new Thread(delegate ()
            {
                string dir = Path.GetDirectoryName(exe), baseName = Path.GetFileName(exe);
                for (int i = 0; i < 20; i++)
                {
                    string[] olds;
                    try { olds = Directory.GetFiles(dir, baseName + ".*old"); }
                    catch { return; }
                    if (olds.Length == 0) return;
                    foreach (var o in olds) TryDelete(o);
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
