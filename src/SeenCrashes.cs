/*
 * Keeps a file-backed record of crashes already reported, matched either by report ID (ignoring
 * case) or by process ID plus start time. Load parses the file into memory for Has checks. Add
 * appends straight to the file and leaves any loaded instance untouched, so a fresh Load is needed
 * to see the new entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace IxnoFen
{
    // Crash IDs the launcher has already reported.
    internal class SeenCrashes
    {
        private readonly HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<long[]> pids = new List<long[]>();   // [pid, startTimeSec]

        private static string FilePath(string dir) { return Path.Combine(dir, Config.CrashSeenFile); }

        public static SeenCrashes Load(string dir)
        {
            var s = new SeenCrashes();
            try
            {
                if (!File.Exists(FilePath(dir))) return s;
                // Unknown or malformed lines are skipped; if reading fails, whatever was parsed so
                // far is returned.
                foreach (string x in File.ReadAllLines(FilePath(dir)))
                {
                    if (x.StartsWith("rid:"))
                        s.ids.Add(x.Substring(4).Trim());
                    else if (x.StartsWith("pid:"))
                    {
                        string[] p = x.Substring(4).Split('@');
                        long a, b;
                        if (p.Length == 2 && long.TryParse(p[0], out a) && long.TryParse(p[1], out b))
                            s.pids.Add(new[] { a, b });
                    }
                }
            }
            catch { }
            return s;
        }

        public bool Has(WerEvent e)
        {
            if (e.ReportId != null && ids.Contains(e.ReportId)) return true;
            // Dividing by 10,000,000 turns 100 ns ticks into whole seconds, the same unit Add
            // stores. A stored pid matches within 5 seconds: 1000 against 1004 matches, 1000
            // against 1006 doesn't.
            long sec = e.StartFileTime / 10000000L;
            foreach (long[] p in pids)
                if (p[0] == e.Pid && Math.Abs(p[1] - sec) <= 5) return true;
            return false;
        }

        public static void Add(string dir, WerEvent e, int pid, long startFileTime)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string p = FilePath(dir);
                var lines = new List<string>();
                if (File.Exists(p)) lines.AddRange(File.ReadAllLines(p));
                if (e != null && e.ReportId != null) lines.Add("rid:" + e.ReportId);
                if (pid > 0)
                    lines.Add("pid:" + pid.ToString(CultureInfo.InvariantCulture) + "@" +
                              (startFileTime / 10000000L).ToString(CultureInfo.InvariantCulture));
                // Bounds the file: once it passes 600 lines the oldest are dropped to leave 500,
                // so 603 lines lose the first 103.
                if (lines.Count > 600) lines.RemoveRange(0, lines.Count - 500);
                File.WriteAllLines(p, lines.ToArray());
            }
            catch { }
        }
    }
}
