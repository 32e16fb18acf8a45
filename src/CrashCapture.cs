using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace IxnoFen
{
    // Decides whether the game crashed and writes (or completes) the crash report for it.
    internal static class CrashCapture
    {
        /// <summary>
        /// The start-up scan takes only WER events at least this old: a younger one may belong to a
        /// game a launcher is still watching, which reports it itself.
        /// </summary>
        public static TimeSpan MinEventAge = TimeSpan.FromMinutes(2);

        public static bool IsCrashCode(uint code)
        {
            // NTSTATUS error codes all start with C, but 0xC000013A is the console close or logoff.
            // 0xE06D7363 is an uncaught C++ exception and 0x40000015 is abort().
            return (code & 0xF0000000u) == 0xC0000000u && code != 0xC000013Au
                || code == 0xE06D7363u || code == 0x40000015u;
        }

        // The link time stamp of the PE header, which tells the client builds apart.
        public static string PeStamp(string exe)
        {
            try
            {
                using (var b = new BinaryReader(new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    b.BaseStream.Position = 0x3C;
                    b.BaseStream.Position = b.ReadInt32();
                    if (b.ReadUInt32() != 0x00004550u) return null;   // "PE\0\0"
                    b.ReadUInt32();                                     // machine, section count
                    return b.ReadUInt32().ToString("X8", CultureInfo.InvariantCulture);
                }
            }
            catch { return null; }
        }

        public static bool OnGameExit(GameRun r, Action<string> log)
        {
            if (!IsCrashCode(r.ExitCode)) { log("game exited (0x" + Hex(r.ExitCode) + ")"); return false; }
            log("game crashed (0x" + Hex(r.ExitCode) + ", pid " + r.Pid + ")");
            string reports = Path.Combine(r.InstallDir, Config.CrashReportDir);
            string client = ClientReport(reports, r.StartUtc);
            // Windows may log the crash a moment after the exit, so the event is looked for for up
            // to 3 s; a client report already names the fault, so then it is looked for once.
            WerEvent e = Find(r);
            for (int i = 0; e == null && client == null && i < 12; i++) { Thread.Sleep(250); e = Find(r); }
            string txt = Report(r, e, client == null ? "launcher" : "client", client);
            // Marked by pid and start time too, so an event Windows logs only later is not reported
            // again by the start-up scan.
            SeenCrashes.Add(reports, e, r.Pid, r.StartFileTime);
            log("crash report " + Path.GetFileName(txt) + (e != null ? " (Windows error report " + e.ReportId + ")" : ""));
            return true;
        }

        static WerEvent Find(GameRun r)
        {
            // The event holds the process's own start time; GameRun's may be a little later when
            // it had to fall back to the time the watch began.
            foreach (WerEvent e in WerEvent.Read(r.StartUtc))
                if (e.Pid == r.Pid && Math.Abs(e.StartFileTime - r.StartFileTime) <= 50000000L) return e;
            return null;
        }

        // The newest report the client wrote itself during this run and nobody has completed yet.
        static string ClientReport(string reports, DateTime startUtc)
        {
            string found = null;
            try
            {
                foreach (string f in Directory.GetFiles(reports, "crash_*.txt"))
                {
                    if (File.GetLastWriteTimeUtc(f) < startUtc) continue;
                    string t = CrashFields.ReadFile(f);
                    if (t.StartsWith("IxnoFen client crash") && !CrashFields.HasBlock(t)
                        && (found == null || string.CompareOrdinal(f, found) > 0)) found = f;
                }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Writes the launcher's own report of a crash (source launcher, or wer from the start-up
        /// scan), or completes the client's report txt, pairs the crash's WER dump with it and
        /// returns the report's path.
        /// </summary>
        internal static string Report(GameRun r, WerEvent e, string source, string txt)
        {
            string reports = Path.Combine(r.InstallDir, Config.CrashReportDir);
            Directory.CreateDirectory(reports);
            TimeSpan played = r.ExitUtc > r.StartUtc ? r.ExitUtc - r.StartUtc : TimeSpan.Zero;
            var head = new StringBuilder();
            if (txt == null)
            {
                DateTime t = r.ExitUtc.ToLocalTime();
                string stem = Path.Combine(reports, t.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                txt = stem + ".txt";
                for (int i = 1; File.Exists(txt); i++) txt = stem + "-" + i + ".txt";
                // The first lines follow the client's own report, so CrashFields.Parse reads both.
                string name = Name(r.ExitCode);
                head.Append("IxnoFen game crash (reported by the launcher)\r\n");
                head.Append("Time: ").Append(t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("\r\n");
                if (r.Build != null) head.Append("Exe timestamp: ").Append(r.Build).Append("\r\n");
                head.Append("Exception: ").Append(Hex(r.ExitCode)).Append(name != null ? " (" + name + ")" : "").Append("\r\n");
                head.AppendFormat(CultureInfo.InvariantCulture, "Played: {0}h {1:00}m {2:00}s\r\n", (int)played.TotalHours, played.Minutes, played.Seconds);
                head.Append(e != null ? "Module: " + e.Module + " + " + e.Offset : "Fault: unknown (no Windows error report for this crash)").Append("\r\n");
            }

            string dmp = Path.ChangeExtension(txt, ".dmp");
            string wer = Path.Combine(WerDumps.DumpFolder(r.InstallDir), Config.GameExe + "." + r.Pid + ".dmp");
            string dump = File.Exists(dmp) ? "client dump" : null;
            try
            {
                // Windows keeps several dumps and pids come back, so only a dump written since this
                // run started belongs to this crash.
                if (dump == null && File.Exists(wer) && File.GetLastWriteTimeUtc(wer) >= r.StartUtc)
                {
                    File.Move(wer, dmp);
                    dump = "Windows error report dump";
                }
            }
            catch { }

            var f = new List<KeyValuePair<string, string>>();
            Add(f, "source", source);
            Add(f, "launcher", Config.LauncherVersion);
            Add(f, "context_at", source == "wer" ? "startup" : "exit");
            Add(f, "pid", r.Pid.ToString(CultureInfo.InvariantCulture));
            Add(f, "started", r.StartUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            Add(f, "ended", r.ExitUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            Add(f, "played_s", ((long)played.TotalSeconds).ToString(CultureInfo.InvariantCulture));
            Add(f, "exit_code", "0x" + Hex(r.ExitCode));
            Add(f, "build", r.Build);
            if (e != null)
            {
                Add(f, "exception", "0x" + Hex(e.Code));
                Add(f, "fault_module", e.Module);
                Add(f, "fault_module_version", e.ModuleVersion);
                Add(f, "fault_offset", "0x" + e.Offset);
                Add(f, "wer_report", e.ReportId);
            }
            Add(f, "dump", dump);
            f.AddRange(CrashContext.Collect(r.InstallDir, r.StartUtc));
            File.AppendAllText(txt, head + CrashFields.Block(f));
            return txt;
        }

        static void Add(List<KeyValuePair<string, string>> f, string k, string v) { f.Add(new KeyValuePair<string, string>(k, v)); }

        static string Hex(uint code) { return code.ToString("X8", CultureInfo.InvariantCulture); }

        // Names of the exception codes a crashed game most often ends with.
        static string Name(uint code)
        {
            switch (code)
            {
                case 0xC0000005u: return "access violation";
                case 0xC0000017u: return "out of memory";
                case 0xC000001Du: return "illegal instruction";
                case 0xC0000094u: return "integer divide by zero";
                case 0xC00000FDu: return "stack overflow";
                case 0xC0000374u: return "heap corruption";
                case 0xC0000409u: return "stack buffer overrun / fail fast";
                case 0xC000041Du: return "exception in a user callback";
                case 0xE06D7363u: return "C++ exception";
                case 0x40000015u: return "abort";
            }
            return null;
        }
    }
}
