using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace IxnoFen
{
    // A crash of the game as Windows Error Reporting logged it: event 1000 of "Application Error"
    // in the Application event log.
    internal class WerEvent
    {
        public string ReportId;         // WER's report id; null on Windows 7, whose event has none
        public int Pid;
        public long StartFileTime;      // UTC file time of the crashed process's start
        public uint Code;               // exception code
        public string Build;            // PE link timestamp of the crashed exe, 8 hex digits
        public string Module, ModuleVersion, Offset;
        public DateTime TimeUtc;        // when the event was logged

        /// <summary>
        /// The game's crash events logged since sinceUtc, newest first. The event log is
        /// Windows-only: when it can't be read the list is empty (or holds what was read so far).
        /// </summary>
        public static List<WerEvent> Read(DateTime sinceUtc)
        {
            var l = new List<WerEvent>();
            try
            {
                using (var log = new EventLog("Application"))
                {
                    EventLogEntryCollection all = log.Entries;
                    // Entries are kept oldest first, so reading backwards can stop at the first one
                    // older than sinceUtc instead of walking the whole log.
                    for (int i = all.Count - 1; i >= 0; i--)
                    {
                        EventLogEntry x = all[i];
                        if (x.TimeGenerated.ToUniversalTime() < sinceUtc) break;
                        string[] s = x.ReplacementStrings;
                        // The strings are: 0 exe, 2 exe timestamp, 3 module, 4 its version, 6 code,
                        // 7 offset, 8 pid, 9 start time, 12 report id (Windows 8 and later).
                        if (x.Source != "Application Error" || (x.InstanceId & 0xFFFF) != 1000 || s.Length < 12
                            || !string.Equals(s[0], Config.GameExe, StringComparison.OrdinalIgnoreCase)) continue;
                        l.Add(new WerEvent
                        {
                            ReportId = s.Length > 12 && s[12].Length > 0 ? s[12] : null,
                            Pid = (int)Hex(s[8]),
                            StartFileTime = (long)Hex(s[9]),
                            Code = (uint)Hex(s[6]),
                            Build = Hex(s[2]).ToString("X8", CultureInfo.InvariantCulture),
                            Module = s[3],
                            ModuleVersion = s[4],
                            Offset = Hex(s[7]).ToString("X8", CultureInfo.InvariantCulture),
                            TimeUtc = x.TimeGenerated.ToUniversalTime(),
                        });
                    }
                }
            }
            catch { }
            return l;
        }

        // The event writes its numbers as hex, with or without a leading 0x.
        static ulong Hex(string s)
        {
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            return ulong.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}
