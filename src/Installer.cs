using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxnoFen
{
    // Installs the launcher into a folder, tells an installed copy from the downloaded installer,
    // and removes an install again (/uninstall).
    internal static class Installer
    {
        /// <summary>
        /// The HKCU key of the install. PipelineTest and the tests point it at a test key so they
        /// never touch a real install; GameSettings keeps the lite flag under it too.
        /// </summary>
        public static string RegKey = Config.RegistryKey;

        public static string SelfPath { get { return Application.ExecutablePath; } }
        public static string SelfDir { get { return Path.GetDirectoryName(SelfPath); } }

        public static string ReadInstallPath()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                    return k == null ? null : k.GetValue(Config.RegistryValue) as string;
            }
            catch { return null; }
        }

        public static bool PathsEqual(string a, string b)
        {
            // GetFullPath throws for null and for invalid paths, and those never name the same
            // place.
            try
            {
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// "lite" and the Portuguese "leve" both mark the light installer, e.g.
        /// IxnoFen-Setup-Leve.exe.
        /// </summary>
        public static bool NameSaysLite(string exePath)
        {
            string n = Path.GetFileName(exePath).ToLowerInvariant();
            return n.Contains("lite") || n.Contains("leve");
        }

        public static bool IsLauncherMode(out string installDir)
        {
            return IsLauncherMode(SelfPath, out installDir);
        }

        /// <summary>
        /// The copy that Install starts with --postinstall sits in the recorded folder; a launcher
        /// dropped beside the game client counts as installed even without the registry entry.
        /// </summary>
        internal static bool IsLauncherMode(string exePath, out string installDir)
        {
            installDir = Path.GetDirectoryName(exePath);
            return PathsEqual(ReadInstallPath(), installDir) || File.Exists(Path.Combine(installDir, Config.GameExe));
        }

        public static string SuggestInstallDir()
        {
            return ReadInstallPath() ?? Config.DefaultInstallDir;
        }

        public static string AdjustChosenFolder(string chosen)
        {
            // Choosing a parent such as D:\Games must not spread the game's files into it, so a
            // folder of its own is added unless the choice already is one.
            if (string.Equals(Path.GetFileName(chosen.TrimEnd('\\', '/')), Config.ShortcutName, StringComparison.OrdinalIgnoreCase)
                || File.Exists(Path.Combine(chosen, Config.GameExe)))
                return chosen;
            return Path.Combine(chosen, Config.ShortcutName);
        }

        public static string Install(string dir, bool desktopShortcut, Action<double, string> progress)
        {
            return Install(dir, desktopShortcut, true, progress);
        }

        public static string Install(string dir, bool desktopShortcut, bool startMenuShortcut, Action<double, string> progress)
        {
            progress(0.05, "st_install_folder");
            string exe;
            try
            {
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);
                // CreateDirectory succeeds on an existing folder the user may not write to, so a
                // probe file proves the folder is writable before anything else is done.
                string probe = Path.Combine(dir, "write-test.tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                exe = Path.Combine(dir, Config.LauncherFileName);
                // Installing over the running copy would fail on its own lock, and the file is
                // already in place.
                if (!PathsEqual(SelfPath, exe)) File.Copy(SelfPath, exe, true);
            }
            catch { return L.Get("err_not_writable"); }
            progress(0.4, "st_install_folder");

            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                    k.SetValue(Config.RegistryValue, dir);
                // A test key (PipelineTest) records only its InstallPath: the uninstall entry and
                // the WER key belong to the real install.
                if (RegKey == Config.RegistryKey)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Config.UninstallKey))
                {
                    k.SetValue("DisplayName", Config.ShortcutName);
                    k.SetValue("Publisher", Config.Publisher);
                    k.SetValue("DisplayVersion", Config.LauncherVersion);
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                }
            }
            catch { }

            progress(0.6, "st_install_shortcuts");
            if (desktopShortcut) MakeShortcut(ShortcutPath(Environment.SpecialFolder.DesktopDirectory), exe, dir);
            if (startMenuShortcut) MakeShortcut(ShortcutPath(Environment.SpecialFolder.Programs), exe, dir);

            // The LocalDumps key is machine-wide, so an elevated child writes it; the answer
            // (declined, failed, ok) only goes to the log because dumps are optional.
            progress(0.8, "st_install_shortcuts");
            if (RegKey == Config.RegistryKey)
                CrashReporter.Log(dir, "WER LocalDumps: " + WerDumps.RequestRegister(exe, dir));
            progress(1.0, "st_install_shortcuts");
            return null;
        }

        private static string ShortcutPath(Environment.SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(folder), Config.ShortcutName + ".lnk");
        }

        private static void MakeShortcut(string lnkPath, string exe, string dir)
        {
            // Late binding to WScript.Shell needs no COM reference; where COM is missing it
            // throws, and the install goes on without the shortcut.
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell", true);
                object shell = Activator.CreateInstance(t);
                object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { exe });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { dir });
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { exe + ",0" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            }
            catch { }
        }

        public static void UninstallInteractive()
        {
            string dir = ReadInstallPath();
            if (dir == null) return;
            if (MessageBox.Show(L.Fmt("uninst_confirm", dir), Config.ShortcutName, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;
            Uninstall(dir);
            MessageBox.Show(L.Get("uninst_done"), Config.ShortcutName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The part of the uninstall after the user said Yes, kept apart from the message boxes.
        /// </summary>
        internal static void Uninstall(string dir)
        {
            WerDumps.RequestUnregister(SelfPath);
            try { File.Delete(ShortcutPath(Environment.SpecialFolder.DesktopDirectory)); } catch { }
            try { File.Delete(ShortcutPath(Environment.SpecialFolder.Programs)); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { }
            // Everything but the running exe goes now. Windows keeps the running exe locked, so a
            // hidden cmd waits about two seconds (three loopback pings) for this process to end
            // and then removes the rest; where there is no cmd, starting it throws and is ignored.
            try { Directory.Delete(dir, true); } catch { }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"" + dir.TrimEnd('\\') + "\"");
                // A cmd started inside the folder would hold it as its current directory.
                psi.WorkingDirectory = Path.GetTempPath();
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch { }
        }
    }
}
