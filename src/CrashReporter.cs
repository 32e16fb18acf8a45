using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IxnoFen
{
    // Uploads the crash reports in <install>\CrashReports, after first turning crashes Windows
    // logged while no launcher watched into reports, and keeps the launcher's log.
    internal static class CrashReporter
    {
        static readonly object logLock = new object();
        static int started;

        // The full dumps the client leaves in the game folder, named like 2024-3-5_9h7m2s.dmp.
        static readonly Regex RootDump = new Regex(@"^\d{4}-\d{1,2}-\d{1,2}_\d{1,2}h\d{1,2}m\d{1,2}s\.dmp$", RegexOptions.IgnoreCase);

        public static void Log(string installDir, string line)
        {
            try
            {
                // The game watch and the background upload may log at the same time.
                lock (logLock)
                    File.AppendAllText(Path.Combine(installDir, Config.LogFileName),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line + "\r\n");
            }
            catch { }
        }

        // LauncherForm calls this on every frame once a sync has ended; only the first call in the
        // process starts an upload.
        public static void StartBackground(string installDir, string manifestVersion)
        {
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            var t = new Thread(() =>
            {
                try { UploadAll(installDir, manifestVersion, Config.CrashReportUrl, s => Log(installDir, s)); }
                catch (Exception e) { Log(installDir, "crash report upload error: " + e.Message); }
            });
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        public static int UploadAll(string installDir, string version, string url, Action<string> log)
        {
            using (ReportLock l = ReportLock.Take(0))
            {
                if (!l.Owned) { log("crash reports: another launcher is uploading them"); return 0; }
                string reports = Path.Combine(installDir, Config.CrashReportDir);
                Directory.CreateDirectory(reports);

                // Crashes Windows logged while no launcher was watching, each reported once.
                SeenCrashes seen = SeenCrashes.Load(reports);
                DateTime now = DateTime.UtcNow;
                foreach (WerEvent e in WerEvent.Read(now.AddDays(-Config.CrashScanDays)))
                {
                    if (e.TimeUtc > now - CrashCapture.MinEventAge || seen.Has(e)) continue;
                    var r = new GameRun
                    {
                        InstallDir = installDir, Pid = e.Pid, StartFileTime = e.StartFileTime,
                        StartUtc = DateTime.FromFileTimeUtc(e.StartFileTime), ExitUtc = e.TimeUtc,
                        ExitCode = e.Code, Build = e.Build,
                    };
                    string txt = CrashCapture.Report(r, e, "wer", null);
                    SeenCrashes.Add(reports, e, e.Pid, e.StartFileTime);
                    log("crash found in the Windows log (pid " + e.Pid + "): " + Path.GetFileName(txt));
                }

                // A full dump can't be told apart from the crash it belongs to, and sent with a
                // report of another crash or build it would mislead, so it is set aside.
                foreach (string d in Directory.GetFiles(installDir, "*.dmp"))
                    if (RootDump.IsMatch(Path.GetFileName(d)) && !Fresh(d))
                    {
                        MoveInto(d, Path.Combine(reports, "skipped"));
                        log("full dump " + Path.GetFileName(d) + " set aside, not uploaded");
                    }

                int sent = 0;
                string[] txts = Directory.GetFiles(reports, "*.txt");
                Array.Sort(txts, StringComparer.OrdinalIgnoreCase);
                foreach (string txt in txts)
                    if (Upload(installDir, txt, version, url, log)) sent++;

                DateTime old = now.AddDays(-Config.CrashKeepDays);
                foreach (string sub in new[] { "sent", "skipped" })
                {
                    string dir = Path.Combine(reports, sub);
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir))
                        if (File.GetLastWriteTimeUtc(f) < old) { try { File.Delete(f); } catch { } }
                }
                return sent;
            }
        }

        // Written in the last 30 s: the client may still be writing it.
        static bool Fresh(string f) { return File.GetLastWriteTimeUtc(f) > DateTime.UtcNow.AddSeconds(-30); }

        static bool Upload(string installDir, string txt, string version, string url, Action<string> log)
        {
            string name = Path.GetFileName(txt);
            string text = CrashFields.ReadFile(txt);
            if (!CrashFields.HasBlock(text))
            {
                if (Fresh(txt)) { log("crash report " + name + " is still being written, left for later"); return false; }
                // A report nobody completed (the client's, from a run no launcher watched).
                var f = new List<KeyValuePair<string, string>>();
                f.Add(new KeyValuePair<string, string>("source", "client"));
                f.Add(new KeyValuePair<string, string>("launcher", Config.LauncherVersion));
                f.Add(new KeyValuePair<string, string>("context_at", "upload"));
                f.AddRange(CrashContext.Collect(installDir, DateTime.MinValue));
                string block = CrashFields.Block(f);
                File.AppendAllText(txt, block);
                text += block;
            }
            var files = new List<string> { txt };
            string dmp = Path.ChangeExtension(txt, ".dmp");
            if (File.Exists(dmp)) files.Add(dmp);

            string answer;
            try
            {
                int status = Post(url, version, CrashFields.Parse(text), files, log);
                if (status == 200)
                {
                    foreach (string f in files) MoveInto(f, Path.Combine(Path.GetDirectoryName(txt), "sent"));
                    log("crash report " + name + " uploaded (" + files.Count + " file(s))");
                    return true;
                }
                answer = "HTTP " + status;
            }
            catch (Exception e) { answer = e.Message; }
            log("crash report " + name + " not uploaded (" + answer + "), kept for the next start");
            return false;
        }

        // One multipart/form-data POST: the version, the report's fields, then its files. Returns
        // the HTTP status; a network error throws.
        static int Post(string url, string version, Dictionary<string, string> fields, List<string> files, Action<string> log)
        {
            string b = "----IxnoFen" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            Action<string> put = s => { byte[] x = Encoding.UTF8.GetBytes(s); body.Write(x, 0, x.Length); };
            put("--" + b + "\r\nContent-Disposition: form-data; name=\"version\"\r\n\r\n" + version + "\r\n");
            foreach (string k in CrashFields.Keys)
                if (fields.ContainsKey(k))
                    put("--" + b + "\r\nContent-Disposition: form-data; name=\"" + k + "\"\r\n\r\n" + fields[k] + "\r\n");
            foreach (string f in files)
            {
                // A file that large (a full dump) is not sent; it still goes to sent with its report.
                if (new FileInfo(f).Length > Config.CrashMaxFileBytes) { log(Path.GetFileName(f) + " is too large to upload"); continue; }
                put("--" + b + "\r\nContent-Disposition: form-data; name=\"" + Config.CrashFileField + "\"; filename=\""
                    + Path.GetFileName(f) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) s.CopyTo(body);
                put("\r\n");
            }
            put("--" + b + "--\r\n");

            HttpWebRequest req = Net.Create(url);
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + b;
            req.ContentLength = body.Length;
            // The body is already in memory; buffering it again inside the request would double it.
            req.AllowWriteStreamBuffering = false;
            using (Stream s = req.GetRequestStream()) body.WriteTo(s);
            try { using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode; }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                using (var resp = (HttpWebResponse)e.Response) return (int)resp.StatusCode;
            }
        }

        // A file that can't be moved stays where it is and is handled again on the next start.
        static void MoveInto(string file, string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string to = Path.Combine(dir, Path.GetFileName(file));
                if (File.Exists(to)) File.Delete(to);
                File.Move(file, to);
            }
            catch { }
        }
    }
}
