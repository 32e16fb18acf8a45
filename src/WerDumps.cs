/*
 * Manages the machine-wide Windows Error Reporting LocalDumps key for the game executable under
 * HKLM. RequestRegister and RequestUnregister check the key first, then relaunch the launcher
 * elevated with --register-wer or --unregister-wer and turn its exit code into a status string.
 * RegisterElevated and UnregisterElevated do the registry writes and return integer codes for that
 * exit code. IsRegistered, Exists and AnyLocalDumps only read, and treat any error as false.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace IxnoFen
{
    internal static class WerDumps
    {
        public static readonly string KeyPath =
            Config.WerLocalDumpsKey + @"\" + Config.GameExe;

        /// <summary>
        /// Uses the 64-bit view on a 64-bit OS so a 32-bit process reaches the same key WER reads
        /// rather than the redirected 32-bit one.
        /// </summary>
        private static RegistryKey Hklm()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        public static string DumpFolder(string installDir) { return Path.Combine(Path.GetFullPath(installDir), Config.CrashReportDir); }

        public static void Write(RegistryKey root, string subKey, string dumpFolder)
        {
            using (RegistryKey k = root.CreateSubKey(subKey))
            {
                k.SetValue("DumpFolder", dumpFolder, RegistryValueKind.ExpandString);
                k.SetValue("DumpCount",  Config.WerDumpCount, RegistryValueKind.DWord);
                k.SetValue("DumpType",   0, RegistryValueKind.DWord);
                k.SetValue("CustomDumpFlags", Config.WerCustomDumpFlags, RegistryValueKind.DWord);
            }
        }

        public static string ReadFolder(RegistryKey root, string subKey)
        {
            // Reads the stored text without expanding environment names, so IsRegistered compares
            // exactly what Write stored; a missing key or a non-string value gives null.
            using (RegistryKey k = root.OpenSubKey(subKey))
                return k == null ? null : k.GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }

        // True only when the key exists AND points at this install.
        public static bool IsRegistered(string installDir)
        {
            try
            {
                using (RegistryKey r = Hklm())
                {
                    string f = ReadFolder(r, KeyPath);
                    return f != null && Installer.PathsEqual(f, DumpFolder(installDir));
                }
            }
            catch { return false; }
        }

        // ANY key at our path, wherever it points — Unregister's existence test.
        public static bool Exists()
        {
            try { using (RegistryKey r = Hklm()) using (RegistryKey k = r.OpenSubKey(KeyPath)) return k != null; }
            catch { return false; }
        }

        public static bool AnyLocalDumps()
        {
            try
            {
                using (RegistryKey r = Hklm())
                using (RegistryKey k = r.OpenSubKey(Config.WerLocalDumpsKey))
                    return k != null;
            }
            catch { return false; }
        }

        public static int RegisterElevated(string dir)
        {
            try
            {
                // Exit codes: 0 written, 1 exception, 2 empty, quoted or relative path, 3 drive
                // root or no CallaTo.exe in the folder.
                if (string.IsNullOrEmpty(dir) || dir.IndexOf('"') >= 0 || !Path.IsPathRooted(dir)) return 2;
                dir = Path.GetFullPath(dir);                              // normalise: no trailing slash, no "."
                // For example "D:\" trims to "D:", length 2, and is refused, while "D:\Games"
                // passes.
                if (dir.TrimEnd('\\').Length <= 3) return 3;              // refuse a drive root — the key is machine-wide
                // The launcher file must sit in the folder, so only an install directory can be
                // registered.
                if (!File.Exists(Path.Combine(dir, Config.LauncherFileName))) return 3;
                using (RegistryKey r = Hklm()) Write(r, KeyPath, DumpFolder(dir));
                return 0;
            }
            catch { return 1; }
        }

        public static int UnregisterElevated()
        {
            // A missing key isn't an error here, so unregistering twice still returns 0.
            try { using (RegistryKey r = Hklm()) r.DeleteSubKeyTree(KeyPath, false); return 0; }
            catch { return 1; }
        }

        public static string RequestRegister(string launcherExe, string dir)
        {
            if (IsRegistered(dir)) return "already registered";
            // The dump folder is created before elevation; a failure here is ignored and
            // registration still goes ahead.
            try { Directory.CreateDirectory(DumpFolder(dir)); } catch { }
            // The trailing backslash is trimmed because a backslash just before the closing quote
            // would escape it under Windows command-line parsing.
            return RunElevated(launcherExe, "--register-wer \"" + Path.GetFullPath(dir).TrimEnd('\\') + "\"");
        }

        public static string RequestUnregister(string launcherExe)
        {
            if (!Exists()) return "not registered";
            return RunElevated(launcherExe, "--unregister-wer");
        }

        private static string RunElevated(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                // The runas verb needs shell execution to raise the elevation prompt; the wait
                // below allows 2 minutes for the prompt and the elevated run.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return "not started";
                    if (!p.WaitForExit(120000)) return "no answer in 2 min";
                    return p.ExitCode == 0 ? "ok" : "failed (" + p.ExitCode + ")";
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native error 1223 when starting is reported as "declined"; other start failures
                // return their message.
                return ex.NativeErrorCode == 1223 ? "declined" : "error " + ex.Message;
            }
            catch (Exception ex) { return "error " + ex.Message; }
        }
    }
}
