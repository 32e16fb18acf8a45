// Self-test mode. Runs the pure-logic checks and writes the report to the console and an optional log file.
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace IxnoFen {
static class SelfTest {
    /// <summary>
    /// Expected hex digests are compared as exact strings, so the hashing helpers must return
    /// lower-case hex with no separators.
    /// </summary>
    const string ShaAbc = "a9993e364706816aba3e25717850c26c9cd0d89d";     // sha1("abc")
    const string ShaEmpty = "da39a3ee5e6b4b0d3255bfef95601890afd80709";   // sha1("")

    /// <summary>
    /// Shared by Check and every test method. It stays null until Run assigns it, so calling Check
    /// before Run throws a NullReferenceException.
    /// </summary>
    static StringBuilder log;
    /// <summary>
    /// Only this count decides the summary line and the exit code; the PASS lines play no part in
    /// either.
    /// </summary>
    static int fails;
    /// <summary>
    /// A failed check does not abort anything: it prints a FAIL line, bumps the counter and
    /// returns, so later checks still run and each one reports on its own.
    /// </summary>
    static void Check(bool ok, string name) {
        log.AppendLine((ok ? "PASS  " : "FAIL  ") + name);
        if (!ok) fails++;
    }

    // returns 0 all pass, 1 some failed
    public static int Run(string logPath) {
        // Both fields are reset here, so a second Run in the same process starts with an empty
        // report and a zero count instead of adding to the previous one.
        log = new StringBuilder();
        fails = 0;

        // An exception anywhere in RunCore ends the remaining checks. It is recorded as one more
        // FAIL line, with the full exception text, so the run still ends with exit code 1 rather
        // than an unhandled crash.
        try { RunCore(); }
        catch (Exception ex) { Check(false, "exception: " + ex); }

        // For example, two failed checks add the line "2 TEST(S) FAILED"; zero adds "ALL TESTS
        // PASSED".
        log.AppendLine(fails == 0 ? "ALL TESTS PASSED" : (fails + " TEST(S) FAILED"));
        string report = log.ToString();
        try {
            // Console output is best effort: any exception from attaching or writing is swallowed,
            // so the optional log file below is still written.
            Native.AttachConsole(-1);
            // The leading blank line separates the report from whatever text is already on the
            // console.
            Console.WriteLine();
            Console.Write(report);
        } catch {}
        if (!string.IsNullOrEmpty(logPath)) {
            // The report is written as UTF-8 without a byte-order mark. An exception here is not
            // caught and reaches the caller of Run.
            File.WriteAllText(logPath, report, new UTF8Encoding(false));
        }
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs checks in a fixed sequence against the crash helpers: exit-code classification, reading
    /// a PE timestamp, parsing a client crash header, the context block round trip, real
    /// environment collection and the per-exe WER registry values.
    /// </summary>
    static void CrashFieldsTest() {
        // exit codes of a crashed process (not the game's own, not a plain kill)
        Check(CrashCapture.IsCrashCode(0xC0000374u) && CrashCapture.IsCrashCode(0xC0000005u)
              && CrashCapture.IsCrashCode(0xC000041Du) && CrashCapture.IsCrashCode(0xC0000409u)
              && CrashCapture.IsCrashCode(0xE06D7363u) && CrashCapture.IsCrashCode(0x40000015u),
              "crash exit codes");
        // Negative cases: a clean exit, a plain error code, the all-ones value and the code the
        // check name calls a logoff. None of them may count as a crash.
        Check(!CrashCapture.IsCrashCode(0u) && !CrashCapture.IsCrashCode(1u)
              && !CrashCapture.IsCrashCode(0xFFFFFFFFu) && !CrashCapture.IsCrashCode(0xC000013Au),
              "normal / killed / logoff exit codes are not crashes");
        // Reading the running test exe guarantees a real PE file. The stamp is only checked for
        // being non-null and 8 characters long.
        string stamp = CrashCapture.PeStamp(Application.ExecutablePath);   // this test's own exe
        Check(stamp != null && stamp.Length == 8, "PE timestamp of an exe (" + stamp + ")");

        // A synthetic client report made of header lines (exe stamp, exception code with address,
        // and a module path under a user folder) followed by a call stack section.
        string clientReport = "IxnoFen client crash\nTime: 2026-10-18 23:27:21\nExe timestamp: 6AD53FB2\n"
            + "Exception: C0000005 at 0040A1B2\nModule: C:\\Users\\someone\\IxnoFen\\IxnoFen.exe + 0000A1B2\n\n"
            + "--- Call stack ---\n00 IxnoFen.exe + 0000A1B2\n";
        // Parse is expected to turn "Exe timestamp" into the build key and to prefix the exception
        // code with 0x.
        Dictionary<string, string> f = CrashFields.Parse(clientReport);
        Check(f.ContainsKey("build") && f["build"] == "6AD53FB2" && f["exception"] == "0xC0000005", "client header: build + exception");
        // The module is reduced to its file name, so the user folder in the original path never
        // appears in a parsed field.
        Check(f["fault_module"] == "IxnoFen.exe" && f["fault_offset"] == "0x0000A1B2", "client header: module file name only (no user path) + offset");

        // The context pairs deliberately include a value containing CRLF and a key ("nickname")
        // outside the accepted set.
        List<KeyValuePair<string, string>> ctxt = new List<KeyValuePair<string, string>>();
        ctxt.Add(new KeyValuePair<string, string>("source", "client"));
        ctxt.Add(new KeyValuePair<string, string>("exit_code", "0xC0000005"));
        ctxt.Add(new KeyValuePair<string, string>("gpu", "GPU A (driver 1.2)\r\nsecond line"));
        ctxt.Add(new KeyValuePair<string, string>("nickname", "not a key"));
        // The block is appended after the original report. Parsing the combined text must yield
        // the header fields and the block fields together.
        string withBlock = clientReport + CrashFields.Block(ctxt);
        f = CrashFields.Parse(withBlock);
        Check(CrashFields.HasBlock(withBlock) && f["source"] == "client" && f["exit_code"] == "0xC0000005" && f["build"] == "6AD53FB2", "context block round-trip");
        // The CRLF inside the gpu value is expected to become two spaces, so each value stays on
        // one line. The unknown key is dropped entirely.
        Check(f["gpu"] == "GPU A (driver 1.2)  second line" && !f.ContainsKey("nickname"), "context block: one line per value, only known keys");

        // the environment details are real shape and carry no user names
        List<KeyValuePair<string, string>> env = CrashContext.Collect(Path.GetTempPath(), DateTime.MinValue);
        // Pairs are copied into a dictionary so the presence checks are simple lookups. A repeated
        // key keeps its last value.
        Dictionary<string, string> here = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> p in env) here[p.Key] = p.Value;
        Check(here.ContainsKey("gpu") && here.ContainsKey("os") && here.ContainsKey("ram") && here.ContainsKey("screen") && here.ContainsKey("cpu"),
              "context: gpu / os / ram / screen / cpu");
        // Names of one or two characters are not checked, because such short strings could match
        // inside unrelated values.
        bool userClean = true;
        foreach (KeyValuePair<string, string> p in env)
            if (Environment.UserName.Length > 2 && p.Value.IndexOf(Environment.UserName, StringComparison.OrdinalIgnoreCase) >= 0) userClean = false;
        Check(userClean, "context: no Windows user name");
        // The actual collected values are appended to the report for manual inspection; this line
        // does not affect the pass count.
        log.AppendLine("      context: " + string.Join(" | ", env.ConvertAll(delegate (KeyValuePair<string, string> p) { return p.Key + "=" + p.Value; }).ToArray()));

        // the per-exe WER LocalDumps subkey (HKCU, game or launcher alike) and its re-apply
        try {
            // Writes to a throwaway key under HKCU\Software instead of the real WER location, so
            // the test touches no live settings. The finally block removes the whole tree.
            WerDumps.Write(Microsoft.Win32.Registry.CurrentUser,
                "Software\\IxnoFen_SelfTest\\LocalDumps\\IxnoFen.exe", "C:\\IxnoFen\\CrashReports");
            // The int casts throw if a value is missing. Run's catch then records that exception
            // as a failure instead of this named check.
            using (Microsoft.Win32.RegistryKey wk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\IxnoFen_SelfTest\\LocalDumps\\IxnoFen.exe"))
                Check(wk != null && (int)wk.GetValue("DumpCount") == 10 && (int)wk.GetValue("DumpType") == 0
                      && (int)wk.GetValue("CustomDumpFlags") == 0x1160
                      && wk.GetValueKind("DumpFolder") == Microsoft.Win32.RegistryValueKind.ExpandString,
                      "WER LocalDumps values (DumpCount 10, custom minidump)");
            // Reading the folder back must return exactly the string that was written.
            Check(WerDumps.ReadFolder(Microsoft.Win32.Registry.CurrentUser,
                "Software\\IxnoFen_SelfTest\\LocalDumps\\IxnoFen.exe") == "C:\\IxnoFen\\CrashReports",
                "WER LocalDumps DumpFolder = <install>\\CrashReports");
            // Only the path constant is compared here; nothing is written to the real WER key.
            Check(WerDumps.KeyPath == "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\IxnoFen.exe",
                  "WER LocalDumps key for IxnoFen.exe only");
            // The elevated helper reports rejection through return codes: 2 for a relative folder
            // and 3 for an absolute folder that is not an install. Neither call should reach the
            // registry.
            Check(WerDumps.RegisterElevated("relative\\dir") == 2 && WerDumps.RegisterElevated(Path.GetTempPath()) == 3,
                  "elevated helper refuses a folder that is not an install");
        } finally {
            // Passing false means a missing key is not an error, and any other failure is ignored
            // so that cleanup never fails the run.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\IxnoFen_SelfTest", false); } catch {}
        }
    }

    /// <summary>
    /// Builds a fake install with a CrashReports folder and serves a loopback HTTP endpoint.
    /// UploadAll is called twice, first against a 400 response and then against a 200, and the test
    /// checks which files move and what the multipart body carried.
    /// </summary>
    static void CrashUploadTest() {
        string dir = Path.Combine(Path.GetTempPath(), "ixnofen_crash_" + Guid.NewGuid().ToString("N"));
        string reports = Path.Combine(dir, "CrashReports");
        Directory.CreateDirectory(reports);
        System.Net.HttpListener listener = null;
        try {
            // Three reports are set up: a .txt with a matching .dmp, a second .txt on its own, and
            // a .txt meant to look as though it is still being written.
            string txt1 = Path.Combine(reports, "20261005-120000.txt");
            string dmp = Path.Combine(reports, "20261005-120000.dmp");
            string txt2 = Path.Combine(reports, "20261005-130000.txt");
            string fresh = Path.Combine(reports, "20261005-140000.txt");
            File.WriteAllText(txt1, "Exception 0xC0000005 at Pegasus.exe+0x1234");
            File.WriteAllBytes(dmp, new byte[3000]);
            File.WriteAllText(txt2, "second report");
            File.WriteAllText(fresh, "still being written");
            // Back-dating three of the files by two minutes marks them as settled. The fresh file
            // keeps its current time and is expected to be left alone.
            DateTime old = DateTime.UtcNow.AddMinutes(-2);
            File.SetLastWriteTimeUtc(txt1, old);
            File.SetLastWriteTimeUtc(dmp, old);
            File.SetLastWriteTimeUtc(txt2, old);

            // a local HTTP server on a free loopback port
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free port. The port number is read and the
            // socket released, so HttpListener can then claim that same port.
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string endpoint = "http://127.0.0.1:" + port + "/api/crashreport.php";
            listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            // If the listener cannot start, the test logs a passing "skipped" line and returns.
            // The finally block still removes the temp folder.
            try { listener.Start(); }
            catch (Exception e) { Check(true, "crash upload test skipped (HttpListener unavailable: " + e.Message + ")"); return; }
            // The server thread reads this variable on every request, so switching it to 200 later
            // changes the responses to the next upload pass.
            int status = 400;
            List<string> bodies = new List<string>();
            List<string> types = new List<string>();
            System.Net.HttpListener lst = listener;
            // Each request's body, method and content type are stored under the bodies lock,
            // because the test thread reads those lists after the uploads finish.
            Thread t = new Thread(delegate () {
                try {
                    for (; ; ) {
                        // GetContext throws once the listener is closed in the finally block. The
                        // empty catch below then ends this loop and the thread.
                        System.Net.HttpListenerContext ctx = lst.GetContext();
                        using (StreamReader rd = new StreamReader(ctx.Request.InputStream, Encoding.GetEncoding(28591))) {
                            lock (bodies) { bodies.Add(rd.ReadToEnd()); types.Add(ctx.Request.HttpMethod + " " + ctx.Request.ContentType); }
                        }
                        ctx.Response.StatusCode = status;
                        byte[] rb = Encoding.ASCII.GetBytes(status == 200 ? "OK" : "bad request");
                        ctx.Response.OutputStream.Write(rb, 0, rb.Length);
                        ctx.Response.Close();
                    }
                } catch {}
            });
            // Marked as background so it can never keep the process alive if the listener is not
            // closed.
            t.IsBackground = true;
            t.Start();
            StringBuilder uplog = new StringBuilder();
            Action<string> ulog = delegate (string s) { uplog.AppendLine(s); };
            // First pass: the server answers 400, so no report counts as sent and every file must
            // stay where it was.
            int sent = CrashReporter.UploadAll(dir, "20261005-0640", endpoint, ulog);
            Check(sent == 0 && File.Exists(txt1) && File.Exists(dmp) && File.Exists(txt2),
                  "crash upload: HTTP 400 keeps the reports for the next start");
            status = 200;
            // Second pass: the .txt/.dmp pair counts as one report and the lone .txt as the other,
            // giving 2, while three files move into the sent folder.
            sent = CrashReporter.UploadAll(dir, "20261005-0640", endpoint, ulog);
            string sentDir = Path.Combine(reports, "sent");
            Check(sent == 2, "crash upload: 2 reports uploaded on HTTP 200 (" + sent + ")");
            Check(!File.Exists(txt1) && !File.Exists(dmp) && !File.Exists(txt2)
                  && File.Exists(Path.Combine(sentDir, "20261005-120000.txt")) && File.Exists(Path.Combine(sentDir, "20261005-120000.dmp"))
                  && File.Exists(Path.Combine(sentDir, "20261005-130000.txt")),
                  "crash upload: uploaded files moved to CrashReports\\sent");
            Check(File.Exists(fresh), "crash upload: report still being written is left for later");
            string part, ctype;
            // The third recorded request is taken as the one carrying the .txt/.dmp pair. If fewer
            // requests arrived, empty strings make the following checks fail.
            lock (bodies) { part = bodies.Count >= 3 ? bodies[2] : ""; ctype = types.Count >= 3 ? types[2] : ""; }
            Check(ctype.StartsWith("POST multipart/form-data; boundary="), "crash upload: POST multipart/form-data (" + ctype + ")");
            Check(part.Contains("name=\"version\"\r\n\r\n20261005-0640\r\n")
                  && part.Contains("name=\"file[]\"; filename=\"20261005-120000.txt\"")
                  && part.Contains("name=\"file[]\"; filename=\"20261005-120000.dmp\"")
                  && part.Contains("Exception 0xC0000005"),
                  "crash upload: version + .txt + .dmp parts present");
            // This report had no context block, so source, context_at=upload, the launcher version
            // and the OS are expected to be added at upload time.
            Check(part.Contains("name=\"source\"\r\n\r\nclient\r\n") && part.Contains("name=\"context_at\"\r\n\r\nupload\r\n")
                  && part.Contains("name=\"launcher\"\r\n\r\n1.4.0\r\n") && part.Contains("name=\"os\"\r\n\r\nWindows"),
                  "crash upload: context fields (report without context gets it at upload)");
            // The sent copy of the report must also have the context block written into it.
            Check(CrashFields.HasBlock(File.ReadAllText(Path.Combine(sentDir, "20261005-120000.txt"))),
                  "crash upload: context block added to the report");
            // The multipart body must not contain the words account or password anywhere, checked
            // case-insensitively.
            Check(part.IndexOf("account", StringComparison.OrdinalIgnoreCase) < 0
                  && part.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0,
                  "crash upload: no account/password fields");
            // The upload log's lines are joined with " | " so they fit on one report line.
            log.AppendLine("      upload log: " + uplog.ToString().Trim().Replace("\r\n", " | "));
        } finally {
            // Closing the listener is what ends the server thread; the temp folder is then removed
            // recursively.
            try { if (listener != null) listener.Close(); } catch {}
            try { Directory.Delete(dir, true); } catch {}
        }
    }

    /// <summary>
    /// Runs the pure-logic checks in order: manifest parsing, lite markers, URL building, hashing,
    /// the file cache, paths, language and display tables, and then the two crash tests. An
    /// exception stops the rest of the sequence.
    /// </summary>
    static void RunCore() {
        // ---------------- manifest parsing ----------------
        string manifestText =
            "\uFEFF# IxnoFen manifest\r\n" +
            "version=20261005-0600\r\n" +
            "launcher=12345|0123456789ABCDEF0123456789abcdef01234567\r\n" +
            "package=https://game-site.example/download/MU-RING-5.2.zip|598375772|9D094A6182098BB64046AF859FD971F059CB6BCE\r\n" +
            "\r\n" +
            "file=Data\\Local\\Por\\NpcName(Por).txt|3|a9993e364706816aba3e25717850c26c9cd0d89d\r\n" +
            "file=Data/Interface/My File.ozj|0|da39a3ee5e6b4b0d3255bfef95601890afd80709\r\n" +
            "file=..\\evil.dll|1|da39a3ee5e6b4b0d3255bfef95601890afd80709\r\n" +
            "file=C:\\Windows\\evil.dll|1|da39a3ee5e6b4b0d3255bfef95601890afd80709\r\n" +
            "file=\\rooted.dll|1|da39a3ee5e6b4b0d3255bfef95601890afd80709\r\n" +
            "file=Data\\bad|x|da39a3ee5e6b4b0d3255bfef95601890afd80709\r\n" +
            "file=Data\\badsha.txt|1|1234\r\n" +
            "garbage line\n" +
            "file=data\\local\\por\\npcname(por).txt|3|a9993e364706816aba3e25717850c26c9cd0d89d\n";
        // The input mixes a BOM, a comment, a blank line and both CRLF and LF endings. Besides two
        // valid file lines it holds traversal, absolute, rooted, bad-size and short-hash entries,
        // a garbage line, and a case-variant duplicate of the first file.
        Manifest m = Manifest.Parse(manifestText);
        Check(m.Version == "20261005-0600", "manifest version");
        // The launcher hash is given partly in upper case and must come out fully lower-cased.
        Check(m.LauncherSize == 12345 && m.LauncherSha1 == "0123456789abcdef0123456789abcdef01234567", "launcher line (sha lower-cased)");
        Check(m.PackageUrl == "https://game-site.example/download/MU-RING-5.2.zip" && m.PackageSize == 598375772L
              && m.PackageSha1 == "9d094a6182098bb64046af859fd971f059cb6bce", "package line");
        // an invalid package line is ignored with a warning
        Manifest pm = Manifest.Parse("package=ftp://x/y.zip|1|a9993e364706816aba3e25717850c26c9cd0d89d\npackage=https://x/y.zip|0|a9993e364706816aba3e25717850c26c9cd0d89d\n");
        // One line is rejected for its ftp scheme and the other for its size of 0. Each rejection
        // adds exactly one warning and leaves PackageUrl null.
        Check(pm.PackageUrl == null && pm.Warnings.Count == 2, "invalid package lines rejected");
        Check(Manifest.Parse("version=1\n").PackageUrl == null, "package line is optional");
        // Only two entries survive: the NpcName file, whose case-variant duplicate is merged into
        // it, and "My File.ozj".
        Check(m.Files.Count == 2, "file entries: traversal/absolute/rooted/malformed rejected, duplicates merged (got " + m.Files.Count + ")");
        Check(m.Files.Count > 1 && m.Files[1].Path == "Data\\Interface\\My File.ozj" && m.Files[1].Size == 0,
              "forward slashes normalised");
        // Six bad lines are each expected to warn: traversal, absolute, rooted, bad size, short
        // hash and garbage. Using >= also allows an extra warning, for example one about the
        // duplicate.
        Check(m.Warnings.Count >= 6, "warnings reported (" + m.Warnings.Count + ")");

        // ---------------- size-saver markers: package_lite + optional=<dir> ----------------
        Manifest sm = Manifest.Parse("package_lite=https://x/leve.zip|10|a9993e364706816aba3e25717850c26c9cd0d89d\n"
            + "optional=hd|Data\\HD\noptional=hd|Data/HD/\noptional=x|..\\up\n"
            + "file=Data\\HD\\Item\\a.ozj|1|a9993e364706816aba3e25717850c26c9cd0d89d\n"
            + "file=Data\\HDX.txt|1|a9993e364706816aba3e25717850c26c9cd0d89d\n"
            + "file=data\\hd\\b.ozj|1|a9993e364706816aba3e25717850c26c9cd0d89d\n");
        // A package_lite line fills only the lite fields; PackageUrl stays null.
        Check(sm.LitePackageUrl == "https://x/leve.zip" && sm.LitePackageSize == 10 && sm.PackageUrl == null,
              "package_lite line");
        Check(sm.OptionalDirs.Count == 1 && sm.OptionalDirs[0] == "Data\\HD" && sm.Warnings.Count == 1,
              "optional folders (trailing slash normalised, duplicate merged, traversal rejected)");
        // A match needs a separator after the folder name, so "Data\HDX.txt" is not optional, and
        // neither is the folder path itself.
        Check(sm.IsOptional("Data\\HD\\Item\\a.ozj") && sm.IsOptional("data\\hd\\b.ozj")
              && !sm.IsOptional("Data\\HDX.txt") && !sm.IsOptional("Data\\HD"),
              "optional match by folder, case-insensitive");
        // The choice depends on a lite token in the file name, even with a directory in front or a
        // " (1)" copy suffix. A plain setup name or an unrelated exe name must not match.
        Check(Installer.NameSaysLite(@"C:\Users\x\Downloads\IxnoFen-Setup-Leve (1).exe")
              && Installer.NameSaysLite("ixnofen-setup-lite.exe")
              && !Installer.NameSaysLite(@"C:\Users\x\Downloads\IxnoFen-Setup.exe")
              && !Installer.NameSaysLite("CallaTo.exe"), "light installer picked by the exe name");

        // ---------------- url encoding ----------------
        string enc = Manifest.FileUrl("https://game-site.example/launcher/", @"Data\Local\Por\NpcName(Por).txt");
        // Backslashes become slashes, "files/" is inserted after the base, and parentheses are
        // percent-encoded.
        Check(enc == "https://game-site.example/launcher/files/Data/Local/Por/NpcName%28Por%29.txt", "url encoding parentheses: " + enc);
        // A base without a trailing slash still gets exactly one, and space, + and # are escaped.
        string enc2 = Manifest.FileUrl("http://x/launcher", @"Data\My Folder\a b+c#1.bmd");
        Check(enc2 == "http://x/launcher/files/Data/My%20Folder/a%20b%2Bc%231.bmd", "url encoding spaces/+/#: " + enc2);
        // Building a System.Uri must not unescape or re-escape the string, or later requests would
        // ask for a different path.
        Check(new Uri(enc).AbsoluteUri == enc, "Uri keeps escaping intact");

        // ---------------- sha1 ----------------
        Check(Hashing.Sha1Bytes(Encoding.ASCII.GetBytes("abc")) == ShaAbc, "sha1('abc')");
        Check(Hashing.Sha1Bytes(new byte[0]) == ShaEmpty, "sha1('')");

        // ---------------- cache ----------------
        string tmp = Path.Combine(Path.GetTempPath(), "ixnofen_selftest_" + Guid.NewGuid().ToString("N"));
        // Each run uses its own GUID-named temp folder, removed in the finally block below.
        Directory.CreateDirectory(Path.Combine(tmp, "Data"));
        try {
            // The relative path contains a space and parentheses, so the cache has to handle such
            // names.
            string rel = @"Data\a b(1).txt";
            string full = Path.Combine(tmp, rel);
            File.WriteAllText(full, "abc", new UTF8Encoding(false));

            long progTotal = 0;
            Action<long> prog = delegate (long n) { progTotal += n; };
            // The file holds 3 bytes, so the progress callback must report a total of exactly 3.
            Check(Hashing.Sha1File(full, prog) == ShaAbc && progTotal == 3, "sha1 of file + progress callback");

            FileCache cache = new FileCache();
            bool hashed;
            // The first lookup has no entry, so it must read the file, report hashed=true and
            // store the result.
            string h1 = cache.GetHash(tmp, rel, false, null, out hashed);
            Check(hashed && h1 == ShaAbc, "cache miss hashes the file");
            string h2 = cache.GetHash(tmp, rel, false, null, out hashed);
            Check(!hashed && h2 == ShaAbc, "cache hit skips hashing");

            // content changes but size + mtime stay the same -> trusted cache, no hash
            DateTime t1 = File.GetLastWriteTimeUtc(full);
            // "xyz" has the same 3-byte length as "abc". With the write time restored, size and
            // mtime match the entry, so the stale "abc" hash is returned without reading the file.
            File.WriteAllText(full, "xyz", new UTF8Encoding(false));
            File.SetLastWriteTimeUtc(full, t1);          // restore mtime
            string h3 = cache.GetHash(tmp, rel, false, null, out hashed);
            Check(!hashed && h3 == ShaAbc, "same size + mtime trusts the cache");

            // forced verify re-hashes
            string h4 = cache.GetHash(tmp, rel, true, null, out hashed);
            // The force flag ignores the matching size and mtime, so the new content's hash
            // appears.
            string sha3 = Hashing.Sha1Bytes(Encoding.ASCII.GetBytes("xyz"));
            Check(hashed && h4 == sha3, "forced verify re-hashes");

            // mtime change (same size) triggers re-hash
            File.SetLastWriteTimeUtc(full, t1.AddSeconds(5));
            // Moving the mtime by 5 seconds at the same size is enough to invalidate the entry.
            string h5 = cache.GetHash(tmp, rel, false, null, out hashed);
            Check(hashed && h5 == sha3, "changed mtime triggers re-hash");

            // size change triggers re-hash
            File.WriteAllText(full, "xyzw", new UTF8Encoding(false));
            // Four bytes now, so the size key differs and the file is re-hashed.
            string h6 = cache.GetHash(tmp, rel, false, null, out hashed);
            Check(hashed && h6 == Hashing.Sha1Bytes(Encoding.ASCII.GetBytes("xyzw")), "changed size triggers re-hash");

            // save/load roundtrip
            string cachePath = Path.Combine(tmp, "launcher.cache");
            // After the save/load round trip, the loaded cache must hold one entry that can be
            // looked up by the current size and last-write ticks.
            cache.Save(cachePath);
            FileCache cache2 = FileCache.Load(cachePath);
            FileInfo fi = new FileInfo(full);
            Check(cache2.Count == 1 && cache2.Lookup(rel, fi.Length, fi.LastWriteTimeUtc.Ticks) == h6, "cache save/load round-trip");
            string savedLine = File.ReadAllText(cachePath).Trim();
            // One line per entry, in the form "Data\a b(1).txt|4|<ticks>|<sha1>".
            Check(savedLine.Split('|').Length == 4
                  && savedLine.StartsWith(rel + "|4|"), "cache line format path|size|ticks|sha1");

            // malformed cache lines are ignored
            File.AppendAllText(cachePath, "broken|line\r\n..\\x|1|2|a9993e364706816aba3e25717850c26c9cd0d89d\r\n");
            // "broken|line" has too few fields and "..\x" is a traversal path; both are dropped,
            // leaving the one valid entry.
            Check(FileCache.Load(cachePath).Count == 1, "cache ignores malformed lines");
        } finally {
            // Deletion errors are ignored so that cleanup can never turn a pass into a failure.
            try { Directory.Delete(tmp, true); } catch {}
        }

        // ---------------- path comparison ----------------
        Check(Installer.PathsEqual(@"C:\IxnoFen\", @"c:\ixnofen"), "path comparison");

        // ---------------- language / resolution mapping ----------------
        Check(L.FromLangId(1046) == "Por" && L.FromLangId(2070) == "Por" && L.FromLangId(3082) == "Spn"
              && L.FromLangId(2058) == "Spn" && L.FromLangId(1033) == "Eng" && L.FromLangId(1031) == "Eng",
              "UI language mapping");
        // Normalize accepts any letter case and returns the canonical form, or null for an unknown
        // code.
        Check(L.Normalize("por") == "Por" && L.Normalize("SPN") == "Spn" && L.Normalize("Eng") == "Eng" && L.Normalize("xx") == null,
              "language code normalisation");
        string missing;
        // If any string is untranslated, the missing names appear in the check label.
        Check(L.AllComplete(out missing), "all strings translated (missing: " + (missing ?? "none") + ")");
        // The legacy width and height tables must pair up one-to-one, and exactly three mode keys
        // must exist.
        Check(GameSettings.LegacyW.Length == GameSettings.LegacyH.Length && GameSettings.ModeKeys.Length == 3,
              "resolution / display mode tables");
        // A size larger than those tested (2560x1440) maps to the same index as 1920x1080.
        Check(GameSettings.LegacyIndex(1920, 1080) == 8 && GameSettings.LegacyIndex(1366, 768) == 3
              && GameSettings.LegacyIndex(2560, 1440) == 8, "legacy resolution index");
        int liveSel;
        // Modes 0, 2 and 1 are taken as full screen, borderless and windowed, following the check
        // names below. liveSel is overwritten by each call and never checked.
        List<System.Drawing.Size> fullSizes = DisplayInfo.Sizes(0, out liveSel);
        List<System.Drawing.Size> borderless = DisplayInfo.Sizes(2, out liveSel);
        List<System.Drawing.Size> windowed = DisplayInfo.Sizes(1, out liveSel);
        // The list must hold between 1 and 12 sizes, and the monitor's native size must be among
        // them.
        Check(fullSizes.Count >= 1 && fullSizes.Count <= 12 && fullSizes.Contains(DisplayInfo.Native(null)),
              "full screen sizes include the monitor size");
        Check(borderless.Count == 1 && borderless[0] == DisplayInfo.Native(null), "borderless = monitor size");
        Check(windowed.Count >= 1 && windowed.Count <= 12, "window sizes");
        Check(GameSettings.LangValue == "PegasusLanguage", "language registry value is PegasusLanguage");

        // The crash tests run last. An exception in the first one skips the upload test, because
        // Run's catch ends the sequence.
        CrashFieldsTest();
        CrashUploadTest();
    }
}
}
