using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxnoFen
{
    // The machine and game settings a crash report carries: hardware, Windows, screens and the
    // game's graphics options. Nothing here names the user or a profile path.
    internal static class CrashContext
    {
        static readonly string[] Presets = { "Low", "Medium", "High", "Ultra", "Custom" };

        /// <summary>
        /// A field whose source fails (WMI, the registry, a missing ini value) still appears, as
        /// "unknown". The game's start time is not needed by any field read here.
        /// </summary>
        public static List<KeyValuePair<string, string>> Collect(string gameDir, DateTime gameStartUtc)
        {
            var f = new List<KeyValuePair<string, string>>();
            string[] gpu = Wmi("SELECT Name, DriverVersion FROM Win32_VideoController", "Name", "DriverVersion");
            Add(f, "gpu", gpu[0]);
            Add(f, "driver", gpu[1]);
            // The game draws through OpenGL; a wrapper dll beside it (QeffectsGL) takes those calls.
            Add(f, "gl", File.Exists(Path.Combine(gameDir, "opengl32.dll")) ? "opengl32.dll wrapper in the game folder" : "system");
            Add(f, "os", Os());
            string cpu = null;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    cpu = ((string)k.GetValue("ProcessorNameString")).Trim();
            }
            catch { }
            Add(f, "cpu", (cpu ?? "unknown") + ", " + Environment.ProcessorCount + " threads");
            string[] mem = Wmi("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem", "TotalVisibleMemorySize", "FreePhysicalMemory");
            string ram = null;
            try { ram = Gb(mem[0]) + " (" + Gb(mem[1]) + " free)"; } catch { }
            Add(f, "ram", ram);
            string screen = null;
            try { screen = string.Join(", ", Array.ConvertAll(Screen.AllScreens, DisplayInfo.Describe)); } catch { }
            Add(f, "screen", screen);
            GameSettings s = GameSettings.Load();
            Add(f, "game_display", GameSettings.ModeKeys[s.DisplayMode].Substring(3) + " " + (s.Width > 0 ? s.Width + "x" + s.Height : "native"));

            string cfg = Path.Combine(gameDir, "config.ini");
            string p = Ini(cfg, "Graphics", "Preset");
            int pi;
            Add(f, "preset", int.TryParse(p, out pi) && pi >= 0 && pi < Presets.Length ? Presets[pi] + " (" + pi + ")" : p);
            Add(f, "realistic", Ini(cfg, "Graphics", "Realistic"));
            string qe = Path.Combine(gameDir, "QeffectsGL.ini");
            string on = Ini(qe, "Generic", "Enabled"), ms = Ini(qe, "Generic", "Multisample");
            Add(f, "qeffects", on == null ? null : on == "0" ? "off" : "on" + (ms != null && ms != "0" ? " (FSAA " + ms + "x)" : ""));
            Add(f, "lite", s.Lite ? "on" : "off");
            return f;
        }

        static void Add(List<KeyValuePair<string, string>> f, string k, string v)
        {
            f.Add(new KeyValuePair<string, string>(k, string.IsNullOrEmpty(v) ? "unknown" : v));
        }

        // The given properties of every object the query returns, several joined by " / ";
        // null where WMI fails (it is not implemented under Mono).
        static string[] Wmi(string query, params string[] props)
        {
            var v = new string[props.Length];
            try
            {
                using (var q = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection all = q.Get())
                    foreach (ManagementBaseObject o in all)
                        using (o)
                            for (int i = 0; i < props.Length; i++)
                                v[i] = (v[i] == null ? "" : v[i] + " / ") + o[props[i]];
            }
            catch { }
            return v;
        }

        static string Gb(string kb)
        {
            return (double.Parse(kb, CultureInfo.InvariantCulture) / 1048576).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        static string Os()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = (string)k.GetValue("ProductName"), build = (string)k.GetValue("CurrentBuild");
                    int n;
                    // Windows 11 still calls itself Windows 10 here; its builds start at 22000.
                    if (int.TryParse(build, out n) && n >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    return name + " (build " + build + "." + k.GetValue("UBR") + (Environment.Is64BitOperatingSystem ? ", 64-bit)" : ", 32-bit)");
                }
            }
            catch { return Environment.OSVersion.ToString(); }
        }

        /// <summary>
        /// The value of key in [section], or null. GetPrivateProfileString is Windows-only, so the
        /// file is read here; names are matched without case, as Windows does.
        /// </summary>
        static string Ini(string path, string section, string key)
        {
            try
            {
                bool inside = false;
                foreach (string raw in File.ReadAllLines(path, Encoding.Default))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[")) inside = string.Equals(line.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                    else if (inside && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return null;
        }
    }
}
