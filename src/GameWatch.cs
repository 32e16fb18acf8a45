using System;
using System.Diagnostics;

namespace IxnoFen
{
    // What the launcher recorded about a game run it started: pid and start time, filled in
    // at launch; exit time and code, filled in when it exits; and the client's build.
    internal class GameRun
    {
        public string InstallDir;
        public int Pid;
        public long StartFileTime;      // UTC file time of StartUtc
        public DateTime StartUtc = DateTime.MinValue, ExitUtc;
        /// <summary>
        /// This holds the raw process exit code as unsigned, e.g. -1073740940 is stored as
        /// 0xC0000374.
        /// </summary>
        public uint ExitCode;
        public string Build;            // PE link timestamp of the client that was played
    }

    // Watches the game the launcher started: waits for it to exit, lets CrashCapture decide
    // whether it crashed and then uploads the crash reports.
    internal static class GameWatch
    {
        static Process game;
        static GameRun run;

        public static bool Active { get { return game != null; } }

        // Start watching the given process.
        public static void Begin(Process p, string installDir, string exe, string manifestVersion)
        {
            if (p == null) return;
            var r = new GameRun { InstallDir = installDir, StartUtc = DateTime.UtcNow };
            // If the pid can't be read the process is already gone, so nothing is watched.
            try { r.Pid = p.Id; } catch { return; }
            // Falls back to the time of this call when the start time can't be read.
            try { r.StartUtc = p.StartTime.ToUniversalTime(); } catch { }
            // Derived from StartUtc, so it matches whichever start time ended up being used.
            r.StartFileTime = r.StartUtc.ToFileTimeUtc();
            r.Build = CrashCapture.PeStamp(exe);
            // A second Begin replaces the process being watched, and the earlier one is never
            // reported.
            game = p;
            run = r;
            version = manifestVersion ?? "";
            CrashReporter.Log(installDir, "game started (pid " + r.Pid + ", build " + (r.Build ?? "?") + ")");
        }

        // Block until the game exits; if CrashCapture finds a crash, upload the reports and
        // return how many were uploaded.
        public static int WaitAndReport(string url)
        {
            Process p = game;
            GameRun r = run;
            if (p == null) return 0;
            // Cleared before the wait, so Active is false and a second call returns 0 without
            // waiting again.
            game = null;
            Action<string> logLine = s => CrashReporter.Log(r.InstallDir, s);
            try
            {
                p.WaitForExit();
                // Kept as a fallback in case ExitTime throws.
                r.ExitUtc = DateTime.UtcNow;
                r.ExitCode = unchecked((uint)p.ExitCode);
                // ExitTime is the real exit moment and can be earlier than the wait returning.
                try { r.ExitUtc = p.ExitTime.ToUniversalTime(); } catch { }
            }
            catch (Exception e) { logLine("game watch error: " + e.Message); return 0; }
            finally { try { p.Dispose(); } catch { } }

            bool crash = false;
            // An error inside capture counts as no crash, so nothing is uploaded.
            try { crash = CrashCapture.OnGameExit(r, logLine); }
            catch (Exception e) { logLine("crash capture error: " + e.Message); }
            if (!crash) return 0;
            try { return CrashReporter.UploadAll(r.InstallDir, version, url, logLine); }
            catch (Exception e) { logLine("crash report upload error: " + e.Message); return 0; }
        }

        /// <summary>
        /// This is the manifest version passed to the last Begin, and it is sent with the uploads.
        /// </summary>
        static string version = "";
    }
}
