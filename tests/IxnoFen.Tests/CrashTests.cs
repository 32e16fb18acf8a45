using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace IxnoFen.Tests
{
    // Each test works in its own install folder with an empty CrashReports.
    public class CrashTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own random folder and
        /// reports from one test never reach another.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ixf-crash-" + Guid.NewGuid().ToString("N"));
        string Reports { get { return Path.Combine(dir, "CrashReports"); } }

        public CrashTests() { Directory.CreateDirectory(Reports); }
        /// <summary>
        /// Failures while deleting are swallowed so that a file still held open cannot fail a test
        /// that already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        static void Write(string path, string text, double minutesAgo)
        {
            File.WriteAllText(path, text);
            // The report's age comes from its mtime. A report written now still waits for its
            // context, and one two minutes old goes up.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        }

        // A game run of 65 s that ended now with the given exit code.
        GameRun Run(uint code)
        {
            // The run starts 65 s ago and ends exactly 65 s later, which gives "Played: 0h 01m
            // 05s" and played_s 65.
            DateTime start = DateTime.UtcNow.AddSeconds(-65);
            // Pid 4242 must match the WER dump name IxnoFen.exe.4242.dmp, and Pid together with
            // StartFileTime is the key in the seen list.
            return new GameRun { InstallDir = dir, Pid = 4242, StartUtc = start, StartFileTime = start.ToFileTimeUtc(),
                                 ExitUtc = start.AddSeconds(65), ExitCode = code, Build = "6AD53FB2" };
        }

        // Job 10: finished reports go up (each with its dump, in one request) and move to sent; a
        // failed answer keeps them and still tries the next; a fresh report without the context
        // waits; the client's full dumps in the game folder are set aside, never sent.
        [Fact]
        public void UploadAllSendsFinishedReportsAndKeepsWhatCannotGoYet()
        {
            string txt = Path.Combine(Reports, "20261005-120000.txt"), dmp = Path.ChangeExtension(txt, ".dmp");
            string txt2 = Path.Combine(Reports, "20261005-130000.txt"), fresh = Path.Combine(Reports, "20261005-140000.txt");
            string full = Path.Combine(dir, "2026-10-5_9h7m2s.dmp");
            Write(txt, "IxnoFen client crash\nException: C0000005 at 00401234\n", 2);
            Write(dmp, "MDMP client", 2);
            Write(txt2, "IxnoFen client crash\n", 2);
            Write(fresh, "IxnoFen client crash\n", 0);
            Write(full, "MDMP full", 2);

            int port = JobTests.FreePort();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // The listener answers every request with 500 during the first pass and with 200 after
            // the switch.
            int status = 500;
            var bodies = new List<string>();
            new Thread(() =>
            {
                try
                {
                    for (; ; )
                    {
                        HttpListenerContext c = server.GetContext();
                        // Code page 28591 maps each byte to one char, so the bytes of the dump
                        // come through ReadToEnd unchanged and the body can be searched as text.
                        using (var rd = new StreamReader(c.Request.InputStream, Encoding.GetEncoding(28591)))
                            lock (bodies) bodies.Add(rd.ReadToEnd());
                        c.Response.StatusCode = status;
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            string url = "http://127.0.0.1:" + port + "/api/crashreport.php";
            try
            {
                // With 500 answers nothing counts as sent and every file stays. Both finished
                // reports are still tried, which gives two requests.
                Assert.Equal(0, CrashReporter.UploadAll(dir, "20261005-0640", url, _ => { }));
                Assert.True(File.Exists(txt) && File.Exists(dmp) && File.Exists(txt2));
                status = 200;
                // The count is 2 reports, because a dump travels inside its report's request. The
                // 4 bodies are two failed requests and two that succeeded.
                Assert.Equal(2, CrashReporter.UploadAll(dir, "20261005-0640", url, _ => { }));
            }
            finally { server.Close(); }

            string sent = Path.Combine(Reports, "sent");
            string[] moved = Array.ConvertAll(Directory.GetFiles(sent), Path.GetFileName);
            Array.Sort(moved, StringComparer.Ordinal);
            Assert.Equal(new[] { "20261005-120000.dmp", "20261005-120000.txt", "20261005-130000.txt" }, moved);
            Assert.Equal("IxnoFen client crash\n", File.ReadAllText(fresh));
            Assert.True(!File.Exists(full) && File.Exists(Path.Combine(Reports, "skipped", Path.GetFileName(full))));
            Assert.Equal(4, bodies.Count);
            // bodies[2] is the first request of the passing run. This relies on reports going up
            // in name order, so it is the 120000 report that carries the dump.
            string body = bodies[2];
            Assert.Contains("name=\"version\"\r\n\r\n20261005-0640\r\n", body);
            Assert.Contains("name=\"source\"\r\n\r\nclient\r\n", body);
            Assert.Contains("name=\"context_at\"\r\n\r\nupload\r\n", body);
            // The code is taken from the client's "Exception: C0000005" line and sent with a 0x
            // prefix.
            Assert.Contains("name=\"exception\"\r\n\r\n0xC0000005\r\n", body);
            Assert.Contains("name=\"file[]\"; filename=\"20261005-120000.txt\"", body);
            Assert.Contains("name=\"file[]\"; filename=\"20261005-120000.dmp\"", body);
            Assert.Contains("MDMP client", body);
            Assert.DoesNotContain("MDMP full", string.Concat(bodies));
            // The context block is also written into the report kept in sent, not only into the
            // request.
            Assert.True(CrashFields.HasBlock(File.ReadAllText(Path.Combine(sent, "20261005-120000.txt"))));
        }

        // Job 11: a crash exit code gives the launcher's own report with the context block, paired
        // with the WER dump of this pid and marked seen; a clean exit gives nothing.
        [Fact]
        public void OnGameExitWritesALauncherReportForACrashAndNothingForACleanExit()
        {
            GameRun r = Run(0xC0000374u);
            // The dump's content is never checked, so 16 zero bytes are enough. Only its name ties
            // it to the pid.
            File.WriteAllBytes(Path.Combine(Reports, "IxnoFen.exe.4242.dmp"), new byte[16]);
            Assert.True(CrashCapture.OnGameExit(r, _ => { }));
            string txt = Assert.Single(Directory.GetFiles(Reports, "*.txt"));
            string text = File.ReadAllText(txt);
            // The launcher writes its report with CRLF line ends, while the client's reports use
            // bare LF.
            Assert.Contains("Exe timestamp: 6AD53FB2\r\nException: C0000374 (heap corruption)\r\nPlayed: 0h 01m 05s\r\nFault: unknown (no Windows error report", text);
            Dictionary<string, string> f = CrashFields.Parse(text);
            Assert.Equal("launcher", f["source"]);
            Assert.Equal("0xC0000374", f["exit_code"]);
            Assert.Equal("65", f["played_s"]);
            Assert.Equal("Windows error report dump", f["dump"]);
            Assert.True(f.ContainsKey("gpu") && f.ContainsKey("os"));
            // The WER dump is renamed after the new report, so the pair goes up together.
            Assert.True(File.Exists(Path.ChangeExtension(txt, ".dmp")) && !File.Exists(Path.Combine(Reports, "IxnoFen.exe.4242.dmp")));
            Assert.True(SeenCrashes.Load(Reports).Has(new WerEvent { Pid = 4242, StartFileTime = r.StartFileTime }));

            Assert.False(CrashCapture.OnGameExit(Run(0), _ => { }));
            Assert.Single(Directory.GetFiles(Reports, "*.txt"));
        }

        // The client's own report of this run is completed instead of a second report; one from
        // before the run is not this crash's and stays as it is.
        [Fact]
        public void OnGameExitCompletesTheClientsReportOfThisRun()
        {
            string older = Path.Combine(Reports, "crash_20261004_090000.txt"), mine = Path.Combine(Reports, "crash_20261005_120000.txt");
            // This report is 60 minutes old, which is before the run started 65 s ago, so it is
            // not this crash's.
            Write(older, "IxnoFen client crash\n", 60);
            Write(mine, "IxnoFen client crash\nException: C0000005 at 00401234\n", 0);
            // The call returns true even though no new report file appears: the existing one is
            // completed instead.
            Assert.True(CrashCapture.OnGameExit(Run(0xC0000005u), _ => { }));
            Assert.Equal(2, Directory.GetFiles(Reports, "*.txt").Length);
            Assert.Equal("IxnoFen client crash\n", File.ReadAllText(older));
            string text = File.ReadAllText(mine);
            // The client's own text stays at the head, and the context block is added after it.
            Assert.StartsWith("IxnoFen client crash\nException: C0000005", text);
            Dictionary<string, string> f = CrashFields.Parse(text);
            Assert.Equal("client", f["source"]);
            Assert.Equal("0xC0000005", f["exit_code"]);
        }

        // The graphics options come from the game's ini files: [section] and key names without
        // case, only the named section; a missing file still gives the field, as unknown.
        [Fact]
        public void ContextReadsTheGameIniFiles()
        {
            Func<Dictionary<string, string>> ctx = () =>
            {
                var d = new Dictionary<string, string>();
                // Later pairs overwrite earlier ones when they repeat a key.
                foreach (KeyValuePair<string, string> p in CrashContext.Collect(dir, DateTime.MinValue)) d[p.Key] = p.Value;
                return d;
            };
            // No ini file exists yet, and each field must still be present as "unknown".
            Dictionary<string, string> c = ctx();
            Assert.Equal("unknown", c["preset"]);
            Assert.Equal("unknown", c["qeffects"]);

            string qe = Path.Combine(dir, "QeffectsGL.ini");
            // The Preset=0 under [Other] must be ignored. The lower-case [graphics] section and "
            // preset = 2 ", with its spaces trimmed, must be read, and 2 is shown as "High (2)".
            File.WriteAllText(Path.Combine(dir, "config.ini"), "[Other]\r\nPreset=0\r\n[graphics]\r\n preset = 2 \r\nRealistic=1\r\n");
            File.WriteAllText(qe, "[Generic]\r\nEnabled=1\r\nMultisample=4\r\n");
            c = ctx();
            Assert.Equal("High (2)", c["preset"]);
            Assert.Equal("1", c["realistic"]);
            Assert.Equal("on (FSAA 4x)", c["qeffects"]);
            File.WriteAllText(qe, "[Generic]\r\nEnabled=0\r\nMultisample=4\r\n");
            // With Enabled=0 the result is "off" whatever Multisample says.
            Assert.Equal("off", ctx()["qeffects"]);
        }

        [Fact]
        public void CrashCodesAndPeStamp()
        {
            // Membership goes by list and not by the top bits: 0x40000015 counts, while 0xC000013A
            // and 0x80000003 don't.
            foreach (uint c in new[] { 0xC0000005u, 0xC0000374u, 0xC0000409u, 0xE06D7363u, 0x40000015u })
                Assert.True(CrashCapture.IsCrashCode(c));
            foreach (uint c in new[] { 0u, 1u, 0xFFFFFFFFu, 0xC000013Au, 0x80000003u })
                Assert.False(CrashCapture.IsCrashCode(c));

            // The test assembly with a known link time stamp written into its PE header.
            byte[] pe = File.ReadAllBytes(typeof(CrashTests).Assembly.Location);
            // Offset 0x3C holds the PE header offset. The time stamp sits 8 bytes past it, after
            // the 4-byte signature, Machine and NumberOfSections.
            BitConverter.GetBytes(0x6AD53FB2u).CopyTo(pe, BitConverter.ToInt32(pe, 0x3C) + 8);
            string exe = Path.Combine(dir, "IxnoFen.exe");
            File.WriteAllBytes(exe, pe);
            // The stamp is expected as eight upper-case hex digits.
            Assert.Equal("6AD53FB2", CrashCapture.PeStamp(exe));
            Assert.Null(CrashCapture.PeStamp(Path.Combine(dir, "missing.exe")));
            // A file that starts with MZ but has no PE header gives null, not an exception.
            File.WriteAllText(exe, "MZ not a PE file");
            Assert.Null(CrashCapture.PeStamp(exe));
        }
    }
}
