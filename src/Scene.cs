/*
 * Builds and draws every frame of the launcher window and routes mouse input to its widgets. The
 * host calls Update each tick to advance Time, ease the displayed progress values and move View
 * from Intro through Transition to Main, then calls Render to fill Frame. Input arrives through
 * MouseMove, MouseDown, MouseUp and Escape, which hit-test only the widgets Active returns for the
 * current view; widget actions call back into the ISceneHost. Settings are changed on a copy that
 * is committed and passed to the host only on save. Sync and install progress are written from
 * outside through Sync and the Install fields and are only read here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;

namespace IxnoFen
{
    // Сцена лаунчера: фон с развевающимися баннерами, искры, молнии, вспышки, плюс весь интерфейс.
    internal class Scene
    {
        /// <summary>
        /// Every frame bitmap and pixel buffer is W×H, and all layout rectangles and widget bounds
        /// below use this same pixel space.
        /// </summary>
        public const int W = 1050, H = 700;

        public readonly ArtAssets Art;
        /// <summary>
        /// Receives every outward action: window buttons, links, folder picking, install start,
        /// saving settings, play, retry and verify.
        /// </summary>
        private readonly ISceneHost host;

        public LauncherMode Mode;
        public string InstallDir;
        /// <summary>
        /// View decides both rendering and input: Intro and Main each render their own frame, and
        /// Transition renders both and blends them.
        /// </summary>
        public ViewKind View;
        /// <summary>
        /// Seconds accumulated by Update; every animation cycle (glints, dots, breathing glow,
        /// pulses) is computed from it.
        /// </summary>
        public double Time;
        /// <summary>
        /// Value of Time when the Transition view began; fade progress is measured from it.
        /// </summary>
        private double transStart;

        public int ServerState;          // 0 checking, 1 online, 2 offline; обновляется снаружи
        public bool SettingsOpen;
        public string InstallPath;       // текущий путь установки на баре
        /// <summary>
        /// Set by BeginInstall. While true, the installer panel fades out and the installer widgets
        /// leave the active list.
        /// </summary>
        public bool Installing;
        public bool InstallFinished;
        public double InstallProgress;   // 0..1 во время установки
        public string InstallError;
        public string Notice;            // короткое сообщение в нижней панели вместо статуса

        /// <summary>
        /// Written from outside. Update and the draw methods only read its phase, progress, byte
        /// and file counts and status key.
        /// </summary>
        public SyncSnapshot Sync = new SyncSnapshot();
        /// <summary>
        /// Settings is the committed copy. The edit field is the working copy the settings modal
        /// changes, replaced by a fresh clone on every OpenSettings.
        /// </summary>
        public GameSettings Settings = new GameSettings();
        private GameSettings edit = new GameSettings();

        // ключ подписи под полосой во время установки
        public string InstallKey = "st_install_folder";

        // Анимируемые значения (лерпятся к целевым каждый кадр)
        private double shownProgress, shownFile, shownTotal;
        /// <summary>
        /// Opacity of the installer panel. It starts at 1, Update eases it toward 1 or 0, and
        /// SnapProgress sets it outright.
        /// </summary>
        private float panelAlpha = 1f;

        public readonly Bitmap Frame;   // 1050×700, выдаётся в Paint
        public readonly Bitmap FrameB;  // второй кадр для кроссфейда интро→лаунчер
        /// <summary>
        /// One frame of packed ARGB pixels each (W*H ints), reused every frame so background
        /// compositing allocates nothing.
        /// </summary>
        private readonly int[] work, workB;
        public readonly Effects Fx;
        /// <summary>
        /// The intro banners wave over the intro background. mainBanners is the second intro banner
        /// mapped into main-screen coordinates and may be empty.
        /// </summary>
        private readonly BannerWave[] banners, mainBanners;
        /// <summary>
        /// Offscreen bitmap for the installer panel, with a 20 px margin on every side, so the
        /// whole panel can be faded as one image.
        /// </summary>
        private readonly Bitmap panelBmp;
        /// <summary>
        /// Holds every widget once. Per-frame animation and hover reset go through this list, so
        /// they reach widgets of views not currently shown.
        /// </summary>
        public readonly List<Widget> All = new List<Widget>();
        /// <summary>
        /// Widget that took the mouse-down. It is cleared on mouse-up, and a click fires only if
        /// the release lands on this same widget.
        /// </summary>
        private Widget pressed;
        /// <summary>
        /// Dropdown whose popup is showing. While it is set, it captures all mouse input, and
        /// Escape closes it before anything else.
        /// </summary>
        private Dropdown openDrop;
        private WinButton btnMin, btnClose;
        private PathBox instPath;
        private RedButton instBrowse, instGo;
        private CheckBox instDesktop, instLite;
        private MenuItem[] menu;
        private Dropdown langDrop;
        private RedButton playBtn;
        private HotArea discordBtn;
        /// <summary>
        /// Three fixed slots, filled in BuildWidgets in the same order as the brand colours and
        /// icons in DrawSocialButtons.
        /// </summary>
        private HotArea[] socialBtn = new HotArea[3];
        private Dropdown modeDrop, resDrop, qualityDrop;
        private CheckBox chkSound, chkMusic, chkLite;
        private PathBox setPath;
        private RedButton btnVerify, btnCancel, btnSave;
        private WinButton setClose;
        /// <summary>
        /// resSizes and resNames are parallel: entry i of resDrop maps to resSizes[i]. resNative is
        /// the index of the native size, or -1.
        /// </summary>
        private List<Size> resSizes = new List<Size>();
        private string[] resNames = new string[0];
        private int resNative = -1;

        /// <summary>
        /// Positions match the values of edit.Quality 0..4. QualityKeys4 leaves out the last entry,
        /// so Custom is listed only when it is already the current value.
        /// </summary>
        private static readonly string[] QualityKeys = { "q_low", "q_medium", "q_high", "q_ultra", "q_custom" };
        private static readonly string[] QualityKeys4 = { "q_low", "q_medium", "q_high", "q_ultra" };

        /// <summary>
        /// Fixed layout rectangles in frame pixels. The settings and installer widgets are
        /// positioned from SetPanel and InstPanel.
        /// </summary>
        public static readonly RectangleF SideR = new RectangleF(0, 0, 250, 700);
        public static readonly RectangleF BottomR = new RectangleF(250, 588, 800, 112);
        public static readonly RectangleF SetPanel = new RectangleF(300, 132, 450, 432);
        public static readonly RectangleF InstPanel = new RectangleF(212, 476, 626, 166);
        /// <summary>
        /// CX is the horizontal centre of the intro status and percent text. BarL..BarR and
        /// BarTop..BarBot bound the intro progress bar fill.
        /// </summary>
        private static readonly float CX = ArtAssets.X(870);
        private static readonly float StatusY = ArtAssets.Y(863);
        private static readonly float PctY = ArtAssets.Y(1020);
        private static readonly float BarTop = ArtAssets.Y(926);
        private static readonly float BarBot = ArtAssets.Y(968);
        private static readonly float BarL = ArtAssets.X(436);
        private static readonly float BarR = ArtAssets.X(1305);

        /// <summary>
        /// Allocates both frame bitmaps and both pixel buffers once, seeds the effects, sets up the
        /// banners and builds the widgets. InstallPath starts out equal to the given directory.
        /// </summary>
        public Scene(ArtAssets art, ISceneHost host, LauncherMode mode, string dir, int seed)
        {
            Art = art; this.host = host;
            Mode = mode; InstallDir = dir; InstallPath = dir;
            Frame = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            FrameB = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            work = new int[W * H]; workB = new int[W * H];
            Fx = new Effects(seed);
            // Each intro banner takes its rectangle from ArtAssets.RI. The second one sways with
            // its own phase, speed and wavelength.
            banners = new[] {
                new BannerWave { L = ArtAssets.RI(50, 548, 214, 935).Left, T = ArtAssets.RI(50, 548, 214, 935).Top,
                    R = ArtAssets.RI(50, 548, 214, 935).Right, B = ArtAssets.RI(50, 548, 214, 935).Bottom,
                    ClothL = ArtAssets.X(56), ClothR = ArtAssets.X(198), Phase = 0.7f },
                new BannerWave { L = ArtAssets.RI(1550, 600, 1722, 1002).Left, T = ArtAssets.RI(1550, 600, 1722, 1002).Top,
                    R = ArtAssets.RI(1550, 600, 1722, 1002).Right, B = ArtAssets.RI(1550, 600, 1722, 1002).Bottom,
                    ClothL = ArtAssets.X(1562), ClothR = ArtAssets.X(1710), Phase = 2.4f, Speed = 2.1f, Lambda = 92 } };
            // Баннер главного экрана — тот же, что в интро, в координатах лаунчера
            float ms = ArtAssets.MainS / 0.6020642f;
            // The main banner reuses the second intro banner's phase and speed. Its wavelength and
            // amplitude are scaled by ms along with the rectangle, and its edges are clamped to
            // ArtAssets.Content and to the frame width.
            var mb = ArtAssets.MRI(1550, 600, 1722, 1002);
            var mw = new BannerWave { L = Math.Max(mb.Left, (int)ArtAssets.Content.X), T = mb.Top,
                R = Math.Min(mb.Right, W - 1), B = Math.Min(mb.Bottom, (int)ArtAssets.Content.Bottom),
                ClothL = ArtAssets.MX(1562), ClothR = ArtAssets.MX(1710),
                Phase = banners[1].Phase, Speed = banners[1].Speed, Lambda = banners[1].Lambda * ms,
                Amp = banners[1].Amp * ms, Feather = 7, BottomFade = 12 };
            // If clamping leaves 10 px of width or less, no banner is drawn on the main screen.
            mainBanners = mw.R - mw.L > 10 ? new[] { mw } : new BannerWave[0];
            // The 40 extra pixels give the 20 px margin that DrawInstallerPanel translates by, so
            // content just outside the frame, such as its glow, is kept.
            panelBmp = new Bitmap((int)InstPanel.Width + 40, (int)InstPanel.Height + 40, PixelFormat.Format32bppPArgb);
            BuildWidgets();
        }

        // ---------------- виджеты ----------------
        private void BuildWidgets()
        {
            // Each widget is created once with fixed bounds. Actions are lambdas, so they read
            // field values such as InstallPath or Sync at click time, not at build time.
            btnMin = new WinButton { B = new RectangleF(992, 8, 26, 22), OnClick = () => host.Minimize() };
            btnClose = new WinButton { IsClose = true, B = new RectangleF(1020, 8, 26, 22), OnClick = () => host.CloseApp() };

            // Both the path box and the Browse button open the folder picker.
            instPath = new PathBox { B = new RectangleF(236, 530, 428, 30),
                Text = () => InstallPath, OnClick = () => Browse() };
            instBrowse = new RedButton { Primary = false, TextKey = "btn_browse",
                B = new RectangleF(674, 530, 140, 30), OnClick = () => Browse() };
            instDesktop = new CheckBox { Key = "chk_desktop", Checked = true, B = new RectangleF(236, 568, 400, 22) };
            // The Lite checkbox starts checked when Installer.NameSaysLite accepts the running
            // executable's path.
            instLite = new CheckBox { Key = "chk_lite", B = new RectangleF(236, 594, 410, 22),
                Checked = Installer.NameSaysLite(Installer.SelfPath) };
            instGo = new RedButton { TextKey = "btn_install", B = new RectangleF(658, 572, 156, 44),
                FontPx = 18, Chevron = true, Pulse = true, OnClick = () => BeginInstall() };

            // keys, icons and urls are parallel arrays. A null url marks the item that opens the
            // settings modal instead of a link.
            var keys = new[] { "menu_site", "menu_register", "menu_ranking", "menu_donate", "menu_settings" };
            var icons = new[] { 0, 1, 2, 3, 4 };           // 0 глобус, 1 карточка, 2 кубок, 3 плюс, 4 шестерёнка
            var urls = new[] { Config.WebsiteUrl, Config.RegisterUrl, Config.RankingUrl, Config.DonateUrl, null };
            menu = new MenuItem[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                var m = new MenuItem { Key = keys[i], Icon = icons[i], B = new RectangleF(12, 212 + i * 48, 226, 44) };
                // Copying urls[i] into a local gives each lambda its own value. Capturing i
                // directly would share the one loop variable, which ends at keys.Length.
                string url = urls[i];
                m.OnClick = url != null ? (Action)(() => host.OpenUrl(url)) : () => OpenSettings();
                menu[i] = m;
            }

            // The language list opens upward and is read from L.Names each time. A change passes
            // the matching L.Codes entry to the host, and Update keeps Selected in step with
            // L.Index.
            langDrop = new Dropdown { B = new RectangleF(760, 622, 116, 30), OpenUp = true, Icon = 0,
                Items = () => L.Names,
                Selected = L.Index, Changed = i => host.LanguageChanged(L.Codes[i]) };

            // Play doubles as Retry: when sync needs a retry and is not running, the click calls
            // Retry instead of Play. Update switches the label to match.
            playBtn = new RedButton { TextKey = "btn_play", B = new RectangleF(889, 601, 147, 86),
                FontPx = 26, Chevron = true,
                OnClick = () => { if (Sync.NeedRetry && !Sync.Running) host.Retry(); else host.Play(); } };

            var links = new[] { Config.FacebookUrl,
                Config.InstagramUrl, Config.YoutubeUrl };
            for (int i = 0; i < 3; i++)
            {
                // Per-iteration copy for the same capture reason as the menu URLs.
                string u = links[i];
                socialBtn[i] = new HotArea { B = new RectangleF(42 + i * 62, 494, 42, 42), OnClick = () => host.OpenUrl(u) };
            }
            discordBtn = new HotArea { B = new RectangleF(32, 640, 186, 30),
                OnClick = () => host.OpenUrl(Config.DiscordUrl) };

            // модалка настроек
            var P = SetPanel;
            // The content column is inset 30 px on each side and split into two columns with a 12
            // px gap. Example: width 450 gives cw2 390 and half 189.
            float cx = P.X + 30, cw2 = P.Width - 60, half = (cw2 - 12) / 2;
            modeDrop = new Dropdown { B = new RectangleF(cx, P.Y + 72, half, 32),
                Items = () => Array.ConvertAll(GameSettings.ModeKeys, k => L.Get(k)),
                Changed = i => SetDisplayMode(i) };
            // Out-of-range indexes are ignored. A valid pick copies that exact size into the
            // working settings.
            resDrop = new Dropdown { B = new RectangleF(cx + half + 12, P.Y + 72, half, 32),
                Items = () => resNames,
                Changed = i => { if (i >= 0 && i < resSizes.Count) { edit.Width = resSizes[i].Width; edit.Height = resSizes[i].Height; } } };
            chkSound = new CheckBox { Key = "set_sound", B = new RectangleF(cx, P.Y + 142, half, 24) };
            chkMusic = new CheckBox { Key = "set_music", B = new RectangleF(cx, P.Y + 172, half, 24) };
            // пункт Custom виден, только если он уже выбран
            qualityDrop = new Dropdown { B = new RectangleF(cx + half + 12, P.Y + 140, half, 32),
                Items = () => {
                    // Custom, value 4, is listed only if it is already the current quality.
                    var list = edit != null && edit.Quality == 4 ? QualityKeys : QualityKeys4;
                    if (chkLite != null && chkLite.Checked)
                        list = edit.Quality == 4 ? new[] { "q_low", "q_medium", "q_custom" } : new[] { "q_low", "q_medium" };
                    return Array.ConvertAll(list, k => L.Get(k));
                },
                Changed = i => { if (chkLite.Checked && edit.Quality == 4 && i == 2) return; if (i >= 0 && i <= 3) edit.Quality = i; } };
            chkLite = new CheckBox { Key = "set_lite", B = new RectangleF(cx, P.Y + 200, cw2, 24),
                // лёгкий режим держит только два первых уровня качества
                OnClick = () => { chkLite.Checked = !chkLite.Checked; if (chkLite.Checked && (edit.Quality == 2 || edit.Quality == 3)) edit.Quality = 1; qualityDrop.Selected = QualityIndex(); } };
            setPath = new PathBox { B = new RectangleF(cx, P.Y + 264, cw2, 30),
                Text = () => InstallDir ?? "", OnClick = () => host.OpenFolder(InstallDir) };
            btnVerify = new RedButton { Primary = false, TextKey = "set_verify", Icon = 6,
                B = new RectangleF(cx, P.Y + 322, 180, 38), OnClick = () => { CloseSettings(false); host.VerifyFiles(); } };
            btnCancel = new RedButton { Primary = false, TextKey = "btn_cancel",
                B = new RectangleF(P.Right - 30 - 98 - 106, P.Y + 322, 98, 38), OnClick = () => CloseSettings(false) };
            btnSave = new RedButton { TextKey = "btn_save", B = new RectangleF(P.Right - 30 - 98, P.Y + 322, 98, 38),
                FontPx = 15, OnClick = () => CloseSettings(true) };
            setClose = new WinButton { IsClose = true, B = new RectangleF(P.Right - 36, P.Y + 10, 26, 22),
                OnClick = () => CloseSettings(false) };

            // Order here affects only animation and hover reset. Hit-testing uses the order from
            // Active.
            All.AddRange(new Widget[] { btnMin, btnClose, instPath, instBrowse, instDesktop, instLite, instGo });
            All.AddRange(menu);
            All.Add(discordBtn);
            All.AddRange(socialBtn);
            All.AddRange(new Widget[] { langDrop, playBtn, modeDrop, resDrop, qualityDrop,
                chkSound, chkMusic, chkLite, setPath, btnVerify, btnCancel, btnSave, setClose });
        }

        // индекс качества в списке: в лёгком режиме Custom стоит третьим
        private int QualityIndex() =>
            (chkLite.Checked && edit.Quality == 4) ? 2 : edit.Quality;

        /// <summary>
        /// Returns the widgets that may take input in the current view, in paint order. Callers
        /// scan from the end, so later entries win overlaps. The window buttons are always added
        /// last, so they are always on top. Installer widgets count only while the panel is nearly
        /// opaque and no install runs, and during Transition only the window buttons respond.
        /// </summary>
        private List<Widget> Active()
        {
            var l = new List<Widget>();
            if (View == ViewKind.Main)
            {
                if (SettingsOpen)
                    l.AddRange(new Widget[] { modeDrop, resDrop, qualityDrop, chkSound, chkMusic, chkLite,
                        setPath, btnVerify, btnCancel, btnSave, setClose });
                else
                    { l.AddRange(menu); l.Add(discordBtn); l.AddRange(socialBtn); l.Add(langDrop); l.Add(playBtn); }
            }
            else if (View == ViewKind.Intro && Mode == LauncherMode.Installer && !Installing && panelAlpha > 0.9f)
                l.AddRange(new Widget[] { instPath, instBrowse, instDesktop, instLite, instGo });
            l.Add(btnMin); l.Add(btnClose);
            return l;
        }

        private void Browse()
        {
            // A cancelled picker, which returns null or empty, leaves the path and any error
            // unchanged. A chosen path clears the previous install error.
            string r = host.BrowseFolder(InstallPath);
            if (!string.IsNullOrEmpty(r)) { InstallPath = r; InstallError = null; }
        }
        private void BeginInstall()
        {
            // Ignores repeat clicks while an install is running.
            if (Installing) return;
            // Progress and caption key are reset before the host starts, so anything the host
            // writes to InstallProgress or InstallKey afterward is kept.
            InstallError = null; Installing = true; InstallProgress = 0;
            InstallKey = "st_install_folder";
            host.StartInstall(InstallPath, instDesktop.Checked, instLite.Checked);
        }

        public void OpenSettings()
        {
            // The modal works on a fresh clone, so Cancel, Close and Verify simply drop it.
            edit = Settings.Clone();
            modeDrop.Selected = edit.DisplayMode;
            // BuildResList reads edit.DisplayMode and may replace edit.Width and edit.Height with
            // the listed size it picks.
            BuildResList(edit.Width, edit.Height);
            chkSound.Checked = edit.Sound; chkMusic.Checked = edit.Music; chkLite.Checked = edit.Lite;
            // Lite is clamped before QualityIndex runs, so the selected index fits the shortened
            // lite list.
            if (edit.Lite && (edit.Quality == 2 || edit.Quality == 3)) edit.Quality = 1;
            qualityDrop.Selected = QualityIndex();
            SettingsOpen = true;
        }

        // Список разрешений под выбранный режим экрана, родной размер подписан
        private void BuildResList(int w, int h)
        {
            // The size list depends on the display mode, and resNative comes back as the native
            // entry's index.
            resSizes = DisplayInfo.Sizes(edit.DisplayMode, out resNative);
            // A zero or negative request means use the display's native size. SetDisplayMode
            // passes 0, 0 for every mode except windowed.
            if (w <= 0 || h <= 0) { Size s = DisplayInfo.Native(); w = s.Width; h = s.Height; }
            resNames = new string[resSizes.Count];
            for (int i = 0; i < resSizes.Count; i++)
                resNames[i] = resSizes[i].Width + " x " + resSizes[i].Height +
                    (i == resNative ? " " + L.Get("res_native") : "");
            // When Pick returns a valid index, the working settings take that exact listed size,
            // so a saved size always matches a list entry. Otherwise they keep their previous
            // size.
            int idx = DisplayInfo.Pick(resSizes, resNative, w, h);
            resDrop.Selected = idx;
            if (idx >= 0 && idx < resSizes.Count)
            { edit.Width = resSizes[idx].Width; edit.Height = resSizes[idx].Height; }
        }

        private void SetDisplayMode(int mode)
        {
            edit.DisplayMode = mode;
            if (mode == 1) BuildResList(edit.Width, edit.Height);  // оконный держит свой размер
            else BuildResList(0, 0);                               // иначе родное разрешение
        }
        private void CloseSettings(bool save)
        {
            if (save)
            {
                // On save, the display mode and the three checkboxes are read back from their
                // widgets, then a clone is stored so later changes to edit cannot alter Settings.
                edit.DisplayMode = modeDrop.Selected;
                edit.Sound = chkSound.Checked; edit.Music = chkMusic.Checked; edit.Lite = chkLite.Checked;
                Settings = edit.Clone();
                host.SaveSettings(Settings);
            }
            SettingsOpen = false;
            // Any close also dismisses an open dropdown, so a hidden popup cannot go on capturing
            // input.
            if (openDrop != null) { openDrop.IsOpen = false; openDrop = null; }
        }

        public void Escape()
        {
            // One Escape closes only the open popup. The next one closes the settings modal
            // without saving.
            if (openDrop != null) { openDrop.IsOpen = false; openDrop = null; return; }
            if (SettingsOpen) CloseSettings(false);
        }

        // ---------------- ввод ----------------
        public bool MouseMove(Point p)
        {
            // Hover is cleared on every widget, including inactive ones, so nothing stays
            // highlighted after the view changes.
            foreach (var w in All) w.Hover = false;
            if (openDrop != null)
            {
                openDrop.HoverItem = openDrop.ItemAt(p);
                openDrop.Hover = openDrop.Contains(p);
                // True when the pointer is over a popup item or over the dropdown's own box.
                return openDrop.HoverItem >= 0 || openDrop.Hover;
            }
            bool h = false;
            var act = Active();
            // Scans from the top of the paint order and stops at the first hit. Hover is set even
            // on a disabled widget, but the result is true only when it is enabled.
            for (int i = act.Count - 1; i >= 0; i--)
            {
                var w = act[i];
                if (w.Contains(p)) { w.Hover = true; h = w.Enabled; break; }
            }
            return h;
        }
        public bool MouseDown(Point p)
        {
            if (openDrop != null)
            {
                int h = openDrop.ItemAt(p);
                // Any click while a popup is open closes it and is consumed. If the click was on
                // an item, that item is selected after the popup is closed.
                var d = openDrop; d.IsOpen = false; openDrop = null;
                if (h >= 0) d.Select(h);
                return true;
            }
            var act = Active();
            for (int i = act.Count - 1; i >= 0; i--)
            {
                var w = act[i];
                if (!w.Contains(p)) continue;
                // A disabled widget still consumes the click but is never pressed, so MouseUp does
                // nothing.
                if (w.Enabled) { pressed = w; w.Down = true; }
                return true;
            }
            // Returns whether the click was handled. While the settings modal is open on the main
            // view, clicks outside its widgets are swallowed too.
            return SettingsOpen && View == ViewKind.Main;  // модалка забирает клик на себя
        }
        public void MouseUp(Point p)
        {
            if (pressed == null) return;
            var w = pressed; pressed = null; w.Down = false;
            // The click is cancelled if the pointer left the widget or the widget became disabled
            // between press and release.
            if (!w.Contains(p) || !w.Enabled) return;
            // On a dropdown, release opens its popup with no item hovered instead of running
            // OnClick.
            if (w is Dropdown d) { d.IsOpen = true; d.HoverItem = -1; openDrop = d; return; }
            w.OnClick?.Invoke();
        }

        // ---------------- обновление ----------------
        public void Update(double dt)
        {
            Time += dt;
            // The effects are told whether the main view is active.
            Fx.Update(Time, (float)dt, View == ViewKind.Main);
            // Every widget animates each frame, including hidden ones.
            foreach (var w in All) w.Animate((float)dt);

            // The panel shows only in installer mode before an install starts.
            float tgt = (Mode == LauncherMode.Installer && !Installing) ? 1f : 0f;
            // This is an exponential ease at rate 8 per second. At 60 fps each frame closes 8/60 ≈
            // 13% of the gap, and the next line snaps within 0.01 so exact 0 or 1 is reached.
            panelAlpha += (tgt - panelAlpha) * Math.Min(1f, (float)dt * 8f);
            if (Math.Abs(tgt - panelAlpha) < 0.01f) panelAlpha = tgt;

            // At dt = 1/60 this gives k = 0.1, so a shown value moves a tenth of the way to its
            // target each frame.
            double k = Math.Min(1, dt * 6);
            // The main progress follows InstallProgress in installer mode and Sync.Overall in
            // launcher mode.
            double tgtP = Mode == LauncherMode.Installer ? InstallProgress : Sync.Overall;
            // A drop of more than 0.15 jumps straight to the target, for example shown 0.8 with
            // target 0.1. Smaller drops and all rises are eased.
            if (tgtP < shownProgress - 0.15) shownProgress = tgtP;   // откат назад — без анимации
            shownProgress += (tgtP - shownProgress) * k;
            // The file bar eases faster (rate 10) and jumps only on drops larger than 0.3.
            if (Sync.FileProgress < shownFile - 0.3) shownFile = Sync.FileProgress;
            shownFile += (Sync.FileProgress - shownFile) * Math.Min(1, dt * 10);
            if (Sync.TotalProgress < shownTotal - 0.15) shownTotal = Sync.TotalProgress;
            shownTotal += (Sync.TotalProgress - shownTotal) * k;

            // Only launcher mode leaves the intro here. It waits at least MinIntroMs and until
            // sync has passed verification or ended.
            if (View == ViewKind.Intro && Mode == LauncherMode.Launcher
                && Time >= Config.MinIntroMs / 1000.0 && IsPostVerify(Sync.Phase))
            { View = ViewKind.Transition; transStart = Time; }
            // The transition lasts FadeMs, measured from transStart.
            if (View == ViewKind.Transition && Time - transStart >= Config.FadeMs / 1000.0) View = ViewKind.Main;

            // Retry is offered only when sync asks for it and is idle. Otherwise Play is enabled
            // when sync allows play and is not running, and it pulses only in that state.
            bool retry = Sync.NeedRetry && !Sync.Running;
            playBtn.TextKey = retry ? "btn_retry" : "btn_play";
            playBtn.Enabled = retry || (Sync.CanPlay && !Sync.Running);
            playBtn.Pulse = playBtn.Enabled && !retry;
            // File verification is available only in launcher mode and while no sync is running.
            btnVerify.Enabled = Mode == LauncherMode.Launcher && !Sync.Running;
            // Keeps the language dropdown in step with language changes made elsewhere.
            langDrop.Selected = L.Index;
        }

        /// <summary>
        /// Phases at or past downloading, or finished. Idle, Connecting, SelfUpdate, Verifying and
        /// Restarting keep the intro on screen.
        /// </summary>
        private static bool IsPostVerify(SyncPhase p) =>
            p == SyncPhase.Downloading || p == SyncPhase.Package || p == SyncPhase.Extracting ||
            p == SyncPhase.Done || p == SyncPhase.Offline || p == SyncPhase.Failed;
        public void SnapProgress()
        {
            // Sets the eased values and panel opacity straight to their targets, and hover
            // fractions to 0 or 1, so the next frame shows no easing.
            shownProgress = Mode == LauncherMode.Installer ? InstallProgress : Sync.Overall;
            shownFile = Sync.FileProgress; shownTotal = Sync.TotalProgress;
            panelAlpha = (Mode == LauncherMode.Installer && !Installing) ? 1f : 0f;
            foreach (var w in All) w.HoverT = (w.Hover && w.Enabled) ? 1f : 0f;
        }

        /// <summary>
        /// Back-dates transStart so the fade is already at the given fraction. Example: 0.5 starts
        /// half-way through FadeMs.
        /// </summary>
        public void ForceTransition(double progress)
        { View = ViewKind.Transition; transStart = Time - progress * (Config.FadeMs / 1000.0); }    // только автотест
        public void OpenDropdownForTest(bool language)
        { var d = language ? langDrop : resDrop; d.IsOpen = true; openDrop = d; }
        public void ForceLiteForTest(bool on) => instLite.Checked = on;        // только автотест

        // ---------------- отрисовка ----------------
        public void Render()
        {
            // Intro and Main render straight into Frame. Only the transition below composites two
            // frames.
            if (View == ViewKind.Intro) { RenderIntro(Frame); return; }
            if (View == ViewKind.Main) { RenderMain(Frame); return; }

            // переход: кадр интро наплывает на лаунчер и гаснет
            float t = Gfx.Clamp01((float)((Time - transStart) / (Config.FadeMs / 1000.0)));
            // Cubic ease-out of fade progress t. Example: t = 0.5 gives z = 1 − 0.125 = 0.875, and
            // t = 1 gives 1.
            float z = 1f - (1f - t) * (1f - t) * (1f - t);
            float a = 1f - Gfx.Smooth(0.45f, 1f, t);         // интро гаснет только ко второй половине
            // Each transition frame renders both screens: the intro into FrameB, the main screen
            // into Frame, and then FrameB is drawn over Frame.
            RenderIntro(FrameB);
            RenderMain(Frame);
            // A rectangle the size of the main art scaled by MainS, placed at MainOX/MainOY in
            // frame coordinates.
            var c = new RectangleF(ArtAssets.MainOX, ArtAssets.MainOY,
                1744f * ArtAssets.MainS, 1160f * ArtAssets.MainS);
            // The destination moves from the full frame at z = 0 to rectangle c at z = 1, so the
            // intro frame scales into the place of the main art.
            var dst = new RectangleF(c.X * z, c.Y * z, W + (c.Width - W) * z, H + (c.Height - H) * z);
            using var g = Graphics.FromImage(Frame);
            using var ia = new ImageAttributes();
            // Matrix33 multiplies source alpha, fading the intro frame over the main one.
            ia.SetColorMatrix(new ColorMatrix { Matrix33 = a });
            g.InterpolationMode = InterpolationMode.Bilinear; g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            // Three-point DrawImage maps the source to the upper-left, upper-right and lower-left
            // corners. Here those corners form an axis-aligned rectangle.
            g.DrawImage(FrameB, new[] { dst.Location, new PointF(dst.Right, dst.Top), new PointF(dst.Left, dst.Bottom) },
                new RectangleF(0, 0, W, H), GraphicsUnit.Pixel, ia);
        }

        // линейная интерполяция двух кадров
        private void Blend(Bitmap a, Bitmap b, float k)
        {
            Pix.Read(a, work); Pix.Read(b, workB);
            int kk = (int)(k * 256);
            for (int i = 0; i < work.Length; i++)
            {
                int A = work[i], B = workB[i];
                int r = ((A >> 16 & 255) * (256 - kk) + (B >> 16 & 255) * kk) >> 8;
                int g = ((A >> 8 & 255) * (256 - kk) + (B >> 8 & 255) * kk) >> 8;
                int bb = ((A & 255) * (256 - kk) + (B & 255) * kk) >> 8;
                work[i] = unchecked((int)0xFF000000) | r << 16 | g << 8 | bb;
            }
            Pix.Put(a, work);
        }

        private void ComposeBg(int[] bg, Bitmap target, BannerWave[] bws, int[] idx, float[] val, float glowScale)
        {
            // The clean background is copied first, and each banner then reads from bg and writes
            // its displaced cloth into work.
            Array.Copy(bg, work, bg.Length);
            for (int i = 0; i < bws.Length; i++) bws[i].Apply(bg, work, W, Time);
            // The breathing cycle lasts 3.4 s, so glow strength runs between 16 and 62, times
            // glowScale.
            double breath = 0.5 + 0.5 * Math.Sin(Time * 2.0 * Math.PI / 3.4);
            float glow = (float)(16 + 46 * breath) * glowScale;
            for (int i = 0; i < idx.Length; i++)
            {
                // Glow pixels are added mostly to red, with green and blue at about a fifth, then
                // clamped to 255 and made opaque. Example: val 0.5 at full breath and scale 1 adds
                // 31 red, 5 green and 6 blue.
                int p = idx[i], px = work[p];
                float add = val[i] * glow;
                int rr = (px >> 16 & 255) + (int)add, gg = (px >> 8 & 255) + (int)(add * 0.18f), bb = (px & 255) + (int)(add * 0.2f);
                if (rr > 255) rr = 255; if (gg > 255) gg = 255; if (bb > 255) bb = 255;
                work[p] = unchecked((int)0xFF000000) | rr << 16 | gg << 8 | bb;
            }
            Pix.Put(target, work);
        }

        // декоративные слои + вспышка молнии; для лаунчера всё в пространстве сцены
        private void DrawEffects(Graphics g, float flashScale, float sparkAlpha, bool main)
        {
            // On the main screen, effects are clipped to the content area and mapped from intro
            // coordinates with separate x and y scales. Restoring the state drops both before the
            // flash is drawn.
            var st = g.Save();
            if (main)
            {
                g.SetClip(ArtAssets.Content);
                g.TranslateTransform(ArtAssets.MainOX, ArtAssets.MainOY);
                g.ScaleTransform(ArtAssets.MainS / 0.6020642f, ArtAssets.MainS / 0.6034483f);
            }
            Fx.DrawLogoSmoke(g, Time, sparkAlpha);
            Fx.DrawSparks(g, Time, sparkAlpha);
            Fx.DrawPowerStreaks(g, Time, sparkAlpha);
            Fx.DrawNeonMotes(g, Time, sparkAlpha);
            Fx.DrawEmbers(g, 1f);
            Fx.DrawBolts(g, Time);
            g.Restore(st);
            // The flash tints the content area on the main screen or the whole frame on the intro.
            // Full flash gives alpha 40.
            float flash = Fx.Flash(Time) * flashScale;
            if (flash > 0.01f)
                using (var br = new SolidBrush(Color.FromArgb(Gfx.C255(flash * 40f), 255, 46, 56)))
                    g.FillRectangle(br, main ? ArtAssets.Content : new RectangleF(0, 0, W, H));
        }

        // ---------------- кадр интро/установщика ----------------
        private void RenderIntro(Bitmap target)
        {
            // Drawn in order: background with banners and glow, effects, intro UI, then the window
            // buttons on top.
            ComposeBg(Art.IntroBg, target, banners, Art.GlowIdx, Art.GlowVal, 1f);
            using var g = Graphics.FromImage(target);
            Gfx.HQ(g);
            DrawEffects(g, 1f, 1f, false);
            DrawIntroUI(g);
            btnMin.Paint(g, this); btnClose.Paint(g, this);
        }

        // ---------------- кадр главного экрана ----------------
        private void RenderMain(Bitmap target)
        {
            // The main screen uses weaker glow, flash and sparks than the intro. The dropdown
            // popup is drawn after the settings modal so it sits above it, and the window buttons
            // come last.
            ComposeBg(Art.MainBg, target, mainBanners, Art.MainGlowIdx, Art.MainGlowVal, 0.75f);
            using var g = Graphics.FromImage(target);
            Gfx.HQ(g);
            DrawEffects(g, 0.7f, 0.85f, true);
            DrawMainUI(g);
            if (SettingsOpen) DrawSettings(g);
            if (openDrop != null) openDrop.PaintPopup(g, this);
            btnMin.Paint(g, this); btnClose.Paint(g, this);
        }

        // ---------------- интро: прогресс и установщик ----------------
        public static string Mb(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("0.0", L.Culture) + " MB";
        /// <summary>
        /// Zero or negative speed shows dashes. Below 1 MiB/s it shows whole KB/s, otherwise MB/s
        /// with one decimal. Example: 512000 gives "500 KB/s", and 3145728 gives "3.0 MB/s".
        /// </summary>
        public static string Speed(double bps) => bps <= 0 ? "-- MB/s"
            : bps < 1024.0 * 1024 ? (bps / 1024).ToString("0", L.Culture) + " KB/s"
            : (bps / 1048576.0).ToString("0.0", L.Culture) + " MB/s";
        public static string Eta(double sec)
        {
            // Negative, infinite or NaN estimates show "--:--".
            if (sec < 0 || double.IsInfinity(sec) || double.IsNaN(sec)) return "--:--";
            // Capped at 359999 s so the display stays within 99:59:59. Example: 3725 s gives
            // "1:02:05", and 125 s gives "02:05".
            var t = TimeSpan.FromSeconds(Math.Min(sec, 359999));
            return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                                     : string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);
        }

        private string IntroStatusKey()
        {
            // The installer has only two captions: installing, then starting once the install has
            // finished.
            if (Mode == LauncherMode.Installer)
                return !InstallFinished ? "in_installing" : "in_starting";
            switch (Sync.Phase)
            {
                case SyncPhase.Connecting: return "in_connecting";
                case SyncPhase.SelfUpdate: return "in_updating_launcher";
                case SyncPhase.Verifying: return "in_verifying";
                case SyncPhase.Downloading: return "in_downloading";
                case SyncPhase.Package: return "in_downloading";
                case SyncPhase.Extracting: return "in_extracting";
                case SyncPhase.Done:
                    return Sync.CanPlay ? "in_ready"
                        : Sync.StatusKey == "st_game_running" ? "in_close_game" : "in_error";
                case SyncPhase.Offline: return "in_offline";
                case SyncPhase.Failed: return "in_error";
                case SyncPhase.Restarting: return "in_restarting";
                default: return "in_loading";
            }
        }
        /// <summary>
        /// The installer is always shown as busy. In the launcher, only the active phases before
        /// Done animate the status dots.
        /// </summary>
        private bool IntroBusy() => Mode == LauncherMode.Installer ? true
            : Sync.Phase is SyncPhase.Idle or SyncPhase.Connecting or SyncPhase.SelfUpdate
              or SyncPhase.Verifying or SyncPhase.Downloading or SyncPhase.Restarting
              or SyncPhase.Package or SyncPhase.Extracting;

        private void DrawIntroUI(Graphics g)
        {
            // У установщика панель стоит, пока не началась установка (panelAlpha)
            float a = 1f - panelAlpha;
            // Loading UI and installer panel crossfade with opposite opacities, and either is
            // skipped once nearly invisible.
            if (a > 0.01f) DrawLoadingUI(g, a);
            if (panelAlpha > 0.01f) DrawInstallerPanel(g, panelAlpha);
        }

        private void DrawLoadingUI(Graphics g, float a)
        {
            string st = L.Get(IntroStatusKey()).ToUpper(L.Culture);
            // The status is uppercased in the UI culture and gets animated dots while busy.
            DrawStatusSlot(g, st, IntroBusy(), a);
            float fill = Gfx.Clamp01((float)shownProgress);
            DrawBarFill(g, fill, a);
            // число файлов — на полосе, байты и скорость — по бокам от процента
            string infoL = null, infoR = null, infoB = null, infoC = null;
            // Only the launcher shows file counts and byte, speed and time figures.
            if (Mode == LauncherMode.Launcher)
            {
                if (Sync.Phase == SyncPhase.Verifying || Sync.Phase == SyncPhase.Downloading
                    || Sync.Phase == SyncPhase.Extracting || Sync.Phase == SyncPhase.Package)
                {
                    // The file counter appears only once the total is known.
                    if (Sync.FilesTotal > 0)
                        infoR = Sync.FilesDone.ToString("N0", L.Culture) + " / " + Sync.FilesTotal.ToString("N0", L.Culture);
                }
                // Скорость и ETA — про скачивание, не про распаковку
                if (Sync.Phase == SyncPhase.Downloading || Sync.Phase == SyncPhase.Package)
                {
                    infoB = Mb(Sync.BytesDone) + " / " + Mb(Sync.BytesTotal);
                    infoC = Speed(Sync.Speed) + "  •  " + Eta(Sync.Eta);
                }
            }
            else if (Installing || InstallFinished) infoL = L.Get(InstallKey);
            // In installer mode the left bar caption comes from InstallKey, which the host may
            // change during the install.
            DrawBarTexts(g, infoL, infoR, a);
            // The tiny epsilon keeps float error from flooring a value like 28.99999 down to 28%.
            int pct = (int)Math.Floor(fill * 100f + 0.0001);
            DrawPercentRow(g, pct, infoB, infoC, a);
        }

        // Строка статуса по центру: сначала ужимается разрядка, потом кегль (не меньше 12 px);
        // точки у занятых статусов мигают по одной.
        private void DrawStatusSlot(Graphics g, string text, bool dots, float a)
        {
            float fs = 18;
            float sp = 6.5f;
            const float maxW = 340;
            // Spacing shrinks first in 0.5 px steps down to 2, and the font shrinks second in 1 px
            // steps down to 12, until text plus reserved dots fit 340 px. If neither step fits,
            // the text is drawn wider.
            var t = TextFx.Get(text, Fonts.Disp, FontStyle.Regular, fs, sp);
            var dot = TextFx.Get(".", Fonts.Disp, FontStyle.Regular, fs, sp);
            float dW = dot.Width + sp;
            while (t.Width + (dots ? dW * 3 + sp : 0) > maxW && sp > 2)
            { sp -= 0.5f; t = TextFx.Get(text, Fonts.Disp, FontStyle.Regular, fs, sp); dW = dot.Width + sp; }
            while (t.Width + (dots ? dW * 3 + sp : 0) > maxW && fs > 12)
            {
                fs -= 1; t = TextFx.Get(text, Fonts.Disp, FontStyle.Regular, fs, sp);
                dot = TextFx.Get(".", Fonts.Disp, FontStyle.Regular, fs, sp); dW = dot.Width + sp;
            }
            // Room for all three dots (sp + 3·dW − sp = 3·dW) is always reserved, so the centred
            // text does not shift as dots appear.
            float w = t.Width + (dots ? sp + dW * 3 - sp : 0);
            float x = CX - w / 2f;
            Color statusClr = Color.FromArgb(Gfx.C255(255 * a), 255, 224, 222);
            Color strokeClr = Color.FromArgb(Gfx.C255(255 * a), 214, 86, 96);
            Color shadClr = Color.FromArgb(Gfx.C255(80 * a), 220, 24, 36);
            TextFx.Draw(g, t, x, StatusY, statusClr, strokeClr, shadClr, 2.5f, 0.6f * a);
            if (dots)
            {
                // Shows 0 to 3 dots, advancing 2.4 times a second, so a full cycle takes about
                // 1.67 s.
                int phase = (int)(Time * 2.4) % 4;
                for (int i = 0; i < phase; i++)
                    TextFx.Draw(g, dot, x + t.Width + sp + i * dW, StatusY,
                        statusClr, strokeClr, shadClr, 2.5f, 0.6f * a);
            }
            // The ornament spans the text plus dots, with 6 px extra on each side.
            Gfx.Ornament(g, x - 6, x + w + 6, StatusY, 74f, a);
        }

        // Полоса: текстура заливки в канале, бегущий блик (2.6 с), яркий край и красное свечение за ним.
        private void DrawBarFill(Graphics g, float p, float a)
        {
            // Almost-empty progress draws nothing, avoiding a sliver at the left edge.
            if (p <= 0.002f) return;
            // Example: p = 0.5 puts the fill end half-way between BarL and BarR.
            float fillEnd = BarL + (BarR - BarL) * p;
            using (var clip = ArtAssets.ChannelPath(1f))
            {
                var st = g.Save();
                g.SetClip(clip, CombineMode.Replace);
                // The fill is clipped to the bar channel shape and cut off at the fill end.
                g.SetClip(RectangleF.FromLTRB(BarL - 2, BarTop - 2, fillEnd, BarBot + 2), CombineMode.Intersect);
                using (var tb = new TextureBrush(Art.FillTex, WrapMode.TileFlipX))
                {
                    // The brush is translated so the texture stays anchored to the bar instead of
                    // the frame origin.
                    tb.TranslateTransform(BarL + 4, BarTop);
                    g.FillRectangle(tb, BarL - 2, BarTop - 1, fillEnd - BarL + 4, BarBot - BarTop + 2);
                }
                // при угасании интерфейса заливка темнеет вместе с ним
                if (a < 1f)
                    using (var dim = new SolidBrush(Color.FromArgb(Gfx.C255(255 * (1f - a)), 6, 3, 4)))
                        g.FillRectangle(dim, BarL - 2, BarTop - 1, fillEnd - BarL + 4, BarBot - BarTop + 2);

                // клин: полоска света, ползущая к правому краю заполненной части
                float period = 2.6f;
                float cyc = (float)((Time % period) / period);
                float clinW = 90;
                // Over 2.6 s the glint centre travels from 70 px left of BarL to 70 px past the
                // fill end. The clip hides it outside the fill, so it enters and leaves smoothly.
                float cx0 = BarL - 70 + (fillEnd - BarL + 140) * cyc;
                var clinR = new RectangleF(cx0 - clinW / 2, BarTop, clinW, BarBot - BarTop);
                using (var cb = new LinearGradientBrush(Gfx.Inflate(clinR, 1, 0),
                    Color.Transparent, Color.Transparent, 0f))
                {
                    var cc = new ColorBlend(3);
                    cc.Colors = new[] { Color.FromArgb(0, 255, 210, 200), Color.FromArgb(Gfx.C255(80 * a), 255, 220, 210), Color.FromArgb(0, 255, 210, 200) };
                    cc.Positions = new[] { 0f, 0.5f, 1f };
                    cb.InterpolationColors = cc;
                    g.FillRectangle(cb, clinR);
                }
                // яркий край заливки
                using (var core = new Pen(Color.FromArgb(Gfx.C255(235 * a), 255, 238, 232), 1.6f))
                    g.DrawLine(core, fillEnd - 1, BarTop, fillEnd - 1, BarBot);
                // The clip is restored before the edge glow, which extends above and below the
                // bar.
                g.Restore(st);
            }
            // красное свечение у края заливки
            using (var gp = new GraphicsPath())
            {
                // The glow ellipse is centred near the fill end and extends 9 px beyond the bar
                // vertically.
                gp.AddEllipse(fillEnd - 16, BarTop - 9, 30, BarBot - BarTop + 18);
                using (var gb = new PathGradientBrush(gp))
                {
                    gb.CenterColor = Color.FromArgb(Gfx.C255(150 * a), 255, 170, 160);
                    gb.SurroundColors = new[] { Color.FromArgb(0, 255, 60, 60) };
                    g.FillPath(gb, gp);
                }
            }
        }

        // Подписи на полосе: слева текст (обрезается многоточием), справа счётчик
        private void DrawBarTexts(Graphics g, string left, string right, float a)
        {
            float y = (BarTop + BarBot) / 2f;
            // Both captions are vertically centred on the bar between x0 and x1.
            float x0 = ArtAssets.X(470), x1 = ArtAssets.X(1272);
            float rightW = 0;
            Color txt = Color.FromArgb(Gfx.C255(240 * a), 248, 236, 236);
            if (!string.IsNullOrEmpty(right))
            {
                rightW = Gfx.TextW(g, right, Fonts.Ui11);
                Gfx.Text(g, right, Fonts.Ui11, txt, x1, y, 2, 0.85f * a);
            }
            if (!string.IsNullOrEmpty(left))
            {
                // The left text is ellipsized to the space left after the right counter and a 24
                // px gap.
                string s = Gfx.Ellipsize(g, left, Fonts.Ui11, x1 - x0 - rightW - 24, true);
                Gfx.Text(g, s, Fonts.Ui11, txt, x0, y, 0, 0.85f * a);
            }
        }

        // Процент по центру, байты слева от него, скорость справа
        private void DrawPercentRow(Graphics g, int pct, string infoL, string infoR, float a)
        {
            // The percent is centred on CX, with its ornament 6 px wider than the text on each
            // side.
            var t = TextFx.Get(pct.ToString(L.Culture) + "%", Fonts.Disp, FontStyle.Regular, 22, 2.5f);
            float x = CX - t.Width / 2f;
            TextFx.Draw(g, t, x, PctY, Color.FromArgb(Gfx.C255(255 * a), 255, 230, 228),
                Color.FromArgb(Gfx.C255(255 * a), 222, 116, 124), Color.FromArgb(Gfx.C255(70 * a), 220, 24, 36), 2.5f, 0.6f * a);
            Gfx.Ornament(g, x - 6, x + t.Width + 6, PctY, 64f, a);
            Color info = Color.FromArgb(Gfx.C255(225 * a), 214, 190, 190);
            if (!string.IsNullOrEmpty(infoL))
                Gfx.Text(g, infoL, Fonts.Ui11, info, x - 6 - 9 - 64 - 10, PctY, 2, 0.7f * a);
            if (!string.IsNullOrEmpty(infoR))
                Gfx.Text(g, infoR, Fonts.Ui11, info, x + t.Width + 6 + 9 + 64 + 10, PctY, 0, 0.7f * a);
        }

        // Панель установщика рисуется в свой битмап, чтобы плавно гаснуть целиком
        private void DrawInstallerPanel(Graphics g, float a)
        {
            var P = InstPanel;
            using (var pg = Graphics.FromImage(panelBmp))
            {
                // The bitmap is cleared to transparent each frame before repainting, since the
                // widgets and error text change.
                pg.Clear(Color.Transparent);
                Gfx.HQ(pg);
                pg.TextRenderingHint = TextRenderingHint.AntiAlias;
                // The shift maps frame coordinates into the bitmap, so the panel and its widgets
                // draw at their usual bounds plus the 20 px margin.
                pg.TranslateTransform(-(P.X - 20), -(P.Y - 20));
                PaintInstallerPanel(pg);
            }
            // At full opacity the bitmap is drawn plainly, skipping the alpha colour matrix.
            if (a >= 0.995f)
            {
                g.DrawImage(panelBmp, (int)P.X - 20, (int)P.Y - 20, panelBmp.Width, panelBmp.Height);
                return;
            }
            var cm = new ColorMatrix { Matrix33 = a };
            using (var ia = new ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                g.DrawImage(panelBmp, new Rectangle((int)P.X - 20, (int)P.Y - 20, panelBmp.Width, panelBmp.Height),
                    0, 0, panelBmp.Width, panelBmp.Height, GraphicsUnit.Pixel, ia);
            }
        }

        /// <summary>
        /// Draws the panel frame, title and widgets. Any install error replaces the hint line, and
        /// the error text wraps inside the hint rectangle.
        /// </summary>
        private void PaintInstallerPanel(Graphics g)
        {
            var P = InstPanel;
            DrawFramePanel(g, P, 10);
            var title = TextFx.Get(L.Get("inst_title").ToUpper(L.Culture), Fonts.Disp, FontStyle.Regular, 15.5f, 3.5f);
            float tx = P.X + (P.Width - title.Width) / 2f;
            float ty = P.Y + 21;
            TextFx.Draw(g, title, tx, ty, Color.FromArgb(255, 226, 224), Color.FromArgb(214, 96, 104),
                Color.FromArgb(70, 220, 24, 36), 2.5f, 0.6f);
            Gfx.Ornament(g, tx - 6, tx + title.Width + 6, ty, 90f, 1f);
            Gfx.Text(g, L.Get("lbl_install_folder").ToUpper(L.Culture), Fonts.Semi10, Palette.Label, P.X + 24, P.Y + 42, 0, 0.5f);
            instPath.Paint(g, this);
            instBrowse.Paint(g, this);
            instDesktop.Paint(g, this);
            instLite.Paint(g, this);
            instGo.Paint(g, this);
            var hint = new RectangleF(P.X + 24, P.Y + 141, 410, 24);
            if (!string.IsNullOrEmpty(InstallError))
            {
                using (var br = new SolidBrush(Color.FromArgb(255, 128, 128)))
                    g.DrawString(InstallError, Fonts.Ui10, br, hint);
            }
            else
                Gfx.Text(g, L.Get("inst_hint"), Fonts.Ui11, Color.FromArgb(178, 158, 160), hint.X, hint.Y + 8, 0, 0.5f);
        }

        /// <summary>
        /// Shared frame for the installer panel and the settings modal: a glowing chamfered box
        /// with an inner outline, top and bottom accent lines, and diamonds at the side and top
        /// centres.
        /// </summary>
        private void DrawFramePanel(Graphics g, RectangleF P, float cut)
        {
            using (var path = Gfx.Chamfer(P, cut))
            {
                Gfx.Glow(g, path, Color.FromArgb(150, 8, 18), 16f, 6, 0.06f);
                using (var bg = new LinearGradientBrush(Gfx.Inflate(P, 0, 1), Color.FromArgb(238, 20, 9, 11), Color.FromArgb(246, 7, 3, 4), 90f))
                    g.FillPath(bg, path);
                using (var pen = new Pen(Color.FromArgb(230, 139, 13, 20), 1.2f))
                    g.DrawPath(pen, path);
            }
            using (var inner = Gfx.Chamfer(Gfx.Inflate(P, -4, -4), cut - 2))
            using (var pen = new Pen(Color.FromArgb(18, 255, 220, 220), 1f))
                g.DrawPath(pen, inner);
            Gfx.CenterLine(g, P.X + 30, P.Right - 30, P.Y + 0.5f, Color.FromArgb(255, 255, 90, 96), 1.4f);
            Gfx.CenterLine(g, P.X + 60, P.Right - 60, P.Bottom - 0.5f, Color.FromArgb(200, 224, 34, 43), 1f);
            Gfx.Diamond(g, P.X, P.Y + P.Height / 2f, 4f, Color.FromArgb(150, 12, 20), Color.FromArgb(240, 160, 160));
            Gfx.Diamond(g, P.Right, P.Y + P.Height / 2f, 4f, Color.FromArgb(150, 12, 20), Color.FromArgb(240, 160, 160));
            Gfx.Diamond(g, P.X + P.Width / 2f, P.Y, 3.5f, Color.FromArgb(200, 20, 30), Color.FromArgb(255, 190, 190));
        }

        // ---------------- главный экран ----------------
        private void DrawMainUI(Graphics g)
        {
            // Panels come first, then the widgets painted over them. The settings modal and the
            // popup are drawn afterward by RenderMain.
            DrawSidebar(g);
            DrawTopArea(g);
            DrawBottomBar(g);
            foreach (var m in menu) m.Paint(g, this);
            langDrop.Paint(g, this);
            playBtn.Paint(g, this);
        }

        /// <summary>
        /// The sidebar background, right-hand shading, breathing glow behind the logo, centred logo
        /// and a red edge line brightest at mid-height.
        /// </summary>
        private void DrawSidebar(Graphics g)
        {
            var s = SideR;
            using (var bg = new LinearGradientBrush(Gfx.Inflate(s, 0, 1), Color.FromArgb(214, 13, 6, 8), Color.FromArgb(236, 6, 3, 4), 90f))
                g.FillRectangle(bg, s);
            using (var shade = new LinearGradientBrush(new RectangleF(s.Right - 60, 0, 61, H), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(70, 0, 0, 0), 0f))
                g.FillRectangle(shade, s.Right - 60, 0, 60, H);
            // The breathing cycle uses the same 3.4 s period as the background glow.
            float breath = (float)(0.5 + 0.5 * Math.Sin(Time * 2.0 * Math.PI / 3.4));
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(5, 10, 240, 190);
                using (var gb = new PathGradientBrush(gp))
                {
                    gb.CenterColor = Color.FromArgb(Gfx.C255(55 + 45 * breath), 190, 14, 24);
                    gb.SurroundColors = new[] { Color.FromArgb(0, 190, 14, 24) };
                    g.FillPath(gb, gp);
                }
            }
            Bitmap logo = Art.LogoSprite;
            g.DrawImage(logo, new RectangleF((s.Width - logo.Width) / 2f, 18, logo.Width, logo.Height));
            using (var edge = new LinearGradientBrush(new RectangleF(0, -1, 2, H + 2), Color.Red, Color.Red, 90f))
            {
                var cb = new ColorBlend(5);
                cb.Colors = new[] { Color.FromArgb(40, 139, 13, 20), Color.FromArgb(220, 160, 16, 24), Color.FromArgb(255, 236, 50, 58),
                    Color.FromArgb(220, 160, 16, 24), Color.FromArgb(40, 139, 13, 20) };
                cb.Positions = new[] { 0f, 0.25f, 0.5f, 0.75f, 1f };
                edge.InterpolationColors = cb;
                g.FillRectangle(edge, s.Right - 1, 0, 1, H);
            }
            using (var hl = new SolidBrush(Color.FromArgb(40, 255, 120, 120)))
                g.FillRectangle(hl, s.Right - 2, 0, 1, H);
            float sepY = 196;
            Gfx.CenterLine(g, 24, s.Width - 24, sepY, Color.FromArgb(200, 190, 60, 66), 1f);
            Gfx.Diamond(g, s.Width / 2f, sepY, 3.5f, Color.FromArgb(160, 14, 22), Color.FromArgb(255, 170, 170));
            // Faint separators are drawn at the top of every menu item except the first.
            using (var pen = new Pen(Color.FromArgb(18, 255, 255, 255), 1f))
                for (int i = 1; i < menu.Length; i++)
                    g.DrawLine(pen, 28, menu[i].B.Y, 222, menu[i].B.Y);
            DrawSocialButtons(g);
            DrawDiscordCard(g);
        }

        private void DrawSocialButtons(Graphics g)
        {
            // Brand colours are indexed like socialBtn and the icon branches below.
            var brand = new[] { Color.FromArgb(66, 103, 178), Color.FromArgb(225, 48, 108), Color.FromArgb(230, 32, 32) };
            for (int i = 0; i < 3; i++)
            {
                var btn = socialBtn[i];
                if (btn == null) continue;
                var r = btn.B;
                float hov = btn.HoverT;
                // At full hover the fill is 85% of the way to the brand colour, and the outline
                // goes all the way.
                Color fill = Gfx.Lerp(Color.FromArgb(236, 26, 14, 18), brand[i], hov * 0.85f);
                using (var path = Gfx.Round(r, 21))
                {
                    using (var br = new SolidBrush(fill)) g.FillPath(br, path);
                    using (var pen = new Pen(Gfx.Lerp(Color.FromArgb(90, 52, 58), brand[i], 0.4f + hov * 0.6f), 1f)) g.DrawPath(pen, path);
                }
                float mx = r.X + r.Width / 2f, my = r.Y + r.Height / 2f;
                Color ic = Gfx.Lerp(Color.FromArgb(220, 206, 208), Color.White, hov);
                using (var pen = new Pen(ic, 2f))
                using (var br = new SolidBrush(ic))
                {
                    pen.LineJoin = LineJoin.Round;
                    if (i == 0)
                    {
                        // f
                        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                        g.DrawLine(pen, mx + 1, my + 9, mx + 1, my - 4);
                        g.DrawArc(pen, mx + 1, my - 10, 8, 12, 180, 90);
                        g.DrawLine(pen, mx - 3, my - 3, mx + 6, my - 3);
                    }
                    else if (i == 1)
                    {
                        // камера
                        using (var cam = Gfx.Round(new RectangleF(mx - 9, my - 9, 18, 18), 5.5f)) g.DrawPath(pen, cam);
                        g.DrawEllipse(pen, mx - 4, my - 4, 8, 8);
                        g.FillEllipse(br, mx + 4.5f, my - 7, 2.6f, 2.6f);
                    }
                    else
                    {
                        // плеер
                        using (var box = Gfx.Round(new RectangleF(mx - 11, my - 8, 22, 16), 5f)) g.DrawPath(pen, box);
                        g.FillPolygon(br, new[] { new PointF(mx - 3, my - 4), new PointF(mx + 5, my), new PointF(mx - 3, my + 4) });
                    }
                }
            }
        }

        private void DrawDiscordCard(Graphics g)
        {
            // The card is fixed at the sidebar bottom. Its button rectangle lies inside the
            // discordBtn hot area, which handles the click.
            var c = new RectangleF(16, 548, 218, 136);
            using (var path = Gfx.Round(c, 8))
            {
                using (var bg = new LinearGradientBrush(Gfx.Inflate(c, 0, 1), Color.FromArgb(236, 28, 15, 20), Color.FromArgb(240, 13, 7, 9), 90f))
                    g.FillPath(bg, path);
                using (var pen = new Pen(Color.FromArgb(70, 40, 46), 1f))
                    g.DrawPath(pen, path);
            }
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(c.X + 2, c.Y + 4, 70, 56);
                using (var gb = new PathGradientBrush(gp))
                {
                    gb.CenterColor = Color.FromArgb(46, 100, 112, 255);
                    gb.SurroundColors = new[] { Color.FromArgb(0, 100, 112, 255) };
                    g.FillPath(gb, gp);
                }
            }
            using (var logo = Icons.DiscordPath(c.X + 16, c.Y + 18, 42))
            using (var lb = new LinearGradientBrush(new RectangleF(c.X + 16, c.Y + 17, 42, 34), Color.FromArgb(150, 160, 235), Color.FromArgb(92, 100, 196), 90f))
                g.FillPath(lb, logo);
            Gfx.Text(g, "DISCORD", Fonts.UiBold15, Palette.Silver, c.X + 68, c.Y + 26, 0, 0.6f);

            string soon = L.Get("discord_soon").ToUpper(L.Culture);
            // The pill is as wide as the localized text plus 14 px padding.
            float sw = Gfx.TextW(g, soon, Fonts.Semi10) + 14;
            var pill = new RectangleF(c.X + 68, c.Y + 38, sw, 17);
            using (var pp = Gfx.Round(pill, 8.5f))
            {
                using (var br = new SolidBrush(Color.FromArgb(150, 20, 110, 50))) g.FillPath(br, pp);
                using (var pen = new Pen(Color.FromArgb(200, 60, 200, 100), 1f)) g.DrawPath(pen, pp);
            }
            Gfx.Text(g, soon, Fonts.Semi10, Color.FromArgb(170, 255, 190), pill.X + 7, pill.Y + pill.Height / 2f, 0, 0f);
            Gfx.Text(g, Gfx.Ellipsize(g, L.Get("discord_desc"), Fonts.Ui11, c.Width - 32, false), Fonts.Ui11,
                Color.FromArgb(176, 158, 162), c.X + 16, c.Y + 76, 0, 0.4f);

            var btn = new RectangleF(c.X + 16, c.Y + 92, c.Width - 32, 30);
            // Hover brightens the button fill. It falls back to no hover if the hot area was never
            // built.
            float hov = discordBtn != null ? discordBtn.HoverT : 0f;
            using (var bp = Gfx.Round(btn, 5))
            {
                using (var br = new SolidBrush(Gfx.Lerp(Color.FromArgb(88, 101, 242), Color.FromArgb(118, 131, 255), hov))) g.FillPath(br, bp);
                using (var pen = new Pen(Color.FromArgb(150, 160, 255), 1f)) g.DrawPath(pen, bp);
            }
            string label = L.Get("discord_btn");
            float lw = Gfx.TextW(g, label, Fonts.Semi12);
            float lx = btn.X + (btn.Width - lw) / 2f;
            Gfx.Text(g, label, Fonts.Semi12, Color.White, lx, btn.Y + btn.Height / 2f, 0, 0f);
        }

        /// <summary>
        /// A dark vignette behind the title, the server name with a subtitle badge to its right,
        /// the tagline, and a right-aligned server-state pill.
        /// </summary>
        private void DrawTopArea(Graphics g)
        {
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(190, -70, 420, 200);
                using (var gb = new PathGradientBrush(gp))
                {
                    gb.CenterColor = Color.FromArgb(150, 0, 0, 0);
                    gb.SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) };
                    g.FillPath(gb, gp);
                }
            }
            // The server name and subtitle are uppercased in the invariant culture, unlike the
            // localized labels.
            var title = TextFx.Get(Config.ServerName.ToUpper(CultureInfo.InvariantCulture), Fonts.Disp, FontStyle.Bold, 24, 3.5f);
            float tx = 280, ty = 34;
            TextFx.Draw(g, title, tx, ty, Color.White, Color.FromArgb(186, 170, 172), Color.FromArgb(110, 200, 16, 28), 3f, 0.7f);

            string badge = Config.ServerSubtitle.ToUpper(CultureInfo.InvariantCulture);
            float bw = Gfx.TextW(g, badge, Fonts.Semi10) + 16;
            var br0 = new RectangleF(tx + title.Width + 10, ty - 9, bw, 19);
            using (var bp = Gfx.Round(br0, 3))
            {
                using (var lb = new LinearGradientBrush(Gfx.Inflate(br0, 0, 1), Color.FromArgb(200, 180, 18, 28), Color.FromArgb(200, 100, 8, 16), 90f))
                    g.FillPath(lb, bp);
                using (var pen = new Pen(Color.FromArgb(220, 236, 190, 120), 1f))
                    g.DrawPath(pen, bp);
            }
            Gfx.Text(g, badge, Fonts.Semi10, Color.White, br0.X + 8, br0.Y + br0.Height / 2f, 0, 0.4f);
            Gfx.Text(g, L.Get("tagline"), Fonts.Ui12, Color.FromArgb(212, 194, 194), tx + 2, ty + 27, 0, 0.8f);

            // состояние сервера
            string srv;
            Color sc;
            // State 1 is green, 2 red, and anything else, including 0, shows the amber checking
            // state.
            if (ServerState == 1) { srv = L.Get("srv_online"); sc = Color.FromArgb(62, 220, 128); }
            else if (ServerState == 2) { srv = L.Get("srv_offline"); sc = Palette.Red; }
            else { srv = L.Get("srv_checking"); sc = Color.FromArgb(232, 172, 62); }
            float sw = Gfx.TextW(g, srv, Fonts.Semi12);
            // The pill's right edge is fixed at x 1036, and its width grows with the text plus 38
            // px for the dot and padding.
            var sr = new RectangleF(1036 - (sw + 38), 40, sw + 38, 26);
            using (var sp = Gfx.Round(sr, 13))
            {
                using (var br = new SolidBrush(Color.FromArgb(200, 12, 6, 8))) g.FillPath(br, sp);
                // The outline is a mix of the state colour and a fixed reddish offset.
                using (var pen = new Pen(Color.FromArgb(150, sc.R / 2 + 60, sc.G / 2 + 20, sc.B / 2 + 20), 1f)) g.DrawPath(pen, sp);
            }
            // The halo around the state dot pulses about every 1.57 s.
            float pulse = (float)(0.5 + 0.5 * Math.Sin(Time * 4.0));
            float dx = sr.X + 16, dy = sr.Y + sr.Height / 2f;
            using (var br = new SolidBrush(Color.FromArgb(Gfx.C255(50 + 60 * pulse), sc)))
                g.FillEllipse(br, dx - 7, dy - 7, 14, 14);
            using (var br = new SolidBrush(sc))
                g.FillEllipse(br, dx - 4, dy - 4, 8, 8);
            using (var br = new SolidBrush(Color.FromArgb(160, 255, 255, 255)))
                g.FillEllipse(br, dx - 2, dy - 3, 3, 3);
            Gfx.Text(g, srv, Fonts.Semi12, Palette.Silver, sr.X + 28, dy, 0, 0.5f);
        }

        private void DrawBottomBar(Graphics g)
        {
            var b = BottomR;
            using (var bg = new LinearGradientBrush(Gfx.Inflate(b, 0, 1), Color.FromArgb(214, 10, 5, 6), Color.FromArgb(246, 5, 2, 3), 90f))
                g.FillRectangle(bg, b);
            Gfx.CenterLine(g, b.X, b.Right, b.Y + 0.5f, Color.FromArgb(255, 224, 34, 43), 1.2f);
            Gfx.CenterLine(g, b.X + 100, b.Right - 100, b.Y + 1.5f, Color.FromArgb(40, 255, 160, 160), 1f);
            Gfx.Diamond(g, b.X + b.Width / 2f, b.Y + 0.5f, 3.5f, Color.FromArgb(160, 14, 22), Color.FromArgb(255, 170, 170));

            string status;
            Color clr = Palette.Silver;
            Color dot = Color.Empty;
            Color errClr = Color.FromArgb(255, 128, 128);
            // A non-empty Notice replaces the sync status and is always shown as an error.
            if (!string.IsNullOrEmpty(Notice))
            {
                status = Notice;
                clr = errClr; dot = Palette.Red;
            }
            else
            {
                // The status is formatted from Sync.StatusKey with StatusArg split on '|' into
                // arguments. A null StatusArg gives one empty argument.
                status = L.Fmt(Sync.StatusKey, (Sync.StatusArg ?? "").Split('|'));
                // Only finished, offline and failed phases get a coloured dot. Offline that can
                // still play is amber, not red.
                switch (Sync.Phase)
                {
                    case SyncPhase.Done:
                        if (Sync.CanPlay) dot = Color.FromArgb(62, 220, 128);
                        else { clr = errClr; dot = Palette.Red; }
                        break;
                    case SyncPhase.Offline:
                        if (Sync.CanPlay) { clr = Color.FromArgb(255, 200, 110); dot = Color.FromArgb(232, 172, 62); }
                        else { clr = errClr; dot = Palette.Red; }
                        break;
                    case SyncPhase.Failed:
                        clr = errClr; dot = Palette.Red;
                        break;
                }
            }
            float x = 272;
            // When a dot is shown, the status text starts 10 px further right.
            if (!dot.IsEmpty)
            {
                using (var br = new SolidBrush(Color.FromArgb(70, dot))) g.FillEllipse(br, x - 5, 601, 10, 10);
                using (var br = new SolidBrush(dot)) g.FillEllipse(br, x - 3, 603, 6, 6);
                x += 10;
            }
            string bytes = null;
            if (Sync.Phase == SyncPhase.Extracting)
                bytes = Mb(Sync.BytesDone) + " / " + Mb(Sync.BytesTotal);
            // Downloading shows bytes, speed and time left. Extracting shows bytes only, and other
            // phases show nothing there.
            if (Sync.Phase == SyncPhase.Downloading || Sync.Phase == SyncPhase.Package)
                bytes = Mb(Sync.BytesDone) + " / " + Mb(Sync.BytesTotal) + "   •   " + Speed(Sync.Speed)
                    + "   •   " + L.Fmt("eta_fmt", Eta(Sync.Eta));
            float bw = bytes != null ? Gfx.TextW(g, bytes, Fonts.Ui11) + 16 : 0;
            // The status gets the space between x and 742 minus the byte text and its 16 px gap.
            // It falls back to the smaller font if it does not fit, then is ellipsized.
            float room = 742 - x - bw;
            Font font = Gfx.TextW(g, status, Fonts.Disp15) <= room ? Fonts.Disp15 : Fonts.Ui12;
            Gfx.Text(g, Gfx.Ellipsize(g, status, font, room, false), font, clr, x, 606, 0, 0.8f);
            if (bytes != null)
                Gfx.Text(g, bytes, Fonts.Ui11, Color.FromArgb(200, 180, 182), 742, 606, 2, 0.6f);

            bool moving = Sync.Phase == SyncPhase.Downloading || Sync.Phase == SyncPhase.Package || Sync.Phase == SyncPhase.Extracting;
            Color lbl = Color.FromArgb(178, 140, 142);
            Gfx.Text(g, L.Get("lbl_file").ToUpper(L.Culture), Fonts.Semi10, lbl, 272, 632, 0, 0f);
            // The file bar shows eased per-file progress while moving or verifying, full when
            // done, and empty otherwise.
            ThinBar(g, new RectangleF(338, 629, 404, 6),
                (float)(moving ? shownFile : Sync.Phase == SyncPhase.Verifying ? shownFile : Sync.Phase == SyncPhase.Done ? 1 : 0));
            Gfx.Text(g, L.Get("lbl_total").ToUpper(L.Culture), Fonts.Semi10, lbl, 272, 651, 0, 0f);
            ThinBar(g, new RectangleF(338, 648, 404, 6), (float)shownTotal);
            string files = Sync.FilesTotal > 0
                ? L.Fmt("files_fmt", Sync.FilesDone.ToString("N0", L.Culture), Sync.FilesTotal.ToString("N0", L.Culture))
                : "";
            Gfx.Text(g, files, Fonts.Ui10, Color.FromArgb(170, 150, 152), 742, 672, 2, 0.5f);
            Gfx.Text(g, L.Get("set_language").ToUpper(L.Culture), Fonts.Semi10, lbl, 762, 607, 0, 0f);
            Gfx.Text(g, "v" + Config.LauncherVersion, Fonts.Ui10, Color.FromArgb(120, 104, 106), 762, 672, 0, 0f);
        }

        // тонкая полоса прогресса с бегущим бликом
        private void ThinBar(Graphics g, RectangleF r, float p)
        {
            // Draws the track first, then a fill at least as wide as the bar is tall so the
            // rounded end stays a pill. The glint sweeps every 2.2 s, and a glow marks the fill
            // end.
            p = Gfx.Clamp01(p);
            using (var path = Gfx.Round(r, 3))
            {
                using (var br = new SolidBrush(Color.FromArgb(36, 18, 21))) g.FillPath(br, path);
                using (var pen = new Pen(Color.FromArgb(64, 28, 32), 1f)) g.DrawPath(pen, path);
            }
            // Near-zero progress shows only the empty track.
            if (p <= 0.003f) return;
            var f = new RectangleF(r.X, r.Y, Math.Max(r.Height, r.Width * p), r.Height);
            using (var fp = Gfx.Round(f, 3))
            {
                using (var lb = new LinearGradientBrush(Gfx.Inflate(f, 1, 0), Palette.Deep, Color.FromArgb(240, 44, 52), 0f))
                    g.FillPath(lb, fp);
                var st = g.Save();
                // The highlight strip and the glint are clipped to the rounded fill.
                g.SetClip(fp, CombineMode.Intersect);
                using (var hl = new SolidBrush(Color.FromArgb(90, 255, 190, 190)))
                    g.FillRectangle(hl, f.X, f.Y, f.Width, 2);
                float cyc = (float)(Time % 2.2 / 2.2);
                float sx = f.X - 40 + (f.Width + 80) * cyc;
                using (var sb = new LinearGradientBrush(new RectangleF(sx - 31, f.Y, 62, f.Height), Color.Transparent, Color.Transparent, 0f))
                {
                    var cb = new ColorBlend(3);
                    cb.Colors = new[] { Color.FromArgb(0, 255, 230, 230), Color.FromArgb(110, 255, 230, 230), Color.FromArgb(0, 255, 230, 230) };
                    cb.Positions = new[] { 0f, 0.5f, 1f };
                    sb.InterpolationColors = cb;
                    g.FillRectangle(sb, sx - 30, f.Y, 60, f.Height);
                }
                g.Restore(st);
            }
            float end = f.Right;
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(end - 9, r.Y - 6, 16, r.Height + 12);
                using (var gb = new PathGradientBrush(gp))
                {
                    gb.CenterColor = Color.FromArgb(170, 255, 150, 150);
                    gb.SurroundColors = new[] { Color.FromArgb(0, 255, 60, 60) };
                    g.FillPath(gb, gp);
                }
            }
        }

        // ---------------- модалка настроек ----------------
        private void DrawSettings(Graphics g)
        {
            // The whole frame is dimmed behind the modal.
            using (var dim = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                g.FillRectangle(dim, 0, 0, W, H);
            var P = SetPanel;
            DrawFramePanel(g, P, 12);
            var title = TextFx.Get(L.Get("settings_title").ToUpper(L.Culture), Fonts.Disp, FontStyle.Regular, 17, 4);
            float tx = P.X + (P.Width - title.Width) / 2f;
            float ty = P.Y + 28;
            TextFx.Draw(g, title, tx, ty, Color.FromArgb(255, 226, 224), Color.FromArgb(214, 96, 104),
                Color.FromArgb(70, 220, 24, 36), 2.5f, 0.6f);
            Gfx.Ornament(g, tx - 6, tx + title.Width + 6, ty, 70f, 1f);
            // Labels use the same 30 px inset and column positions as the widgets built from
            // SetPanel in BuildWidgets.
            float cx = P.X + 30;
            Color lbl = Palette.Label;
            Color hint = Color.FromArgb(166, 148, 150);
            Gfx.Text(g, L.Get("set_display").ToUpper(L.Culture), Fonts.Semi10, lbl, cx, P.Y + 61, 0, 0.5f);
            Gfx.Text(g, L.Get("set_resolution").ToUpper(L.Culture), Fonts.Semi10, lbl, resDrop.B.X, P.Y + 61, 0, 0.5f);
            modeDrop.Paint(g, this);
            resDrop.Paint(g, this);
            Gfx.Text(g, L.Get("set_options").ToUpper(L.Culture), Fonts.Semi10, lbl, cx, P.Y + 128, 0, 0.5f);
            Gfx.Text(g, L.Get("set_quality").ToUpper(L.Culture), Fonts.Semi10, lbl, qualityDrop.B.X, P.Y + 128, 0, 0.5f);
            chkSound.Paint(g, this);
            chkMusic.Paint(g, this);
            qualityDrop.Paint(g, this);
            Gfx.Text(g, L.Get("q_hint"), Fonts.Ui10, hint, qualityDrop.B.X, P.Y + 188, 0, 0.5f);
            chkLite.Paint(g, this);
            Gfx.Text(g, L.Get("lite_hint"), Fonts.Ui10, hint, cx + 26, P.Y + 226, 0, 0.5f);
            chkLite.Paint(g, this);
            Gfx.Text(g, L.Get("lite_hint"), Fonts.Ui10, hint, cx + 26, P.Y + 226, 0, 0.5f);
            Gfx.Text(g, L.Get("set_install_path").ToUpper(L.Culture), Fonts.Semi10, lbl, cx, P.Y + 252, 0, 0.5f);
            setPath.Paint(g, this);
            btnVerify.Paint(g, this);
            btnCancel.Paint(g, this);
            btnSave.Paint(g, this);
            setClose.Paint(g, this);
            // A divider and centred footer lines sit below the button row.
            Gfx.CenterLine(g, P.X + 30, P.Right - 30, P.Y + 380, Color.FromArgb(120, 190, 60, 66), 1f);
            Gfx.Text(g, L.Get("set_note"), Fonts.Ui10, hint, P.X + P.Width / 2f, P.Y + 396, 1, 0.4f);
            Gfx.Text(g, "CallaTo v" + Config.LauncherVersion, Fonts.Ui10, Color.FromArgb(112, 98, 100), P.X + P.Width / 2f, P.Y + 414, 1, 0.4f);
        }
    }
}
