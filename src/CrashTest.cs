using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxnoFen
{
    // End-to-end test of crash reporting: the game is an ordinary copy of this same exe in a game
    // folder, so the normal game-watch path runs and CrashReporter / WerDumps / CrashCapture run
    // as they do for real.
    //
    // Three crash paths: A) launcher reads the exit code, B) a real fail fast the launcher gets
    // from Windows Error Reporting (event 1000 + WER dump), C) a crash the client caught writes
    // its own report.
    //
    //   CallaTo.exe --crash-test [--dir d] --url U --server-dir F --log f
    //       A: --fake-crash C0000374 wait      — killed (0xC0000374): no Windows error report
    //       B: --fake-crash C0000409 failfast  — uncaught 0xC0000409 → WER: event 1000 + dump
    //       C: --fake-crash C0000005 client    — writes its own report (0xC0000005)
    //       D: launcher not waiting            — start-up scan reads the Windows log (C0000374)
    //       E: --fake-crash 0        exit      — clean exit writes nothing
    //       F: the client's full dump of crash C in the game folder is skipped, no second
    //          report (it would attach that crash's stack to the wrong build).
    // Each run gets its own run_<time> folder under --dir.
    internal static class CrashTest
    {
        static StringBuilder log;
        static int fails;

        /// <summary>
        /// Mirrors the native EXCEPTION_RECORD layout. Info must be exactly 15 pointers long, or
        /// marshalling fails because of the ByValArray size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct EXCEPTION_RECORD
        {
            public uint Code, Flags;
            public IntPtr Record, Address;
            public uint Count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] public IntPtr[] Info;
        }

        /// <summary>
        /// With a null context and zero flags the process ends at once. No .NET handler or finally
        /// block runs, so Windows Error Reporting sees an uncaught crash.
        /// </summary>
        [DllImport("kernel32.dll")] static extern void RaiseFailFastException(
            ref EXCEPTION_RECORD rec, IntPtr context, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(
            IntPtr module, string name);

        static void Check(bool ok, string name)
        {
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + name);
            if (!ok) fails++;
        }

        // ---- the impersonated game -----------------------------------------------------

        // Runs inside the copied game build: pretend to be the game crashing. "wait" stays alive
        // (like the game) until the test terminates it; "exit" exits with the code; "client"
        // writes its own crash report like the client does and exits with the code; anything
        // else raises a fail-fast exception with the code.
        public static int FakeCrash(string[] args)
        {
            // If the flag is missing, i is -1, so i + 1 is 0 and args[0] gets parsed as the code.
            // The default code is used only when args is empty.
            int i = Array.FindIndex(args, a => a == "--fake-crash");
            uint code = i + 1 < args.Length
                ? uint.Parse(args[i + 1], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : 0xC0000374u;
            // An absent mode means a real fail fast, which is crash path B.
            string mode = i + 2 < args.Length ? args[i + 2] : "failfast";
            string game = Path.GetDirectoryName(Application.ExecutablePath);
            // Sleeps two minutes, long enough for the test to kill it after 1.5 s. The launcher
            // then sees only the kill's exit code, with no error report.
            if (mode == "wait") { Thread.Sleep(120 * 1000); return 0; }
            // A code of 0 gives case E's clean exit. Codes from 0x80000000 up wrap to negative
            // ints, which is what a crashed process reports.
            if (mode == "exit") return (int)code;

            if (mode == "client")
            {
                string reports = Path.Combine(game, Config.CrashReportDir);
                Directory.CreateDirectory(reports);
                DateTime now = DateTime.Now;
                // The stem is named to the second, so two client crashes in the same second
                // overwrite each other's report and dump.
                string stem = Path.Combine(reports, "crash_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
                File.WriteAllBytes(stem + ".dmp", Encoding.ASCII.GetBytes("MDMP fake client dump"));
                // The text is written in the system ANSI code page, as the client does. Readers
                // must decode it the same way, not as UTF-8.
                File.WriteAllText(stem + ".txt", "IxnoFen client crash\n" +
                    "Time: " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n" +
                    "Exe timestamp: " + CrashCapture.PeStamp(Application.ExecutablePath) + "\n" +
                    "Exception: " + code.ToString("X8", CultureInfo.InvariantCulture) + " at 00401234\n" +
                    "Module: " + Application.ExecutablePath + " + 00001234\n" +
                    "\n--- Call stack ---\n" +
                    "00 IxnoFen.exe + 00001234\n",
                    Encoding.Default);
                // Exits straight away with the crash code, so the launcher reads it as a crashed
                // exit and not a clean one.
                Environment.Exit((int)code);
            }

            var rec = new EXCEPTION_RECORD
            {
                Code = code,
                Flags = 1, // EXCEPTION_NONCONTINUABLE
                Info = new IntPtr[15],
            };
            // The fault address points into kernel32's Sleep, so event 1000 names kernel32.dll as
            // the fault module. Check B relies on that.
            rec.Address = GetProcAddress(GetModuleHandle("kernel32.dll"), "Sleep");
            // This never returns, and the return below is never reached.
            RaiseFailFastException(ref rec, IntPtr.Zero, 0);
            return 1;
        }

        // ---- the test ------------------------------------------------------------------

        public static int Run(string dir, string url, string serverDir, string logPath)
        {
            log = new StringBuilder();
            fails = 0;
            try { RunCore(dir, url, serverDir); }
            catch (Exception e) { Check(false, "exception: " + e); }
            log.AppendLine(fails == 0 ? "ALL CRASH TESTS PASSED" : fails + " CRASH TEST(S) FAILED");

            string text = log.ToString();
            // Attaches to the parent console so a command-line caller sees the result. A Windows
            // Forms exe has no console of its own, so failure here is ignored.
            try { Native.AttachConsole(-1); Console.WriteLine(); Console.Write(text); } catch { }
            if (!string.IsNullOrEmpty(logPath))
                File.WriteAllText(logPath, text, new UTF8Encoding(false));
            return fails == 0 ? 0 : 1;
        }

        static string Sent(string dir) { return Path.Combine(dir, Config.CrashReportDir, "sent"); }
        static string[] SentReports(string dir)
        {
            if (!Directory.Exists(Sent(dir))) return new string[0];
            string[] f = Directory.GetFiles(Sent(dir), "*.txt");
            // Report names carry a sortable timestamp, so an ordinal name sort gives upload order.
            Array.Sort(f, StringComparer.OrdinalIgnoreCase); // oldest first
            return f;
        }
        // The first report uploaded since the earlier listing.
        static string NewReport(string dir, string[] before)
        {
            foreach (string f in SentReports(dir))
                if (Array.IndexOf(before, f) < 0) return f;
            return null;
        }
        static Process StartGame(string dir, string code, string mode)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(dir, Config.GameExe),
                "--fake-crash " + code + " " + mode) { WorkingDirectory = dir, UseShellExecute = true });
        }
        // Run a fake crash the way the launcher's game launch does it, and return the number of
        // reports uploaded.
        static int Watched(string dir, string url, string code, string mode, int killAfterMs)
        {
            Process g = StartGame(dir, code, mode);
            // Must be called before the kill, so GameWatch holds the process handle and start time
            // while the game is still running.
            GameWatch.Begin(g, dir, Path.Combine(dir, Config.GameExe), "crash-test");
            if (killAfterMs > 0)
            {
                Thread.Sleep(killAfterMs);
                // Ends the game with the crash code as its exit code. The code is parsed as hex,
                // e.g. "C0000374" gives 0xC0000374.
                Native.TerminateProcess(g.Handle, uint.Parse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            return GameWatch.WaitAndReport(url);
        }
        // Print a report (minus the call stack lines) and hand back its text.
        static string Show(string f)
        {
            if (f == null) return "(none)";
            // Call stack lines begin with "00 " and are left out to keep the log short.
            string text = CrashFields.ReadFile(f);
            log.AppendLine("      --- " + Path.GetFileName(f) + " ---");
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
                if (line.Length > 0 && !line.StartsWith("00 ") && !line.StartsWith("---"))
                    log.AppendLine("      " + line);
            return text;
        }

        static void RunCore(string dir, string url, string serverDir)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("--url <crashreport.php> is required");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "ixnofen_crashtest");
            string parent = Path.GetFullPath(dir);
            // Each run gets a fresh folder, so reports from earlier runs can't count as new ones.
            dir = Path.Combine(parent, "run_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));

            // The game: a copy of this exe under the client's name, with its config files.
            Directory.CreateDirectory(dir);
            File.Copy(Application.ExecutablePath, Path.Combine(dir, Config.GameExe), true);
            File.WriteAllText(Path.Combine(dir, "config.ini"),
                "[Graphics]\r\nPreset=2\r\nRealistic=0\r\nFpsLimit=120\r\n");
            File.WriteAllText(Path.Combine(dir, "QeffectsGL.ini"),
                "[Generic]\r\nEnabled=1\r\nMultisample=4\r\n");
            // This is an empty file. Only its presence in the game folder matters.
            File.WriteAllBytes(Path.Combine(dir, "opengl32.dll"), new byte[0]);
            log.AppendLine("game folder: " + dir);
            log.AppendLine("upload to:   " + url);
            log.AppendLine("WER LocalDumps key (HKLM, any): " + WerDumps.AnyLocalDumps()
                + ", ours: " + WerDumps.Exists());

            // ---- A. killed with STATUS_HEAP_CORRUPTION: no Windows error report --------
            log.AppendLine("== A: killed with 0xC0000374 (no Windows error report) ==");
            string[] a = SentReports(dir);
            int n = Watched(dir, url, "C0000374", "wait", 1500);
            // If no report was uploaded, aText is "(none)" rather than null, so the later Contains
            // checks fail instead of throwing.
            string aText = Show(NewReport(dir, a));
            Check(n == 1 && aText != null, "A: one report uploaded (" + n + ")");
            Check(aText.Contains("source: launcher") && aText.Contains("exit_code: 0xC0000374")
                  && aText.Contains("Exception: C0000374 (heap corruption)"), "A: launcher report with the exit code");
            Check(aText.Contains("Exe timestamp: " + CrashCapture.PeStamp(Path.Combine(dir, Config.GameExe)))
                  && aText.Contains("launcher: 1.4.0"), "A: client build + launcher version");
            // Only the leading "0" of the seconds is matched, since the game ran for about 1.5 s.
            Check(aText.Contains("played_s: ") && aText.Contains("Played: 0h 00m 0"), "A: time played");
            Check(aText.Contains("Fault: unknown (no Windows error report"), "A: no fault module without a Windows report");
            Check(aText.Contains("gpu: ") && aText.Contains("os: Windows") && aText.Contains("ram: ")
                  && aText.Contains("screen: ") && aText.Contains("cpu: "),
                  "A: GPU / Windows / RAM / screen / CPU");
            Check(aText.Contains("preset: High (2)") && aText.Contains("qeffects: on (FSAA 4x)")
                  && aText.Contains("realistic: 0") && aText.Contains("game_display: "),
                  "A: graphics preset + QeffectsGL from the game folder");

            // ---- B. real fail fast 0xC0000409: WER gives the fault module and a dump ---
            log.AppendLine("== B: fail fast 0xC0000409 (WER: event 1000 + dump) ==");
            a = SentReports(dir);
            n = Watched(dir, url, "C0000409", "failfast", 0);
            string bFile = NewReport(dir, a);
            string bText = Show(bFile);
            Check(n == 1 && bText != null, "B: one report uploaded (" + n + ")");
            Check(bText.Contains("source: launcher") && bText.Contains("exit_code: 0xC0000409")
                  && bText.Contains("exception: 0xC0000409"), "B: exit code + exception from the event");
            Check(bText.IndexOf("fault_module: kernel32.dll", StringComparison.OrdinalIgnoreCase) >= 0,
                  "B: fault module from event 1000");
            Check(bText.Contains("fault_offset: 0x") && bText.Contains("wer_report: ") && bText.Contains("Module: "),
                  "B: fault offset + WER report id");
            if (WerDumps.AnyLocalDumps())
                Check(bFile != null && File.Exists(Path.ChangeExtension(bFile, ".dmp"))
                      && bText.Contains("Windows error report dump"), "B: WER dump paired with the report and uploaded");
            else
                log.AppendLine("SKIP  B: dump (no LocalDumps key on this PC)");

            // ---- C. the client's own report: completed and uploaded ---------------------
            log.AppendLine("== C: the client writes its own report (0xC0000005) ==");
            a = SentReports(dir);
            n = Watched(dir, url, "C0000005", "client", 0);
            string cFile = NewReport(dir, a);
            string cText = Show(cFile);
            Check(n == 1 && SentReports(dir).Length == a.Length + 1,
                  "C: exactly one report (the client's) uploaded (" + n + ")");
            Check(cText.StartsWith("IxnoFen client crash\n") && cText.Contains("source: client")
                  && cText.Contains("exit_code: 0xC0000005") && cText.Contains("gpu: "),
                  "C: client report completed with the context");
            Check(cFile != null && File.Exists(Path.ChangeExtension(cFile, ".dmp")), "C: client dump uploaded with it");

            // ---- D. the launcher missed it: the next start still uploads it ------------
            log.AppendLine("== D: fail fast 0xC0000374 with no launcher waiting (start-up scan) ==");
            Process d = StartGame(dir, "C0000374", "failfast");
            d.WaitForExit();
            // The wait is a guess. If Windows hasn't logged event 1000 yet, D fails.
            Thread.Sleep(3000); // let Windows error reporting log the crash
            // Lets the start-up scan take events only seconds old. This static setting stays in
            // effect for the rest of the run.
            CrashCapture.MinEventAge = TimeSpan.Zero; // the event is only seconds old
            a = SentReports(dir);
            var dLog = new StringBuilder();
            Action<string> dl = s => dLog.AppendLine(s);
            n = CrashReporter.UploadAll(dir, "crash-test", url, dl);
            string dFile = NewReport(dir, a);
            string dText = Show(dFile);
            Check(n == 1 && dText.Contains("source: wer") && dText.Contains("exception: 0xC0000374")
                  && dText.Contains("pid: " + d.Id), "D: the crash found in the Windows log, uploaded once (" + n + ")");
            a = SentReports(dir);
            // A second scan of the same Windows log must upload nothing. This proves the crashes
            // already reported are remembered.
            n = CrashReporter.UploadAll(dir, "crash-test", url, dl);
            Check(n == 0 && SentReports(dir).Length == a.Length, "D: next start uploads nothing again (A-D not duplicated) (" + n + ")");
            log.AppendLine("      upload log: " + dLog.ToString().Trim().Replace("\r\n", " | "));

            // ---- E. a clean exit writes no report --------------------------------------
            log.AppendLine("== E: normal exit ==");
            a = SentReports(dir);
            n = Watched(dir, url, "0", "exit", 0);
            Check(n == 0 && SentReports(dir).Length == a.Length, "E: exit code 0 writes no report");

            // ---- F. the client's full dump of crash C, written after the launcher saw the
            // exit: it must not get its own report - it would carry crash C's stack to the
            // wrong build ----------------------------------------------------------------
            log.AppendLine("== F: the client's full dump of crash C in the game folder ==");
            if (cFile == null) throw new Exception("F needs the report of C");
            DateTime t = File.GetLastWriteTime(cFile);
            // The file name takes unpadded fields from C's report time, e.g. 2024-3-5_9h7m2s.dmp.
            // The pattern is built from the C# code, not from a format string.
            string fullDump = Path.Combine(dir, t.Year + "-" + t.Month + "-" + t.Day + "_" + t.Hour + "h" + t.Minute + "m" + t.Second + "s.dmp");
            File.WriteAllBytes(fullDump, Encoding.ASCII.GetBytes("MDMP fake root dump"));
            // Backdated by a minute so the scan doesn't treat the dump as still being written.
            File.SetLastWriteTimeUtc(fullDump, DateTime.UtcNow.AddMinutes(-1));
            a = SentReports(dir);
            n = CrashReporter.UploadAll(dir, "crash-test", url, dl);
            Check(n == 0 && !File.Exists(fullDump)
                  && File.Exists(Path.Combine(dir, Config.CrashReportDir, "skipped", Path.GetFileName(fullDump))),
                  "F: root dump skipped, no second report (" + n + ")");
            // And no uploaded report holds an account or password.
            foreach (string f in SentReports(dir))
            {
                string low = CrashFields.ReadFile(f).ToLowerInvariant();
                // Both words are matched in lower case anywhere in the report, so a field name
                // holding either word also fails.
                Check(low.IndexOf("password", StringComparison.Ordinal) < 0
                      && low.IndexOf("account", StringComparison.Ordinal) < 0,
                      "no account / password in " + Path.GetFileName(f));
            }

            // ---- with a server mirror: every report has its JSON -----------------------
            if (!string.IsNullOrEmpty(serverDir))
            {
                // Uses the UTC date folder. A run that crosses UTC midnight splits its files over
                // two folders.
                string dayDir = Path.Combine(serverDir, DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                string[] jsons = Directory.Exists(dayDir) ? Directory.GetFiles(dayDir, "*.json") : new string[0];
                string[] txts = Directory.Exists(dayDir) ? Directory.GetFiles(dayDir, "*.txt") : new string[0];
                string[] dmps = Directory.Exists(dayDir) ? Directory.GetFiles(dayDir, "*.dmp") : new string[0];
                log.AppendLine("server folder " + dayDir + ": " + txts.Length + " txt, "
                    + dmps.Length + " dmp, " + jsons.Length + " json");
                // At least A, B, C and D must have reached the server.
                Check(txts.Length >= 4 && jsons.Length == txts.Length, "server: every report has its .json");
                bool okJson = jsons.Length > 0;
                bool jsonNoAccount = true;
                foreach (string j in jsons)
                {
                    string jt = File.ReadAllText(j);
                    if (!jt.Contains("\"source\"") || !jt.Contains("\"exit_code\"") || !jt.Contains("\"gpu\"") || !jt.Contains("\"os\""))
                        okJson = false;
                    // An empty user name would match every file.
                    if (jt.IndexOf(Environment.UserName, StringComparison.OrdinalIgnoreCase) >= 0)
                        jsonNoAccount = false;
                }
                Check(okJson, "server: .json has source / exit_code / gpu / os");
                Check(jsonNoAccount, "server: no Windows user name in the .json fields");
                if (jsons.Length > 0)
                    log.AppendLine("      " + Path.GetFileName(jsons[jsons.Length - 1]) + ": "
                        + File.ReadAllText(jsons[jsons.Length - 1]).Replace("\n", "\n      "));
            }
        }
    }
}
