using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace IxnoFen
{
    // Entry point. Two operating modes:
    //   installer  -> no install found: offer to install the launcher
    //   launcher   -> an installation is present: plain sync + play
    // Also hosts the test modes: --pipeline-test (PipelineTest.cs), --selftest (SelfTest.cs),
    // --render-test (RenderTest.cs) and --crash-test.
    internal static class Program
    {
        static Mutex mutex;

        [STAThread]
        static int Main(string[] args)
        {
            // These modes are handled before network and UI setup, and before the single-instance
            // mutex.
            if (Has(args, "--register-wer")) return WerDumps.RegisterElevated(After(args, "--register-wer"));
            if (Has(args, "--unregister-wer")) return WerDumps.UnregisterElevated();
            if (Has(args, "--fake-crash")) return CrashTest.FakeCrash(args);

            ConfigureNetwork();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Test modes skip the mutex, so they can run alongside a normal launcher.
            if (Has(args, "--selftest")) return SelfTest.Run(After(args, "--selftest"));
            if (Has(args, "--pipeline-test"))
                return PipelineTest.Run(After(args, "--pipeline-test"), Has(args, "--no-shortcuts"), Has(args, "--selfupdate-only"), After(args, "--log"));
            if (Has(args, "--render-test"))
            {
                string rd = After(args, "--render-test") ?? Path.Combine(Installer.SelfDir, "render-test");
                return RenderTest.Run(rd, Has(args, "--debug"));
            }
            if (Has(args, "--crash-test")) return CrashTest.Run(After(args, "--dir"), After(args, "--url"), After(args, "--server-dir"), After(args, "--log"));

            L.Code = L.DetectDefault();
            // Uninstall runs before the mutex is taken, so it works even while a launcher is open.
            if (Has(args, "/uninstall") || Has(args, "--uninstall"))
            {
                Installer.UninstallInteractive();
                return 0;
            }

            // Local\ limits the single-instance lock to the current session.
            mutex = new Mutex(false, "Local\\CallaTo");
            bool got;
            try
            {
                // After an install or self-update the previous process may still hold the mutex,
                // so wait up to 8 s; otherwise fail at once.
                got = mutex.WaitOne(Has(args, "--postinstall") || Has(args, "--updated") ? 8000 : 0, false);
            }
            catch (AbandonedMutexException) { got = true; }
            if (!got) return 0; // a launcher is already running

            // Runs only once the mutex is held, so it cannot race another launcher instance.
            SyncEngine.CleanupOldExe(Application.ExecutablePath);
            try
            {
                string installDir;
                bool launcherMode = Installer.IsLauncherMode(out installDir);
                var form = launcherMode
                    ? new LauncherForm(LauncherMode.Launcher, installDir, Has(args, "--updated"))
                    : new LauncherForm(LauncherMode.Installer, Installer.SuggestInstallDir(), false);
                Application.Run(form);
            }
            finally { try { mutex.ReleaseMutex(); } catch { } }

            if (GameWatch.Active)
            {
                // The launcher exited but the game is still running: flush memory, then
                // wait for the game and report how it ended (no mutex held).
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                // Passing -1 for both sizes trims this process's working set while it waits on the
                // game.
                try { Native.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { }
                GameWatch.WaitAndReport(Config.CrashReportUrl);
            }
            return 0;
        }

        // TLS 1.0-1.2, plus TLS 1.3 when the runtime offers it, and a higher connection
        // limit than .NET 4.x's default of 2 connections per host.
        static void ConfigureNetwork()
        {
            try
            {
                var proto = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol = proto;
                // 12288 is the value of Tls13 on newer runtimes; where it is not supported, the
                // TLS 1.0-1.2 value set above stays in force.
                try { ServicePointManager.SecurityProtocol = proto | (SecurityProtocolType)12288; }   // Tls13 via the enum value
                catch (NotSupportedException) { }                                                      // runtime without TLS 1.3
            }
            catch { }
            try
            {
                // Turning off Expect: 100-continue saves a round trip on each POST.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = 8;
            }
            catch { }
        }

        static bool Has(string[] args, string a)
        {
            foreach (var x in args) if (string.Equals(x, a, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string After(string[] args, string a)
        {
            // Returns null when the flag is last or followed by another -- option, so a missing
            // value is never confused with the next flag.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], a, StringComparison.OrdinalIgnoreCase) && !args[i + 1].StartsWith("--"))
                    return args[i + 1];
            return null;
        }
    }
}
