/*
 * Reads the current monitor resolution through the Win32 display-settings enumeration and builds
 * the list of sizes offered for each display mode. Scr chooses the monitor; Native and Describe
 * read its current mode and fall back to Screen.Bounds; Sizes merges enumerated monitor modes with
 * a fixed table of common window sizes, filters them by mode, trims them to MaxSizes and sorts
 * them ascending. Pick then maps a stored width and height to an index in that list. The only
 * shared state is the static Target, which steers every call that is not given a screen.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxnoFen
{
    // Real display info for the picker.
    internal static class DisplayInfo
    {
        /// <summary>
        /// Upper bound on the fullscreen and windowed lists from Sizes; longer lists are trimmed by
        /// aspect family and then by area.
        /// </summary>
        public const int MaxSizes = 12;

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);
        /// <summary>
        /// Mode number that asks for the monitor's current settings rather than an indexed entry in
        /// its mode list.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// The native call fills this record by position, so field order and field sizes must stay
        /// as they are, even for the fields that are never read.
        /// </summary>
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        private static DEVMODE NewMode()
        {
            DEVMODE m = new DEVMODE();
            // dmSize tells the API which record size is being passed. Every call gets a fresh
            // record, so nothing is left over from a previous mode.
            m.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return m;
        }

        /// <summary>
        /// When set, this is used wherever no screen is passed; when null, the monitor under the
        /// cursor is used.
        /// </summary>
        public static Screen Target; // picker-side monitor (e.g. where Options was opened)

        /// <summary>
        /// Resolution order is the explicit screen, then Target, then the monitor under the mouse
        /// cursor, and the primary screen only if that lookup throws.
        /// </summary>
        private static Screen Scr(Screen s)
        {
            if (s != null) return s;
            if (Target != null) return Target;
            try { return Screen.FromPoint(Cursor.Position); } catch { return Screen.PrimaryScreen; }
        }

        // The non-scaled ("native") resolution - what the player wants the game on.
        public static Size Native(Screen s = null)
        {
            s = Scr(s);
            try
            {
                DEVMODE m = NewMode();
                // Bounds can be in scaled units, so the mode's pixel size is preferred. A failed
                // call or a zero size falls back to Bounds.
                if (EnumDisplaySettings(s.DeviceName, ENUM_CURRENT_SETTINGS, ref m) &&
                    m.dmPelsWidth > 0 && m.dmPelsHeight > 0)
                    return new Size(m.dmPelsWidth, m.dmPelsHeight);
            }
            catch { }
            return s.Bounds.Size;
        }

        // "3840x2160@144Hz" style label
        public static string Describe(Screen s)
        {
            DEVMODE m = NewMode();
            // Unlike Native, this has no try/catch and no Target fallback, so s must be non-null.
            // A frequency of 0 or 1 gets no suffix: 1920x1080 at 60 gives "1920x1080@60Hz", at 1
            // gives "1920x1080".
            if (EnumDisplaySettings(s.DeviceName, ENUM_CURRENT_SETTINGS, ref m) && m.dmPelsWidth > 0)
                return m.dmPelsWidth + "x" + m.dmPelsHeight + (m.dmDisplayFrequency > 1 ? "@" + m.dmDisplayFrequency + "Hz" : "");
            return s.Bounds.Width + "x" + s.Bounds.Height;
        }

        /// <summary>
        /// Walks mode indices from 0 until the API returns false. The Contains check collapses one
        /// size listed at several refresh rates into a single entry, and an exception returns
        /// whatever was collected so far.
        /// </summary>
        private static List<Size> MonitorModes(Screen s)
        {
            List<Size> l = new List<Size>();
            try
            {
                for (int i = 0; ; i++)
                {
                    DEVMODE m = NewMode();
                    if (!EnumDisplaySettings(s.DeviceName, i, ref m)) break;
                    if (m.dmBitsPerPel < 32) continue;
                    if (m.dmPelsWidth < 800 || m.dmPelsHeight < 600) continue;
                    if (m.dmPelsWidth < m.dmPelsHeight) continue; // portrait modes
                    Size z = new Size(m.dmPelsWidth, m.dmPelsHeight);
                    if (!l.Contains(z)) l.Add(z);
                }
            }
            catch { }
            return l;
        }

        // Common window sizes.
        private static readonly Size[] WindowSizes = new Size[] {
            new Size(1024, 768), new Size(1280, 720), new Size(1280, 768), new Size(1280, 800), new Size(1280, 1024),
            new Size(1366, 768), new Size(1400, 900), new Size(1440, 900), new Size(1600, 900), new Size(1680, 1050),
            new Size(1920, 1080), new Size(1920, 1200), new Size(2560, 1080), new Size(2560, 1440),
            new Size(3440, 1440), new Size(3840, 2160),
        };

        // Would a window of this client size fit the screen's working area?
        // The taskbar deltas are scaled to native pixels, and a fixed frame and
        // title-bar allowance is added to the client size.
        private static bool Fits(Screen s, Size native, Size z)
        {
            // f converts Bounds units into native pixels. Worked example with f = 1: native
            // 1920x1080 with a 40-pixel taskbar gives ch = 1040, so 1600x900 fits (1616 <= 1920,
            // 939 <= 1040) but 1920x1080 does not.
            double f = s.Bounds.Width > 0 ? (double)native.Width / s.Bounds.Width : 1.0;
            int cw = native.Width - (int)Math.Round((s.Bounds.Width - s.WorkingArea.Width) * f);
            int ch = native.Height - (int)Math.Round((s.Bounds.Height - s.WorkingArea.Height) * f);
            int bw = (int)Math.Round(16 * f);   // left + right frame
            int th = (int)Math.Round(39 * f);   // frame + title bar
            return z.Width + bw <= cw && z.Height + th <= ch;
        }

        // Selectable sizes for a display mode (ascending) + the index matching
        // the display's native resolution. Borderless only offers the native
        // resolution; windowed sizes must fit the working area.
        public static List<Size> Sizes(int mode, out int native)
        {
            // Scr(null) makes the list follow Target or the cursor's monitor.
            Screen s = Scr(null);
            Size n = Native(s);
            List<Size> l;
            if (mode == GameSettings.ModeBorderless)
            {
                l = new List<Size>();
                l.Add(n);
            }
            else
            {
                l = MonitorModes(s);
                // Fullscreen offers the enumerated modes plus native. Windowed merges in the table
                // and keeps only sizes that fit, falling back to 800x600, which is not checked by
                // Fits.
                if (mode == GameSettings.ModeFullscreen)
                {
                    if (!l.Contains(n)) l.Add(n);
                }
                else
                {
                    foreach (Size z in WindowSizes)
                        if (!l.Contains(z)) l.Add(z);
                    l = l.FindAll(delegate (Size z) { return Fits(s, n, z); });
                    if (l.Count == 0) l.Add(new Size(800, 600));
                }
                if (l.Count > MaxSizes)
                {
                    // keep the native aspect family + a spread of the rest
                    int key = n.Width * 1000 / Math.Max(1, n.Height);
                    l.Sort(delegate (Size a, Size b) {
                        int fa = Math.Abs(a.Width * 1000 / a.Height - key) <= 20 ? 0 : 1;
                        int fb = Math.Abs(b.Width * 1000 / b.Height - key) <= 20 ? 0 : 1;
                        if (fa != fb) return fa - fb;
                        return (b.Width * b.Height).CompareTo(a.Width * a.Height);
                    });
                    l = l.GetRange(0, MaxSizes);
                    // Makes sure native survives the trim in fullscreen by overwriting the last
                    // kept slot.
                    if (mode == GameSettings.ModeFullscreen && !l.Contains(n))
                        l[MaxSizes - 1] = n;
                }
            }
            l.Sort(delegate (Size a, Size b) { return a.Width != b.Width ? a.Width - b.Width : a.Height - b.Height; });
            // Final order is by width, then height. native is -1 when n is absent, as in windowed
            // mode when the native size cannot fit the working area.
            native = l.IndexOf(n);
            return l;
        }

        // exact match, else the largest listed size not exceeding the stored one
        public static int Pick(List<Size> list, int native, int w, int h)
        {
            // Relies on the ascending order from Sizes: for [1280x720, 1600x900, 1920x1080] and a
            // stored 1700x1000, the last qualifying index, 1, wins. A stored 0x0 gives the native
            // index, otherwise the last item; an empty list with native -1 returns -1.
            int largest = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Width == w && list[i].Height == h) return i;
                if (list[i].Width <= w && list[i].Height <= h) largest = i; // largest not exceeding
            }
            return largest < 0 ? (native >= 0 ? native : list.Count - 1) : largest;
        }
    }
}
