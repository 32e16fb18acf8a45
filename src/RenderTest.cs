/*
 * Renders a fixed series of launcher scenes to PNG files without opening a window, and optionally
 * one overlay image of region geometry. Run loads shared art into static fields, builds each Scene
 * through New, and for every shot sets the global language code, injects a snapshot made by Fake,
 * advances the scene with Step, resets the bolt effects and hands the scene to Save. Scenes are
 * reused across consecutive shots, so clock, hover and open panels carry over unless a shot resets
 * them. Save and SaveDebug depend on outDir and art, which only Run assigns.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IxnoFen
{
    // Render harness for the launcher visuals (no system window needed). Each
    // scene is driven to an arbitrary phase by injecting a fake sync
    // snapshot and stepping the scene's own clock deterministically.
    internal static class RenderTest
    {
        /// <summary>
        /// Absolute output folder, set at the start of Run; Save and SaveDebug combine file names
        /// with it.
        /// </summary>
        private static string outDir;
        /// <summary>
        /// Loaded once per Run and passed to every Scene that New builds, and read again by
        /// SaveDebug.
        /// </summary>
        private static ArtAssets art;

        /// <summary>
        /// Returns 0 on every path shown; file and image errors are not caught here and propagate
        /// to the caller.
        /// </summary>
        public static int Run(string dir, bool debug)
        {
            // A relative dir is resolved against the current directory; CreateDirectory does
            // nothing if the folder already exists.
            outDir = Path.GetFullPath(dir);
            Directory.CreateDirectory(outDir);
            art = ArtAssets.Load();
            var host = new NullHost();

            // ===== intro — verifying cinematic ===============================
            L.Code = "Eng";
            // This scene serves the first three shots, so its clock keeps accumulating: 1.2 s,
            // then 1.5 s after the next Step, then 2.1 s.
            var s = New(host, LauncherMode.Launcher, 1);
            s.Sync = Fake(SyncPhase.Verifying, "st_verifying", 0.35);
            Step(s, 1.2);
            // Bolts spawned during stepping are discarded, and one bolt is added with a start time
            // just before the current Time, so the picture shows it at a fixed age of 0.02 s.
            s.Fx.Bolts.Clear();
            s.Fx.SpawnBolt(s.Time - 0.02, 0);
            Save(s, "01_intro_verify35_eng.png");

            // downloading cinematic in another language
            L.Code = "Por";
            s.Sync = Fake(SyncPhase.Downloading, "st_downloading", 0.62);
            Step(s, 0.9);
            s.Fx.Bolts.Clear();
            s.Fx.SpawnBolt(s.Time - 0.11, 1);
            Save(s, "02_intro_download62_por.png");

            L.Code = "Spn";
            s.Sync = Fake(SyncPhase.Connecting, "st_connecting", 0.03);
            Step(s, 0.6);
            // No bolt is re-spawned, so the connecting shot is captured with none.
            s.Fx.Bolts.Clear();
            Save(s, "03_intro_connecting_spn.png");

            // ===== installer ==================================================
            L.Code = "Por";
            var ins = New(host, LauncherMode.Installer, 4);
            Step(ins, 1.5);
            // Called after 1.5 s of animation and before the hover step, so the following 0.4 s
            // runs with it in effect.
            ins.ForceLiteForTest(true);
            ins.MouseMove(new Point(690, 594));
            Step(ins, 0.4);
            ins.Fx.Bolts.Clear();
            ins.Fx.SpawnBolt(ins.Time - 0.03, 1);
            Save(ins, "04_installer_por.png");

            L.Code = "Eng";
            // The language is switched before L.Get, so the error text is taken in English.
            ins.InstallError = L.Get("err_not_writable");
            ins.InstallPath = @"C:\Program Files\IxnoFen";
            // (-50, -50) lies outside the frame, which moves the pointer off whatever the previous
            // shot hovered.
            ins.MouseMove(new Point(-50, -50));
            Step(ins, 0.5);
            ins.Fx.Bolts.Clear();
            Save(ins, "05_installer_error_eng.png");

            L.Code = "Spn";
            ins.InstallError = null;
            ins.InstallPath = @"C:\IxnoFen";
            // Installing state is set directly on the scene instead of going through the host,
            // whose StartInstall does nothing here.
            ins.Installing = true;
            ins.InstallProgress = 0.55;
            ins.InstallKey = "st_install_shortcuts";
            Step(ins, 0.8);
            ins.Fx.Bolts.Clear();
            Save(ins, "06_installer_installing_spn.png");

            // ===== transition ============================================
            L.Code = "Por";
            var tr = New(host, LauncherMode.Launcher, 7);
            tr.Sync = Fake(SyncPhase.Done, "st_ready", 1.0);
            Step(tr, 1.0);
            tr.ForceTransition(0.35);
            tr.Fx.Bolts.Clear();
            Save(tr, "07_transition_por.png");
            // No Step between the two saves, so both frames share the same scene time and differ
            // only in the forced transition value.
            tr.ForceTransition(0.75);
            Save(tr, "07b_transition_por.png");

            // ===== main view ==============================================
            L.Code = "Eng";
            var m = New(host, LauncherMode.Launcher, 8);
            // Setting View directly puts the scene on the main view without passing through the
            // transition.
            m.View = ViewKind.Main;
            m.ServerState = 1;
            m.Sync = Fake(SyncPhase.Downloading, "st_downloading", 0.48);
            Step(m, 1.0);
            m.MouseMove(new Point(120, 236));
            Step(m, 0.3);
            m.Fx.Bolts.Clear();
            m.Fx.SpawnBolt(m.Time - 0.02, 1);
            Save(m, "08_main_downloading_eng.png");

            L.Code = "Por";
            m.Sync = Fake(SyncPhase.Done, "st_ready", 1.0);
            m.MouseMove(new Point(120, 380));
            Step(m, 0.7);
            m.Fx.Bolts.Clear();
            Save(m, "09_main_ready_por.png");

            L.Code = "Spn";
            m.ServerState = 2;
            m.Sync = Fake(SyncPhase.Offline, "st_offline_fail", 0);
            m.MouseMove(new Point(960, 640));
            Step(m, 0.5);
            m.Fx.Bolts.Clear();
            Save(m, "10_main_offline_spn.png");

            // language dropdown open
            L.Code = "Por"; m.ServerState = 0;
            m.Sync = Fake(SyncPhase.Done, "st_ready", 1.0);
            m.MouseMove(new Point(-50, -50));
            m.OpenDropdownForTest(true);
            m.MouseMove(new Point(800, 560));
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            Save(m, "11_main_language_dropdown_por.png");
            // Escape comes after the capture, before the next shot changes the phase.
            m.Escape();

            // verifying files phase on main
            L.Code = "Eng";
            m.ServerState = 1;
            m.Sync = Fake(SyncPhase.Verifying, "st_verifying", 0.71);
            m.MouseMove(new Point(-50, -50));
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            Save(m, "12_main_verifying_eng.png");

            // ===== settings ===============================================
            L.Code = "Por";
            m.Sync = Fake(SyncPhase.Done, "st_ready", 1.0);
            // A fresh GameSettings replaces any earlier one, so only the three values set next
            // differ from its defaults.
            m.Settings = new GameSettings();
            m.Settings.DisplayMode = 1; m.Settings.Width = 1280; m.Settings.Height = 720;
            m.OpenSettings();
            m.MouseMove(new Point(565, 476));
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            Save(m, "13_settings_por.png");

            L.Code = "Spn";
            m.MouseMove(new Point(-50, -50));
            m.OpenDropdownForTest(false);
            m.MouseMove(new Point(500, 300));
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            Save(m, "14_settings_resolution_spn.png");
            // Two Escape calls follow the resolution shot, one after the other, before the lite
            // settings are opened again.
            m.Escape();
            m.Escape();

            // lite settings
            L.Code = "Por"; m.Settings.Lite = true; m.Settings.Quality = 3;
            m.OpenSettings();
            m.MouseMove(new Point(-50, -50));
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            Save(m, "14b_settings_lite_por.png");
            m.Escape();
            // Restored after its own shot so the package shots below render with Lite off.
            m.Settings.Lite = false;

            // ===== package flow: download one big zip, then extract it ======
            L.Code = "Por";
            m.ServerState = 1;
            m.Sync = Fake(SyncPhase.Package, "st_downloading_package", 0.43);
            // Fake fills file counts and byte totals; they are overwritten here so the shot
            // describes one large package instead.
            m.Sync.FilesTotal = 0;
            m.Sync.FilesDone = 0;
            m.Sync.CurrentFile = "MU-RING-5.2.zip";
            m.Sync.BytesTotal = 598375772L;             // one ~570 MB package
            // 598375772 × 0.43 = 257301581.96, truncated to 257301581 bytes.
            m.Sync.BytesDone = (long)(m.Sync.BytesTotal * 0.43);
            m.Sync.FileProgress = 0.43;
            m.Sync.Speed = 11.7440512e6;
            // Speed is assigned first because Eta uses it: (598375772 − 257301581) / 11744051.2 ≈
            // 29.04 s.
            m.Sync.Eta = (m.Sync.BytesTotal - m.Sync.BytesDone) / m.Sync.Speed;
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            m.Fx.SpawnBolt(m.Time - 0.03, 1);
            Save(m, "15_main_package_por.png");

            L.Code = "Spn";
            m.Sync = Fake(SyncPhase.Extracting, "st_extracting", 0.66);
            m.Sync.FilesTotal = 14687;
            m.Sync.FilesDone = 9693;
            m.Sync.CurrentFile = @"Data\World4\EncTerrain4.att";
            m.Sync.BytesTotal = 1001075730L;
            m.Sync.BytesDone = 660709981L;
            m.Sync.FileProgress = 0.8;
            Step(m, 0.4);
            m.Fx.Bolts.Clear();
            Save(m, "16_main_extracting_spn.png");

            // package flow seen through the intro cinematic
            L.Code = "Eng";
            var pc = New(host, LauncherMode.Launcher, 17);
            pc.Sync = Fake(SyncPhase.Package, "st_downloading_package", 0.12);
            pc.Sync.FilesTotal = 0;
            pc.Sync.FilesDone = 0;
            pc.Sync.CurrentFile = "MU-RING-5.2.zip";
            pc.Sync.BytesTotal = 598375772L;
            pc.Sync.BytesDone = 71805092L;
            // Speed is still Fake's 2.4 × 1024 × 1024 = 2516582.4, giving (598375772 − 71805092) /
            // 2516582.4 ≈ 209.24 s; 71805092 of 598375772 bytes is about 0.12, matching the
            // overall progress passed to Fake.
            pc.Sync.Eta = (pc.Sync.BytesTotal - pc.Sync.BytesDone) / pc.Sync.Speed;
            Step(pc, 1.0);
            pc.Fx.Bolts.Clear();
            Save(pc, "17_intro_package_eng.png");

            // region debug overlay, computed from the layout functions of ArtAssets.
            if (debug) SaveDebug();
            return 0;
        }

        /// <summary>
        /// Every scene starts with an Idle snapshot, so Sync is set before any shot replaces it;
        /// the seed differs per scene.
        /// </summary>
        private static Scene New(ISceneHost host, LauncherMode mode, int seed)
        {
            var sc = new Scene(art, host, mode, @"C:\IxnoFen", seed);
            sc.Sync = Fake(SyncPhase.Idle, "st_idle", 0);
            return sc;
        }

        private static void Step(Scene s, double seconds)
        {
            // Fixed 1/30 s steps keep results independent of wall-clock time: 1.2 s gives 36
            // frames, 0.4 s gives 12; anything under 1/60 s rounds to zero frames.
            int frames = (int)Math.Round(seconds * 30.0);
            for (int i = 0; i < frames; i++) s.Update(1.0 / 30.0);
            // Called after the loop, so it runs even when no frame was stepped.
            s.SnapProgress();
        }

        private static void Save(Scene s, string name)
        {
            // Render is called first so Frame holds the current state before it is written.
            s.Render();
            s.Frame.Save(Path.Combine(outDir, name), ImageFormat.Png);
        }

        /// <summary>
        /// Example for Verifying at p = 0.35: FilesTotal 4520, FilesDone (int)1582 = 1582,
        /// BytesDone 256901120, Eta (734003200 − 256901120) / 2516582.4 ≈ 189.58 s. Downloading
        /// uses 342 files instead.
        /// </summary>
        private static SyncSnapshot Fake(SyncPhase phase, string key, double p)
        {
            var n = new SyncSnapshot();
            n.Phase = phase; n.StatusKey = key;
            n.Overall = p; n.TotalProgress = p;
            n.FileProgress = phase == SyncPhase.Done ? 1.0 : 0.37;
            n.CurrentFile = @"Data\Local\Por\NpcName(Por).txt";
            n.FilesTotal = phase == SyncPhase.Downloading ? 342 : 4520;
            n.FilesDone = (int)(n.FilesTotal * p);
            n.BytesTotal = 734003200L;
            n.BytesDone = (long)(n.BytesTotal * p);
            n.Speed = 2.4 * 1024 * 1024;
            n.Eta = (n.BytesTotal - n.BytesDone) / n.Speed;
            n.CanPlay = phase == SyncPhase.Done;
            // Only Offline and Failed ask for retry; only Done allows play.
            n.NeedRetry = phase == SyncPhase.Offline || phase == SyncPhase.Failed;
            // Forces the count to match the total for Done regardless of the p passed in.
            if (phase == SyncPhase.Done) n.FilesDone = n.FilesTotal;
            return n;
        }

        // Debug overlay on the clean intro background, drawn with the
        // region geometry from ArtAssets.
        private static void SaveDebug()
        {
            // Both the bitmap and its Graphics are disposed when the outer using blocks end, after
            // the image has been saved.
            using (var copy = Pix.ToBitmap(art.IntroBg, 1050, 700))
            using (var g = Graphics.FromImage(copy))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (var pen = new Pen(Color.FromArgb(255, 0, 255, 0), 1f))
                {
                    g.DrawRectangle(pen, ArtAssets.RI(50, 548, 214, 935));       // intro stamp
                    g.DrawRectangle(pen, ArtAssets.RI(1550, 600, 1722, 1002));   // intro text

                    g.DrawRectangle(pen, ArtAssets.RI(560, 842, 1185, 884));     // progress bar
                    g.DrawRectangle(pen, ArtAssets.RI(420, 998, 1320, 1045));    // console text

                    using (var path = ArtAssets.ChannelPath(0f))
                        g.DrawPath(pen, path);                                   // tracer channel
                }
                // language selection annotations
                using (var pen = new Pen(Color.FromArgb(255, 0, 255, 255), 1f))
                {
                    // Ellipse centre and radii go through the same X and Y helpers as the other
                    // annotations.
                    float cx = ArtAssets.X(872), cy = ArtAssets.Y(470);
                    float rx = ArtAssets.X(456), ry = ArtAssets.Y(140);
                    const double tilt = -0.05;
                    // 90 points, one every 4 degrees; each point on the axis-aligned ellipse is
                    // rotated by tilt (−0.05 rad) about the centre with the standard rotation
                    // formula.
                    var pts = new PointF[90];
                    for (int i = 0; i < pts.Length; i++)
                    {
                        double a = i * Math.PI * 2.0 / pts.Length;
                        double ex = rx * Math.Cos(a), ey = ry * Math.Sin(a);
                        pts[i] = new PointF(
                            (float)(cx + ex * Math.Cos(tilt) - ey * Math.Sin(tilt)),
                            (float)(cy + ex * Math.Sin(tilt) + ey * Math.Cos(tilt)));
                    }
                    // DrawPolygon joins the last point back to the first, closing the ellipse.
                    g.DrawPolygon(pen, pts);
                }
                copy.Save(Path.Combine(outDir, "debug_regions.png"), ImageFormat.Png);
            }
        }

        // Absorbs every launch/install side effect: a test run must never open
        // folders or browsers and never persist a changed language.
        private sealed class NullHost : ISceneHost
        {
            public void Minimize() { }
            public void CloseApp() { }
            public void OpenUrl(string url) { }
            /// <summary>
            /// Returning null means a browse request during a test never yields a folder.
            /// </summary>
            public string BrowseFolder(string current) { return null; }
            public void StartInstall(string dir, bool desktopShortcut, bool lite) { }
            public void Play() { }
            public void Retry() { }
            public void VerifyFiles() { }
            public void SaveSettings(GameSettings s) { }
            /// <summary>
            /// The only member with an effect: a language picked inside a scene still changes the
            /// in-memory code, though nothing is saved.
            /// </summary>
            public void LanguageChanged(string code) { L.Code = code; }
            public void OpenFolder(string dir) { }
        }
    }
}
