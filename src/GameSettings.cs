/*
 * Holds the game's display, sound and graphics-quality options and moves them between this object,
 * DWORD values under the config registry key, and two ini files in the game folder. Load reads the
 * values, repairs out-of-range ones and can substitute legacy Resolution sizes. Save writes them
 * back, turning a native (0) size into real pixels through DisplayInfo.Native and deriving a
 * legacy index. loadedQuality records the quality seen at load, so the preset and the effects ini
 * are written only when Quality differs from it. The Lite flag lives under the installer's key
 * and, when on, caps quality on load and again after each Save through EnforceLite.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace IxnoFen
{
    // Game configuration ("Game Options" dialog), stored in the game's registry
    // hive HKCU\SOFTWARE\Webzen\Mu\Config as DWORD values.
    //
    // Key mapping:
    //   WindowMode  : 0 fullscreen, 1 windowed, 2 borderless
    //   ScreenWidth : client width, 0 = native
    //   ScreenHeight: client height, 0 = native
    //   Resolution  : legacy index 0..8, used while ScreenWidth/ScreenHeight are unusable
    //   GraphicsPreset: 0 .. 3 quality index, written only when the player changed it.
    internal class GameSettings
    {
        /// <summary>
        /// These defaults stand when the key or a value is missing.
        /// </summary>
        public int DisplayMode = ModeBorderless;
        public int Width;           // 0: native
        public int Height;          // 0: native
        public bool Sound = true;
        public bool Music = true;
        public int Quality = 3;
        /// <summary>
        /// Quality as of load or the last Save, taken before the Lite cap. Because of that, a
        /// Lite-lowered Quality differs from it and gets written on Save: stored 3 with Lite on
        /// loads as Quality 1, and Save writes 1.
        /// </summary>
        private int loadedQuality = 3;

        public const int ModeFullscreen = 0;
        public const int ModeWindowed = 1;
        public const int ModeBorderless = 2;

        private const string CfgKey = Config.GameConfigKey;

        /// <summary>
        /// Indexed by the mode constants, so the order must stay fullscreen, windowed, borderless.
        /// </summary>
        public static readonly string[] ModeKeys = { "dm_fullscreen", "dm_windowed", "dm_borderless" };

        // Lite client: while it is on, a medium or high Quality is lowered to
        // LiteMaxQuality, and EnforceLite() keeps the registry preset and the
        // Realistic switch in config.ini down.
        public bool Lite;
        public const int LiteMaxQuality = 1;
        public const string LiteValue = "LiteClient";
        public const string LangValue = "PegasusLanguage";

        // Screen sizes of the legacy "Resolution" indices, used when the stored
        // ScreenWidth/ScreenHeight are unusable.
        public static readonly int[] LegacyW = { 640, 1280, 1280, 1366, 1600, 1400, 1600, 1680, 1920 };
        public static readonly int[] LegacyH = { 480, 768, 1024, 768, 1280, 900, 900, 1050, 1080 };

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileInt(string section, string key, int def, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        /// <summary>
        /// All fields are value types, so the copy edits independently and carries the same
        /// loadedQuality baseline.
        /// </summary>
        public GameSettings Clone() { return (GameSettings)MemberwiseClone(); }

        /// <summary>
        /// A missing key, an unreadable value or any registry error reads as off.
        /// </summary>
        public static bool ReadLite()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Installer.RegKey))
                    return k != null && ReadInt(k, LiteValue, 0) != 0;
            }
            catch { return false; }
        }

        public static void SaveLite(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Installer.RegKey))
                    k.SetValue(LiteValue, on ? 1 : 0, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Only presets 2 and 3 are lowered to 1; 0, 1 and 4 stay. The Realistic switch is
        /// rewritten only when config.ini exists and holds a nonzero value. Errors are swallowed,
        /// so some of these steps may happen without the others.
        /// </summary>
        public static void EnforceLite(string gameDir)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CfgKey))
                {
                    int v = ReadInt(k, "GraphicsPreset", 3);
                    if (v == 2 || v == 3)
                    {
                        k.SetValue("GraphicsPreset", 1, RegistryValueKind.DWord);
                        k.SetValue("GraphicsPresetNew", 1, RegistryValueKind.DWord);
                        if (!string.IsNullOrEmpty(gameDir)) WriteQeffects(gameDir, 1);
                    }
                }
                if (!string.IsNullOrEmpty(gameDir))
                {
                    string p = Path.Combine(gameDir, "config.ini");
                    if (File.Exists(p) && GetPrivateProfileInt("Graphics", "Realistic", 0, p) != 0)
                        WritePrivateProfileString("Graphics", "Realistic", "0", p);
                }
            }
            catch { }
        }

        public static GameSettings Load()
        {
            GameSettings s = new GameSettings();
            int legacy = 0;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CfgKey))
                {
                    if (k != null)
                    {
                        s.DisplayMode = ReadInt(k, "WindowMode", ModeBorderless);
                        s.Width = ReadInt(k, "ScreenWidth", 0);
                        s.Height = ReadInt(k, "ScreenHeight", 0);
                        legacy = ReadInt(k, "Resolution", 0);
                        s.Sound = ReadInt(k, "SoundOnOff", 1) != 0;
                        s.Music = ReadInt(k, "MusicOnOff", 1) != 0;
                        s.Quality = ReadInt(k, "GraphicsPreset", 3);
                    }
                }
            }
            catch { }

            // Repairs run after the read, so they also apply when the key is missing.
            if (s.DisplayMode < 0 || s.DisplayMode > 2) s.DisplayMode = ModeBorderless;
            // Legacy sizes are used only in windowed mode: ScreenWidth 0 with Resolution 4 becomes
            // 1600x1280. Anything still below 640x480, in any mode, becomes 0, meaning native.
            if ((s.Width < 640 || s.Height < 480) &&
                s.DisplayMode == ModeWindowed &&
                1 <= legacy && legacy <= 8)
            {
                s.Width = LegacyW[legacy];
                s.Height = LegacyH[legacy];
            }
            if (s.Width < 640 || s.Height < 480)
            {
                s.Width = 0;
                s.Height = 0;
            }
            // Load accepts 0..4, but Save writes only 0..3, so a stored 4 stays untouched unless
            // the player changes it.
            if (s.Quality < 0 || s.Quality > 4) s.Quality = 3;
            s.loadedQuality = s.Quality;
            s.Lite = ReadLite();
            // The cap is applied after loadedQuality is recorded, which makes Save see it as a
            // change.
            if (s.Lite && (s.Quality == 2 || s.Quality == 3)) s.Quality = LiteMaxQuality;
            return s;
        }

        // Binary DWORD first; legacy string/QWORD values are migrated on Save().
        private static int ReadInt(RegistryKey k, string name, int def)
        {
            // A DWORD comes back as int, a QWORD as long and is truncated, and a string is parsed
            // with invariant culture. "1920" gives 1920, while "abc" or any other type gives def.
            object v = k.GetValue(name);
            if (v is int) return (int)v;
            if (v is long) return (int)(long)v;
            string s = v as string;
            int n;
            if (s != null && int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
            return def;
        }

        // Best matching legacy index for a given size.
        public static int LegacyIndex(int w, int h)
        {
            // An exact match is searched first in 1..8, then width thresholds apply. 1600x900
            // matches 6 exactly, 2560x1440 gives 8, 1440x900 gives 5, and 1280x720 falls through
            // to 1.
            for (int i = 1; i <= 8; i++)
                if (LegacyW[i] == w && LegacyH[i] == h) return i;
            if (w >= 1920) return 8;
            if (w >= 1680) return 7;
            if (w >= 1600) return 6;
            if (w >= 1400) return 5;
            if (w >= 1366) return 3;
            if (h >= 1024) return 2;
            return 1;
        }

        public void Save(string gameDir)
        {
            int w = Width, h = Height;
            // Borderless always stores the native size, and a 0 size is replaced by native.
            // Registry errors here are not caught and reach the caller.
            if (w <= 0 || h <= 0 || DisplayMode == ModeBorderless)
            {
                Size n = DisplayInfo.Native(null);
                w = n.Width;
                h = n.Height;
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CfgKey))
            {
                // Always rewritten as binary DWORDs.
                k.SetValue("WindowMode", DisplayMode, RegistryValueKind.DWord);
                k.SetValue("ScreenWidth", w, RegistryValueKind.DWord);
                k.SetValue("ScreenHeight", h, RegistryValueKind.DWord);
                k.SetValue("Resolution", LegacyIndex(w, h), RegistryValueKind.DWord);
                k.SetValue("SoundOnOff", Sound ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("MusicOnOff", Music ? 1 : 0, RegistryValueKind.DWord);
                // The range check leaves out 4, so a loaded 4 is never written back.
                if (Quality != loadedQuality && 0 <= Quality && Quality <= 3)
                {
                    // Only a value the player actually changed gets written.
                    k.SetValue("GraphicsPreset", Quality, RegistryValueKind.DWord);
                    k.SetValue("GraphicsPresetNew", 1, RegistryValueKind.DWord);
                }
            }

            // And the effects ini, same gating.
            if (Quality != loadedQuality && 0 <= Quality && Quality <= 3 && !string.IsNullOrEmpty(gameDir))
                WriteQeffects(gameDir, Quality);
            // Resets the baseline so that a second Save without edits leaves the preset alone.
            loadedQuality = Quality;
            SaveLite(Lite);
            // Runs after the writes, so with Lite on a chosen 3 is first saved and then lowered to
            // 1 in both the registry and the effects ini.
            if (Lite) EnforceLite(gameDir);
        }

        // QeffectsGL.ini: everything off for quality 0, on otherwise.
        private static void WriteQeffects(string dir, int quality)
        {
            // Qualities 1, 2 and 3 all produce the same "on" values; only 0 differs.
            try
            {
                string p = Path.Combine(dir, "QeffectsGL.ini");
                bool low = quality == 0;
                WritePrivateProfileString("Generic", "Multisample", low ? "0" : "4", p);
                WritePrivateProfileString("Generic", "Anisotropy", low ? "0" : "16", p);
                WritePrivateProfileString("Generic", "Saturation", low ? "0" : "15", p);
                WritePrivateProfileString("Generic", "Enabled", low ? "0" : "1", p);
            }
            catch { }
        }

        public static string ReadLang()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CfgKey))
                {
                    // Returns null when the key or value is missing, when the value is not a
                    // string, or on error.
                    if (k == null) return null;
                    return k.GetValue(LangValue) as string;
                }
            }
            catch { return null; }
        }

        public static void SaveLang(string code)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CfgKey))
                    k.SetValue(LangValue, code, RegistryValueKind.String);
            }
            catch { }
        }
    }
}
