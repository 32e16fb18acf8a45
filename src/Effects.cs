/*
 * Animates and draws layered background effects: a recycled pool of rising embers, jagged
 * lightning bolts spawned on a timer, sparks and comet streaks orbiting a tilted ellipse, drifting
 * smoke puffs and flickering motes. Update must run each frame so embers advance, expired bolts
 * are dropped and new bolts appear; the Draw methods then read that state together with the
 * current time. Ember and bolt values come from one seeded Random, while smoke, streaks, sparks
 * and motes are computed purely from time and an integer hash, so they keep no per-frame state.
 * Smoke is drawn into a half-resolution cached bitmap that is refreshed about 15 times per second
 * or when alpha changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IxnoFen
{
    // Red lightning bursts, rising embers, smoke haze and power streaks.
    internal class Effects
    {
        /// <summary>
        /// W and H bound ember spawn positions only; bolts and the logo effects map art coordinates
        /// through ArtAssets.X and ArtAssets.Y instead.
        /// </summary>
        private const int W = 1050, H = 700;
        /// <summary>
        /// Number of pre-tinted smoke bitmaps; DrawPuffs turns its fade envelope into an index from
        /// 0 to SmokeLevels - 1.
        /// </summary>
        private const int SmokeLevels = 8;
        private const float SmokeScale = 0.5f; // cached plume layer is rendered at reduced resolution

        /// <summary>
        /// One generator feeds ember respawns, bolt timing and bolt geometry, so any extra draw
        /// from it shifts every later random value.
        /// </summary>
        private readonly System.Random r;
        public readonly Ember[] Embers;
        public readonly List<Bolt> Bolts = new List<Bolt>();
        /// <summary>
        /// Time, on the same clock as the now passed to Update, at which the next automatic bolt
        /// fires.
        /// </summary>
        private double nextBolt = 1.1;
        /// <summary>
        /// Set on every Update and read by SpawnBolt to choose its horizontal range.
        /// </summary>
        private bool mainView;
        /// <summary>
        /// Shared brush whose Color is overwritten before each fill, so drawing dots allocates no
        /// brushes.
        /// </summary>
        private readonly SolidBrush brush = new SolidBrush(Color.White);

        public Effects(int seed)
        {
            r = new System.Random(seed);
            // Fixed pool of 80 embers; Respawn reuses these objects instead of allocating new
            // ones.
            Embers = new Ember[80];
            for (int i = 0; i < Embers.Length; i++) { Embers[i] = new Ember(); Respawn(Embers[i], true); }
        }

        /// <summary>
        /// Returns a float in [0, 1).
        /// </summary>
        private float Rf() { return (float)r.NextDouble(); }

        /// <summary>
        /// Initial spawns spread Y from 0.25H to 1.05H and start at a random age so the pool does
        /// not fade in all at once; later respawns start low (0.78H to 1.06H, 546 to 742 px) at age
        /// zero. VY is always upward at 14 to 56 px/s, VX within ±8 px/s, and life lasts 3 to 7.5
        /// s.
        /// </summary>
        private void Respawn(Ember e, bool initial)
        {
            e.X = Rf() * W;
            e.Y = initial ? H * (0.25f + 0.8f * Rf()) : H * (0.78f + 0.28f * Rf());
            e.VY = -(14f + Rf() * 42f);
            e.VX = (Rf() * 2f - 1f) * 8f;
            e.Life = 3f + Rf() * 4.5f;
            e.Age = initial ? Rf() * e.Life : 0f;
            e.Size = 1.1f + Rf() * 1.9f;
            e.Wob = Rf() * 6.28f;
            e.WobF = 0.6f + Rf() * 1.4f;
            e.Hue = Rf();
        }

        /// <summary>
        /// Advances every ember by dt, drops bolts 0.05 s after their lifetime ends, and spawns a
        /// bolt once now reaches nextBolt.
        /// </summary>
        public void Update(double now, float dt, bool main)
        {
            mainView = main;
            for (int i = 0; i < Embers.Length; i++)
            {
                Ember e = Embers[i];
                e.Age += dt;
                // A respawned ember skips movement this frame and starts moving on the next
                // Update.
                if (e.Age >= e.Life || e.Y < -10) { Respawn(e, false); continue; }
                // Horizontal motion adds a sine sway of up to 9 px/s, with frequency and phase set
                // per ember.
                e.X += (e.VX + (float)Math.Sin(now * e.WobF + e.Wob) * 9f) * dt;
                e.Y += e.VY * dt;
            }
            Bolts.RemoveAll(b => now - b.Born > b.Life + 0.05);
            if (now >= nextBolt)
            {
                // side is 0 or 1 and picks the left or right range when the main view is off.
                SpawnBolt(now, r.Next(2));
                // The next automatic bolt comes 1.5 to 5 s later.
                nextBolt = now + 1.5 + r.NextDouble() * 3.5;
            }
        }

        /// <summary>
        /// Builds a main channel from just above the top edge (y = -8) down to a target in the
        /// scaled 380 to 650 band, then adds 1 to 3 thinner branches; the bolt is both appended to
        /// Bolts and returned.
        /// </summary>
        public Bolt SpawnBolt(double born, int side)
        {
            // In the main view the range is art X 1250 to 1600 whatever the side; otherwise side 0
            // uses 200 to 560 and side 1 uses 1330 to 1730.
            float minX = ArtAssets.X(mainView ? 1250f : side == 0 ? 200f : 1330f);
            float maxX = ArtAssets.X(mainView ? 1600f : side == 0 ? 560f : 1730f);
            Bolt b = new Bolt { Born = born };
            PointF s = new PointF(minX + Rf() * (maxX - minX), -8);
            float ty = ArtAssets.Y(380f) + Rf() * (ArtAssets.Y(650f) - ArtAssets.Y(380f));
            // The target may sit up to 70 px left or right of the start.
            PointF t = new PointF(s.X + (Rf() * 2f - 1f) * 70f, ty);
            float len = Dist(s, t);
            List<PointF> main = new List<PointF> { s };
            // Six levels of midpoint displacement give up to 64 segments (65 points); the first
            // offset is 20% of the bolt length and shrinks by 0.55 at each level.
            Subdivide(main, s, t, len * 0.2f, 6);
            b.Paths.Add(main.ToArray());
            // Widths runs parallel to Paths: 1 for the main channel, 0.5 for branches.
            b.Widths.Add(1f);
            int nb = 1 + r.Next(3);
            double ang = Math.Atan2(t.Y - s.Y, t.X - s.X);
            for (int k = 0; k < nb; k++)
            {
                // With 65 points, the factor 0.2 to 0.7 gives start indices 13 to 45, so branches
                // leave the middle of the channel, never its ends.
                int start = (int)(main.Count * (0.2 + 0.5 * r.NextDouble()));
                PointF st = main[start];
                // Branches bend 0.35 to 0.9 rad to either side of the main direction.
                double ba = ang + (r.Next(2) == 0 ? -1 : 1) * (0.35 + 0.55 * r.NextDouble());
                float bl = len * (0.18f + 0.25f * Rf());
                PointF bt = new PointF(st.X + (float)Math.Cos(ba) * bl, st.Y + (float)Math.Sin(ba) * bl);
                List<PointF> br = new List<PointF> { st };
                Subdivide(br, st, bt, bl * 0.25f, 4);
                b.Paths.Add(br.ToArray());
                b.Widths.Add(0.5f);
            }
            // The middle point of the main channel (index 32 of 65) centers the glow in DrawBolts.
            b.Mid = main[main.Count / 2];
            Bolts.Add(b);
            return b;
        }

        private static float Dist(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Midpoint displacement: appends the points after a, up to and including b, so the caller
        /// must add the first point itself. The midpoint is pushed along the unit normal (-dy/d,
        /// dx/d) by a random amount within ±disp. Segments shorter than 0.001 stop early and add
        /// only b, which can leave fewer than 2^depth + 1 points.
        /// </summary>
        private void Subdivide(List<PointF> pts, PointF a, PointF b, float disp, int depth)
        {
            if (depth == 0) { pts.Add(b); return; }
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d < 0.001f) { pts.Add(b); return; }
            float off = (Rf() * 2f - 1f) * disp;
            PointF m = new PointF((a.X + b.X) / 2f - dy / d * off, (a.Y + b.Y) / 2f + dx / d * off);
            Subdivide(pts, a, m, disp * 0.55f, depth - 1);
            Subdivide(pts, m, b, disp * 0.55f, depth - 1);
        }

        /// <summary>
        /// Returns the strongest intensity among current bolts, or 0 when there are none.
        /// </summary>
        public float Flash(double now)
        {
            float m = 0;
            foreach (Bolt b in Bolts) m = Math.Max(m, b.Intensity(now));
            return m;
        }

        /// <summary>
        /// Alpha rises over the first 15% of life and falls over the last 40%; at p = 0.8 it is
        /// min(1, 5.33) × 0.2 / 0.4 = 0.5. Each ember draws a faint halo 3.8 sizes wide and a
        /// bright core one size wide.
        /// </summary>
        public void DrawEmbers(Graphics g, float alpha)
        {
            for (int i = 0; i < Embers.Length; i++)
            {
                Ember e = Embers[i];
                float p = e.Age / e.Life;
                float a = Math.Min(1f, p / 0.15f) * (p > 0.6f ? (1f - p) / 0.4f : 1f) * alpha;
                if (a <= 0.01f) continue;
                // Hue picks a color between orange and deep red.
                Color warm = Gfx.Lerp(Color.FromArgb(255, 180, 90), Color.FromArgb(235, 45, 30), e.Hue);
                float s = e.Size;
                brush.Color = Color.FromArgb(Gfx.C255(a * 34f), warm);
                g.FillEllipse(brush, e.X - s * 1.9f, e.Y - s * 1.9f, s * 3.8f, s * 3.8f);
                brush.Color = Color.FromArgb(Gfx.C255(a * 235f), Gfx.Lerp(warm, Color.FromArgb(255, 235, 200), 0.35));
                g.FillEllipse(brush, e.X - s / 2f, e.Y - s / 2f, s, s);
            }
        }

        /// <summary>
        /// Skips bolts below 0.02 intensity, paints a fading red glow around Mid, then strokes
        /// every path four times from wide dark red to a thin near-white core, with widths scaled
        /// by that path's factor.
        /// </summary>
        public void DrawBolts(Graphics g, double now)
        {
            foreach (Bolt b in Bolts)
            {
                float f = b.Intensity(now);
                if (f < 0.02f) continue;
                using (GraphicsPath path = new GraphicsPath())
                {
                    // The glow ellipse runs from Mid.Y - 240 to Mid.Y + 180, so it reaches farther
                    // up the bolt than below it.
                    path.AddEllipse(b.Mid.X - 170f, b.Mid.Y - 240f, 340f, 420f);
                    using (PathGradientBrush pb = new PathGradientBrush(path))
                    {
                        pb.CenterColor = Color.FromArgb(Gfx.C255(60f * f), 255, 40, 50);
                        // A single fully transparent surround color lets the glow fade to nothing
                        // at its edge.
                        pb.SurroundColors = new Color[] { Color.FromArgb(0, 255, 40, 50) };
                        g.FillPath(pb, path);
                    }
                }
                for (int seg = 0; seg < b.Paths.Count; seg++)
                {
                    PointF[] pts = b.Paths[seg];
                    float wf = b.Widths[seg];
                    Layer(g, pts, Color.FromArgb(Gfx.C255(32f * f), 150, 0, 14), 15f * wf);
                    Layer(g, pts, Color.FromArgb(Gfx.C255(75f * f), 215, 24, 40), 6.5f * wf);
                    Layer(g, pts, Color.FromArgb(Gfx.C255(175f * f), 255, 82, 98), 3f * wf);
                    Layer(g, pts, Color.FromArgb(Gfx.C255(255f * f), 255, 232, 238), Math.Max(1f, 1.3f * wf));
                }
            }
        }

        /// <summary>
        /// Round joins and caps hide the notches between short jagged segments when thick pens are
        /// used.
        /// </summary>
        private static void Layer(Graphics g, PointF[] pts, Color c, float w)
        {
            using (Pen pen = new Pen(c, w))
            {
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = pen.EndCap = LineCap.Round;
                g.DrawLines(pen, pts);
            }
        }

        /// <summary>
        /// Two sparks orbit an ellipse centered at art (872, 470) with radii 456 × 140, tilted
        /// -0.05 rad, at 0.85 and 0.62 rad/s and starting about π apart. Each trail has 16 dots
        /// spaced 0.024 rad apart, drawn oldest first (k from 15 to 0) so the head paints on top.
        /// </summary>
        public void DrawSparks(Graphics g, double now, float alpha)
        {
            float cx = ArtAssets.X(872f), cy = ArtAssets.Y(470f);
            float rx = ArtAssets.X(456f), ry = ArtAssets.Y(140f);
            const double tilt = -0.05;
            double ct = Math.Cos(tilt), st = Math.Sin(tilt);
            for (int arc = 0; arc < 2; arc++)
            {
                double ph0 = (arc == 0 ? 0.3 : 3.4) + now * (arc == 0 ? 0.85 : 0.62);
                for (int k = 15; k >= 0; k--)
                {
                    double th = ph0 - k * 0.024;
                    double ex = rx * Math.Cos(th), ey = ry * Math.Sin(th);
                    float x = (float)(cx + ex * ct - ey * st);
                    float y = (float)(cy + ex * st + ey * ct);
                    // Since screen y grows downward, sin(th) > 0.35 marks the lower, near half of
                    // the orbit at full brightness; below -0.35 a dot keeps only 15%.
                    float front = Gfx.Smooth(-0.35f, 0.35f, (float)Math.Sin(th));
                    // fade goes from 1 at the head (k = 0) to 1/16 at the tail end, and it also
                    // shrinks dot size from 3.9 toward 0.9.
                    float fade = 1f - k / 16f;
                    float a = (0.15f + 0.85f * front) * fade * alpha;
                    float s = 0.9f + 3f * fade;
                    brush.Color = Color.FromArgb(Gfx.C255(a * 60f), 255, 50, 64);
                    g.FillEllipse(brush, x - s * 2.4f, y - s * 2.4f, s * 4.8f, s * 4.8f);
                    brush.Color = Color.FromArgb(Gfx.C255(a * 240f), 255, 222, 226);
                    g.FillEllipse(brush, x - s / 2f, y - s / 2f, s, s);
                    // Only the head, and only while on the near side, gets a small cross flare.
                    if (k == 0 && front > 0.5f)
                    {
                        using (Pen pen = new Pen(Color.FromArgb(Gfx.C255(a * 150f), 255, 200, 205), 1f))
                        { g.DrawLine(pen, x - 8, y, x + 8, y); g.DrawLine(pen, x, y - 5, x, y + 5); }
                    }
                }
            }
        }

        // --- logo atmosphere: perpetual drifting smoke, power streaks and neon particles
        // so the dead space around the logo always has life ---

        private static float Hash(int n)
        {
            // Integer hash mapping n to [0, 1); it relies on int arithmetic wrapping, and masking
            // to 31 bits before dividing by 2^31 keeps the result below 1. Equal inputs always
            // give equal outputs, which makes the time-driven effects repeatable.
            n = (n << 13) ^ n;
            return ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483648f;
        }

        /// <summary>
        /// Gives a point on the same tilted ellipse as DrawSparks, with both radii scaled by grow.
        /// </summary>
        private static void RingPoint(double th, float grow, out float x, out float y)
        {
            float cx = ArtAssets.X(872f), cy = ArtAssets.Y(470f);
            float rx = ArtAssets.X(456f) * grow, ry = ArtAssets.Y(140f) * grow;
            const double tilt = -0.05;
            double ex = rx * Math.Cos(th), ey = ry * Math.Sin(th);
            x = (float)(cx + ex * Math.Cos(tilt) - ey * Math.Sin(tilt));
            y = (float)(cy + ex * Math.Sin(tilt) + ey * Math.Cos(tilt));
        }

        // 8 pre-tinted dark-smoke plume levels, masked by a noise-eroded central blob.
        // Each level is premultiplied with the mask as alpha and drawn with default
        // alpha blending.
        private Bitmap[] smoke;
        private Bitmap smokeBuf;          // half-size persistent plume cache
        private double smokeAt = -1;      // time of last rebuild
        private float smokeAlpha = -1f;   // alpha the cache was rendered at

        /// <summary>
        /// Builds a 96 × 96 mask from four octaves of tileable value noise (frequencies 4 to 32,
        /// amplitudes 0.55 halving each time), thresholded at 0.28, stretched by 1.9 and multiplied
        /// by a smoothstep radial falloff that reaches zero at the inscribed circle. It then bakes
        /// 8 bitmaps at 1/8 to 8/8 of the mask's opacity.
        /// </summary>
        private void BuildSmoke()
        {
            smoke = new Bitmap[SmokeLevels];
            float[] mask = new float[96 * 96];
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    float px = (x + 0.5f) / 96, py = (y + 0.5f) / 96;
                    float f = 0, amp = 0.55f; int freq = 4;
                    for (int o = 0; o < 4; o++, freq *= 2, amp *= 0.5f)
                        f += amp * Noise(px * freq, py * freq, freq);
                    float dx = px * 2 - 1, dy = py * 2 - 1;
                    float rad = Gfx.Clamp01(1.0 - Math.Sqrt(dx * dx + dy * dy));
                    rad = rad * rad * (3 - 2 * rad);
                    // Example: noise 0.6 gives (0.6 - 0.28) × 1.9 = 0.608 before the radial
                    // factor.
                    mask[y * 96 + x] = Gfx.Clamp01((f - 0.28f) * 1.9f) * rad;
                }
            for (int k = 0; k < SmokeLevels; k++)
            {
                float lv = (k + 1) / (float)SmokeLevels;
                Bitmap b = new Bitmap(96, 96, PixelFormat.Format32bppPArgb);
                int[] px = new int[96 * 96];
                for (int i = 0; i < px.Length; i++)
                {
                    int a = Gfx.C255(mask[i] * lv * 255f);          // premultiplied velvet smoke
                    // Color channels are scaled by alpha, so they never exceed it, as
                    // premultiplied pixels require; at full alpha the pixel is a near-black red
                    // (9, 1, 2).
                    int sr = a * 9 / 255, sg = a / 255, sb = a * 2 / 255;
                    px[i] = (a << 24) | (sr << 16) | (sg << 8) | sb;
                }
                // A single Marshal.Copy of the whole array assumes the locked stride equals 96 × 4
                // bytes with no row padding.
                BitmapData bd = b.LockBits(new Rectangle(0, 0, 96, 96), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                Marshal.Copy(px, 0, bd.Scan0, px.Length);
                b.UnlockBits(bd);
                smoke[k] = b;
            }
        }

        /// <summary>
        /// Value noise with smoothstep interpolation; lattice coordinates wrap modulo period (the
        /// double modulo also handles negatives), so the noise tiles seamlessly across the mask.
        /// </summary>
        private static float Noise(float x, float y, int period)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            int ix = ((x0 % period) + period) % period, iy = ((y0 % period) + period) % period;
            int ix1 = (ix + 1) % period, iy1 = (iy + 1) % period;
            float a = Hash(ix + iy * 57), b = Hash(ix1 + iy * 57);
            float c = Hash(ix + iy1 * 57), d = Hash(ix1 + iy1 * 57);
            float v0 = a + (b - a) * fx, v1 = c + (d - c) * fx;
            return v0 + (v1 - v0) * fy;
        }

        /// <summary>
        /// Builds the smoke bitmaps on first use, then keeps a half-size buffer covering art X 72
        /// to 1672 and Y -120 to 980. The buffer is redrawn when its size changes, time goes
        /// backwards, 1/15 s has passed, or alpha has moved more than 0.02 since the last redraw.
        /// </summary>
        public void DrawLogoSmoke(Graphics g, double now, float alpha)
        {
            if (smoke == null) BuildSmoke();
            RectangleF pr = RectangleF.FromLTRB(ArtAssets.X(72f), ArtAssets.Y(-120f), ArtAssets.X(1672f), ArtAssets.Y(980f));
            int hw = (int)Math.Ceiling(pr.Width * SmokeScale), hh = (int)Math.Ceiling(pr.Height * SmokeScale);
            if (smokeBuf == null || smokeBuf.Width != hw || smokeBuf.Height != hh)
            {
                if (smokeBuf != null) smokeBuf.Dispose();
                smokeBuf = new Bitmap(hw, hh, PixelFormat.Format32bppPArgb);
                // Marks the new buffer as empty so the redraw below always runs.
                smokeAt = -1;
            }
            if (smokeAt < 0 || now < smokeAt || now - smokeAt >= (1.0 / 15.0) || Math.Abs(alpha - smokeAlpha) > 0.02f)
            {
                using (Graphics bg = Graphics.FromImage(smokeBuf))
                {
                    bg.Clear(Color.Transparent);
                    bg.InterpolationMode = InterpolationMode.Bilinear;
                    // With GDI+ prepend order, points are first shifted to the rectangle origin
                    // and then halved, so DrawPuffs can work in full-size coordinates.
                    bg.ScaleTransform(SmokeScale, SmokeScale);
                    bg.TranslateTransform(-pr.X, -pr.Y);
                    DrawPuffs(bg, now, alpha);
                    smokeAt = now;
                    smokeAlpha = alpha;
                }
            }
            // The caller's quality settings are saved and restored so the fast nearest-neighbor
            // upscale affects only this blit.
            InterpolationMode im = g.InterpolationMode;
            CompositingQuality cq = g.CompositingQuality;
            PixelOffsetMode po = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.CompositingQuality = CompositingQuality.HighSpeed;
            g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            g.DrawImage(smokeBuf, pr);
            g.InterpolationMode = im;
            g.CompositingQuality = cq;
            g.PixelOffsetMode = po;
        }

        /// <summary>
        /// Runs 12 puffs on looping lifecycles of 6.5 to 9.5 s, each with its own phase offset. The
        /// cycle counter changes the seed, so each new cycle places the puff at a new angle between
        /// 0.9π and 2.1π, mostly above the center. Puffs drift outward and upward with an easing
        /// rise, grow over their life, and peak in opacity mid-cycle.
        /// </summary>
        private void DrawPuffs(Graphics g, double now, float alpha)
        {
            float cx = ArtAssets.X(872f), cy = ArtAssets.Y(430f);
            float win = ArtAssets.Y(700f);
            for (int i = 0; i < 12; i++)
            {
                float period = 6.5f + 3f * Hash(i * 7 + 1);
                double p = (now + period * Hash(i * 7 + 2)) / period;
                int life = (int)Math.Floor(p);
                float lp = (float)(p - life);
                int sd = i * 977 + life * 131;
                double ao = Math.PI * (0.9 + 1.2 * Hash(sd));
                float rise = 1f - (1f - lp) * (1f - lp);
                float px = cx + (float)Math.Cos(ao) * ArtAssets.X(330f + 260f * rise);
                float py = cy + (float)Math.Sin(ao) * ArtAssets.Y(230f + 120f * rise) - win * 0.22f * rise;
                float d = win * (0.3f + 0.5f * lp) * (0.8f + 0.4f * Hash(sd + 3));
                float env = (float)Math.Pow(Math.Sin(Math.PI * lp), 1.3) * 0.95f * alpha;
                // Example: env 0.5 gives (int)4.5 - 1 = 3, the 4/8 opacity bitmap; env below
                // 0.0625 gives -1 and the puff is skipped.
                int lvl = (int)(env * 8f + 0.5f) - 1;
                if (lvl < 0) continue;
                if (lvl >= SmokeLevels) lvl = SmokeLevels - 1;
                g.DrawImage(smoke[lvl], px - d / 2, py - d / 2, d, d);
            }
        }

        // red comet streaks racing clockwise along the light-path
        public void DrawPowerStreaks(Graphics g, double now, float alpha)
        {
            // Two comets on ellipses enlarged by 1.05 and 1.12, with tails spanning 2.6 and 2.0
            // rad. Each tail is 22 segments drawn from tail to head, growing brighter (p²) and
            // wider (0.35 to 1) toward the head.
            for (int arc = 0; arc < 2; arc++)
            {
                double ph0 = (arc == 0 ? 0.4 : 3.5) + now * (arc == 0 ? 1.15 : 0.85);
                double span = (arc == 0 ? 2.6 : 2.0);
                float grow = (arc == 0 ? 1.05f : 1.12f);
                float px = 0, py = 0;
                for (int s = 0; s <= 22; s++)
                {
                    float p = s / 22f;
                    double th = ph0 - span * (1f - p);
                    float x, y;
                    RingPoint(th, grow, out x, out y);
                    // The first point only seeds the previous position; segments start from the
                    // second point.
                    if (s > 0)
                    {
                        float front = 0.35f + 0.65f * Gfx.Smooth(-0.3f, 0.3f, (float)Math.Sin(th));
                        float bright = p * p * front * alpha;
                        float w = 0.35f + 0.65f * p;
                        using (Pen pen = new Pen(Color.FromArgb(Gfx.C255(bright * 70f), 255, 30, 36), 12f * w))
                        { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, px, py, x, y); }
                        using (Pen pen = new Pen(Color.FromArgb(Gfx.C255(bright * 150f), 255, 60, 64), 4.5f * w))
                        { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, px, py, x, y); }
                        using (Pen pen = new Pen(Color.FromArgb(Gfx.C255(bright * 235f), 255, 215, 215), 1.6f * w))
                        { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, px, py, x, y); }
                    }
                    px = x; py = y;
                }
                // ph0 is the head's angle, since the loop ends with p = 1 and th = ph0.
                float headFront = 0.35f + 0.65f * Gfx.Smooth(-0.3f, 0.3f, (float)Math.Sin(ph0));
                brush.Color = Color.FromArgb(Gfx.C255(70f * headFront * alpha), 255, 40, 46);
                g.FillEllipse(brush, px - 16, py - 16, 32, 32);
                brush.Color = Color.FromArgb(Gfx.C255(240f * headFront * alpha), 255, 230, 230);
                g.FillEllipse(brush, px - 3, py - 3, 6, 6);
            }
        }

        // red particles drifting inward around the logo
        public void DrawNeonMotes(Graphics g, double now, float alpha)
        {
            // Runs 30 motes, each cycling every 2.6 to 5.2 s. Each cycle picks a new start on the
            // ring, scaled 0.85 to 1.2, then moves away from the center along that direction while
            // rising by up to 12% of the window height and swaying slightly.
            float cx = ArtAssets.X(872f), cy = ArtAssets.Y(470f);
            float win = ArtAssets.Y(700f);
            for (int i = 0; i < 30; i++)
            {
                float period = 2.6f + 2.6f * Hash(i * 5 + 11);
                double p = (now + period * Hash(i * 5 + 12)) / period;
                int life = (int)Math.Floor(p);
                float lp = (float)(p - life);
                int sd = i * 613 + life * 271;
                float sx, sy;
                RingPoint(Hash(sd) * 6.2832, 0.85f + 0.35f * Hash(sd + 1), out sx, out sy);
                // inv is clamped to at least 1 so a start point at the center cannot cause a
                // division by zero.
                float dx = sx - cx, dy = sy - cy, inv = Math.Max(1f, (float)Math.Sqrt(dx * dx + dy * dy));
                float dist = win * (0.10f + 0.22f * Hash(sd + 2)) * lp;
                float x = sx + (dx / inv) * dist + (float)Math.Sin(now * 1.7 + i) * win * 0.01f;
                float y = sy + (dy / inv) * dist * 0.6f - win * 0.12f * lp;
                // The mote fades in over the first 12% of its cycle and fades out from 55% to the
                // end.
                float env = Gfx.Smooth(0f, 0.12f, lp) * (1f - Gfx.Smooth(0.55f, 1f, lp));
                // The flicker factor ranges from 0.1 to 1, at a per-mote speed of 8 to 15 rad/s.
                float flick = 0.55f + 0.45f * (float)Math.Sin(now * (8 + 7 * Hash(sd + 3)) + i * 2.3);
                float a = env * flick * alpha;
                if (a < 0.02f) continue;
                float s = 1.2f + 1.8f * Hash(sd + 4);
                brush.Color = Color.FromArgb(Gfx.C255(a * 60f), 255, 20, 40);
                g.FillEllipse(brush, x - s * 4, y - s * 4, s * 8, s * 8);
                brush.Color = Color.FromArgb(Gfx.C255(a * 120f), 255, 50, 70);
                g.FillEllipse(brush, x - s * 1.8f, y - s * 1.8f, s * 3.6f, s * 3.6f);
                brush.Color = Color.FromArgb(Gfx.C255(a * 255f), 255, 205, 210);
                g.FillEllipse(brush, x - s / 2, y - s / 2, s, s);
            }
        }
    }
}
