/*
 * Supplies a disk-space exception, a background reachability probe for the server's login port,
 * and a family of hand-painted GDI+ widgets. The probe runs on its own thread and reconnects every
 * 30 seconds. It publishes each result through a volatile field that other threads can poll. Every
 * widget shares a base that holds its bounds, its enabled and visible flags, and an animated hover
 * value. Animate must be called each frame with the elapsed time so that HoverT moves, and each
 * Paint blends its colours by HoverT and reads Scene.Time for pulses and glints. Dropdown draws
 * its closed box in Paint and its open list separately in PaintPopup.
 */
#pragma warning disable 168, 219
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace IxnoFen
{
/// <summary>
/// Carries both amounts exactly as the thrower passed them; the message text is fixed and does not
/// include the numbers.
/// </summary>
class DiskSpaceException : Exception
{
    public readonly long Needed;
    public readonly long Free;
    public DiskSpaceException(long needed, long free) : base("not enough disk space")
    { Needed = needed; Free = free; }
}
/// <summary>Background probe of the server's login port.</summary>
class ServerProbe
{
    /// <summary>0 unknown, 1 reachable, 2 unreachable.</summary>
    public volatile int State;
    /// <summary>
    /// Starts unsignalled, and only Stop signals it; nothing resets it. A Start after Stop
    /// therefore spawns a thread that exits at once.
    /// </summary>
    readonly System.Threading.ManualResetEvent stop = new System.Threading.ManualResetEvent(false);

    public void Start()
    {
        // Each call creates a new thread, so calling Start twice runs two loops that both write
        // State. IsBackground keeps the probe from holding the process open.
        new System.Threading.Thread(Loop) { IsBackground = true, Name = "IxnoFen probe" }.Start();
    }
    public void Stop() { stop.Set(); }

    void Loop()
    {
        // WaitOne(0) only tests the event without blocking.
        while (!stop.WaitOne(0))
        {
            // Written on the probe thread and read elsewhere, which is why State is volatile. Once
            // the first check finishes, State holds only 1 or 2 and never returns to 0.
            State = Check() ? 1 : 2;
            // The wait returns early when Stop signals the event, and the while test then ends the
            // loop without another check.
            stop.WaitOne(30000);   //30 s between checks
        }
    }
    static bool Check()
    {
        try
        {
            using (var t = new System.Net.Sockets.TcpClient())
            {
                // The asynchronous connect lets the attempt be bounded at 4000 ms instead of the
                // socket's own timeout; if that wait runs out, the method reports unreachable.
                var r = t.BeginConnect(Config.StatusHost, Config.StatusPort, null, null);
                if (!r.AsyncWaitHandle.WaitOne(4000)) return false;
                // EndConnect throws when the connection was refused; the catch below turns that,
                // and any lookup or socket error, into false.
                t.EndConnect(r);
                return t.Connected;
            }
        }
        catch { return false; }
    }
}

#region UI
abstract class Widget
{
    public RectangleF B;
    public bool Visible = true, Enabled = true, Hover, Down;
    public float HoverT;       // 0..1 animated hover intensity
    public Action OnClick;

    public abstract void Paint(Graphics g, Scene s);
    /// <summary>
    /// Moves HoverT a fraction of the way toward its target each frame. At dt = 1/60 the factor is
    /// about 0.233, so HoverT goes 0 → 0.233 → 0.412… The Math.Min cap stops overshoot on long
    /// frames (dt ≥ 1/14 s), and the final snap ends endless tiny steps.
    /// </summary>
    public virtual void Animate(float dt)
    {
        // A disabled widget fades to zero even while the pointer is over it.
        float t = Hover && Enabled ? 1 : 0;
        HoverT += (t - HoverT) * Math.Min(1f, dt * 14f);
        if (Math.Abs(t - HoverT) < 0.005f) HoverT = t;
    }
    /// <summary>
    /// Hit-testing respects Visible but not Enabled, so callers must check Enabled themselves
    /// before acting on a click.
    /// </summary>
    public bool Contains(Point p) { return Visible && B.Contains(p.X, p.Y); }
}

/// <summary>Custom window button (close / minimise) - no system chrome.</summary>
class WinButton : Widget
{
    public bool IsClose;
    public override void Paint(Graphics g, Scene s)
    {
        float t = HoverT;
        // Below a hover of 0.01 the plate is skipped entirely and only the glyph is drawn.
        if (t > 0.01f)
        {
            using (GraphicsPath p = Gfx.Round(B, 4))
            {
                if (IsClose)
                {
                    Gfx.Glow(g, p, Palette.Red, 8f, 4, 0.10f * t);
                    using (var br = new SolidBrush(Color.FromArgb(Gfx.C255(200 * t), 196, 22, 32))) g.FillPath(br, p);
                }
                else
                {
                    using (var br = new SolidBrush(Color.FromArgb(Gfx.C255(55 * t), 255, 200, 200))) g.FillPath(br, p);
                    using (var pen = new Pen(Color.FromArgb(Gfx.C255(90 * t), 255, 138, 138), 1f)) g.DrawPath(pen, p);
                }
            }
        }
        // The glyph blends from a translucent grey-pink toward opaque white as hover rises.
        Color c = Gfx.Lerp(Color.FromArgb(190, 205, 190, 190), Color.White, t);
        float cx = B.X + B.Width / 2f, cy = B.Y + B.Height / 2f;
        // shadow beneath the glyph
        using (var shadow = new Pen(Color.FromArgb(120, 0, 0, 0), 3))
        {
            shadow.StartCap = shadow.EndCap = LineCap.Round;
            // The 3 px dark stroke goes down first and the 1.4 px glyph is drawn over it, giving a
            // soft outline. The minimise bar sits 1 px below centre.
            if (IsClose) { g.DrawLine(shadow, cx - 4.5f, cy - 4.5f, cx + 4.5f, cy + 4.5f); g.DrawLine(shadow, cx + 4.5f, cy - 4.5f, cx - 4.5f, cy + 4.5f); }
            else g.DrawLine(shadow, cx - 5f, cy + 1f, cx + 5f, cy + 1f);
        }
        using (var pen = new Pen(c, 1.4f))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            if (IsClose) { g.DrawLine(pen, cx - 4.5f, cy - 4.5f, cx + 4.5f, cy + 4.5f); g.DrawLine(pen, cx + 4.5f, cy - 4.5f, cx - 4.5f, cy + 4.5f); }
            else g.DrawLine(pen, cx - 5, cy + 1f, cx + 5, cy + 1f);
        }
    }
}

/// <summary>Main menu entry: icon + label, red accent line on hover.</summary>
class MenuItem : Widget
{
    public string Key;
    public int Icon;
    public override void Paint(Graphics g, Scene s)
    {
        float t = HoverT;
        float cy = B.Y + B.Height / 2f;
        if (t > 0.01f)
        {
            // A horizontal wash fades from red at the left edge (alpha 95·t) to fully transparent,
            // inset 3 px top and bottom.
            using (var b = new LinearGradientBrush(
                B,
                Color.FromArgb(Gfx.C255(95 * t), 200, 20, 30), Color.FromArgb(0, 200, 20, 30), 0f))
                g.FillRectangle(b, B.X, B.Y + 3, B.Width, B.Height - 6);
            using (var blur = new SolidBrush(Color.FromArgb(Gfx.C255(50 * t), 255, 60, 70)))
                g.FillRectangle(blur, B.X - 2, B.Y + 3, 8, B.Height - 6);
            // A 3 px accent bar on the left edge, fully opaque at full hover.
            using (var bar = new SolidBrush(Color.FromArgb(Gfx.C255(255 * t), 240, 50, 58)))
                g.FillRectangle(bar, B.X, B.Y + 5, 3, B.Height - 10);
        }
        Color c = Gfx.Lerp(Color.FromArgb(196, 70, 76), Palette.Pink, t);
        // The icon is centred 28 px in from the left and the label starts at 52 px.
        Icons.Draw(g, Icon, B.X + 28, cy, 19f, c);
        string txt = L.Get(Key).ToUpper(L.Culture);
        SpacedText st = TextFx.Get(txt, Fonts.Disp, FontStyle.Regular, 15f, 1.6f);
        TextFx.Draw(g, st, B.X + 52, cy,
            Gfx.Lerp(Color.FromArgb(222, 210, 210), Color.White, t),
            Gfx.Lerp(Color.FromArgb(178, 160, 162), Color.FromArgb(255, 200, 200), t),
            Color.FromArgb(Gfx.C255(90 * t), 230, 30, 40), 2.5f, 0.6f);
        if (t > 0.01f)
        { //small chevron
            using (var pen = new Pen(Color.FromArgb(Gfx.C255(220 * t), 255, 138, 138), 1.6f))
            {
                // The chevron slides in with hover: at t = 1 it sits 16 px from the right edge,
                // and at t = 0.5 it sits 19 px from it.
                float x = B.Right - 16 + (1f - t) * -6f;
                g.DrawLines(pen, new[] { new PointF(x - 3, cy - 5), new PointF(x + 2, cy), new PointF(x - 3, cy + 5) });
            }
        }
    }
}

/// <summary>Big red action button (PLAY / secondary). Chamfered bevel shapes.</summary>
class RedButton : Widget
{
    public bool Primary = true;
    public string TextKey;
    public bool Pulse;
    public float FontPx = 20f;
    public bool Chevron;
    public int Icon = -1;      // -1 none

    public override void Paint(Graphics g, Scene s)
    {
        RectangleF r = B;
        // Shifts a copy of the bounds, so B itself never moves when pressed.
        if (Down && Enabled) r.Offset(0, 1);   //pressed-in feel
        string text = L.Get(TextKey);
        if (Primary) //always uppercase, whatever the translation file holds
            PaintPrimary(g, s, r, text.ToUpper(L.Culture));
        else PaintSecondary(g, r, text);
    }
    void PaintPrimary(Graphics g, Scene s, RectangleF r, string text)
    {
        float t = HoverT;
        // The corner cut is 22% of the height, capped at 10 px; a 40 px button gets 8.8 px.
        float ch = Math.Min(10f, r.Height * 0.22f);
        using (GraphicsPath p = Gfx.Chamfer(r, ch))
        {
            if (Enabled)
            {
                // Oscillates between 0 and 1 at 3.2 rad/s, a period of about 1.96 s.
                float pulse = Pulse ? (float)(0.5 + 0.5 * Math.Sin(s.Time * 3.2)) : 0f;
                // Pulsing buttons get a glow of 0.30–1.10 from the pulse plus hover; others range
                // from 0.15 to 0.70 with hover alone. Both are then scaled by 0.13.
                float gl = Pulse ? 0.30f + 0.5f * pulse + 0.3f * t : 0.15f + 0.55f * t;
                Gfx.Glow(g, p, Color.FromArgb(235, 30, 42), 18f, 7, gl * 0.13f);

                Color top = Gfx.Lerp(Color.FromArgb(214, 36, 44), Color.FromArgb(244, 70, 72), t);
                Color mid = Gfx.Lerp(Color.FromArgb(158, 16, 24), Color.FromArgb(182, 22, 30), t);
                Color bot = Color.FromArgb(86, 7, 13);
                using (var b = new LinearGradientBrush(Gfx.Inflate(r, 0, 1), top, bot, 90f))
                {
                    // Three stops put the mid red at 55% of the height instead of an even
                    // two-colour blend.
                    var cb = new ColorBlend(3);
                    cb.Colors = new[] { top, mid, bot };
                    cb.Positions = new[] { 0f, 0.55f, 1f };
                    b.InterpolationColors = cb;
                    g.FillPath(b, p);
                }
                //glossy highlight band top
                GraphicsState gs = g.Save();
                // Clipping to the chamfered path keeps the highlight band and glint inside the
                // shape. The Restore below must pair with this Save.
                g.SetClip(p, CombineMode.Intersect);
                RectangleF band = new RectangleF(r.X, r.Y, r.Width, r.Height * 0.46f);
                using (var b = new LinearGradientBrush(Gfx.Inflate(band, 0, 1),
                    Color.FromArgb(Gfx.C255(70 + 30 * t), 255, 255, 255), Color.FromArgb(6, 255, 255, 255), 90f))
                    g.FillRectangle(b, band);
                //slow diagonal glint sweep
                float ph = (float)((s.Time % 3.4) / 3.4);
                // The glint sweeps from 60 px left of the button to 60 px past its right edge over
                // one 3.4 s cycle. With width 200 and phase 0.5, gx = r.X + 100.
                float gx = r.X - 60 + (r.Width + 120) * ph;
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(new[] { new PointF(gx, r.Y), new PointF(gx + 22, r.Y), new PointF(gx + 2, r.Bottom), new PointF(gx - 20, r.Bottom) });
                    using (var b = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) g.FillPath(b, path);
                }
                g.Restore(gs);

                //golden frame + inner black rule
                using (var b = new LinearGradientBrush(Gfx.Inflate(r, 0, 1),
                    Color.FromArgb(244, 214, 140), Color.FromArgb(128, 88, 32), 90f))
                using (var pen = new Pen(b, 1.6f)) g.DrawPath(pen, p);
                // The inner dark rule is inset 3 px with a corner cut 2 px smaller, but never
                // under 2 px.
                using (var pen = new Pen(Color.FromArgb(110, 70, 0, 0), 1f))
                using (var p2 = Gfx.Chamfer(Gfx.Inflate(r, -3, -3), Math.Max(2f, ch - 2)))
                    g.DrawPath(pen, p2);
            }
            else
            {
                // The disabled look is a flat grey fill with no glow, highlight, glint or gold
                // frame.
                using (var b = new LinearGradientBrush(Gfx.Inflate(r, 0, 1),
                    Color.FromArgb(74, 66, 68), Color.FromArgb(34, 29, 31), 90f)) g.FillPath(b, p);
                using (var pen = new Pen(Color.FromArgb(104, 96, 97), 1.4f)) g.DrawPath(pen, p);
            }
        }
        //text: clamp width so long labels never overflow
        float maxW = r.Width - (Chevron ? 40 : 22);
        // Shrinks the font 1 px at a time, down to 14 px, until the label fits. After the first
        // shrink the letter spacing drops from 2 to 1.5.
        float fsz = FontPx;
        SpacedText st = TextFx.Get(text, Fonts.Disp, FontStyle.Bold, fsz, 2f);
        while (st.Width > maxW && fsz > 14f)
        {
            fsz -= 1f;
            st = TextFx.Get(text, Fonts.Disp, FontStyle.Bold, fsz, 1.5f);
        }
        Color tc = Enabled ? Color.White : Color.FromArgb(160, 152, 152);
        Color sc = Enabled ? Color.FromArgb(255, 206, 206) : Color.FromArgb(122, 114, 115);
        Color shadowc = Enabled ? Color.FromArgb(120, 90, 0, 0) : Color.Transparent;
        float cy = r.Y + r.Height / 2f;
        // Wrapping happens only if the label is still too wide at the smallest size and has a
        // space after its first character. Otherwise it is drawn on one line at the reduced size.
        if (st.Width > maxW && text.IndexOf(' ') > 0)
        {
            //two-line wrap: split at the first space
            int sp = text.IndexOf(' ');
            // Only the first space splits the label; every later word stays on the second line.
            string l1 = text.Substring(0, sp), l2 = text.Substring(sp + 1);
            // Wrapped lines start at 80% of FontPx, capped at 17 (FontPx 20 gives 16). They shrink
            // to a floor of 10 px with spacing 1.
            float fsz2 = Math.Min(FontPx * 0.8f, 17f);
            SpacedText s1 = TextFx.Get(l1, Fonts.Disp, FontStyle.Bold, fsz2, 1.5f);
            SpacedText s2 = TextFx.Get(l2, Fonts.Disp, FontStyle.Bold, fsz2, 1.5f);
            while (Math.Max(s1.Width, s2.Width) > maxW && fsz2 > 10f)
            {
                fsz2 -= 1f;
                s1 = TextFx.Get(l1, Fonts.Disp, FontStyle.Bold, fsz2, 1f);
                s2 = TextFx.Get(l2, Fonts.Disp, FontStyle.Bold, fsz2, 1f);
            }
            // The two lines are centred at cy ± 0.62 × size; at 16 px that is about ±9.9 px.
            float lh = fsz2 * 0.62f;
            // The block width reserves 16 px for the chevron. Each line is centred within the
            // block minus that space, and the chevron sits 9 px inside the block's right end.
            float bw = Math.Max(s1.Width, s2.Width) + (Chevron ? 16 : 0);
            float x = r.X + (r.Width - bw) / 2f;
            TextFx.Draw(g, s1, x + (bw - (Chevron ? 16 : 0) - s1.Width) / 2f, cy - lh, tc, sc, shadowc, 2f, Enabled ? 0.55f : 0);
            TextFx.Draw(g, s2, x + (bw - (Chevron ? 16 : 0) - s2.Width) / 2f, cy + lh, tc, sc, shadowc, 2f, Enabled ? 0.55f : 0);
            if (Chevron) DrawChevron(g, x + bw - 9, cy, tc);
        }
        else
        {
            // A single line reserves 20 px for the chevron, which is drawn 11 px past the end of
            // the text.
            float tw = st.Width + (Chevron ? 20 : 0);
            float x = r.X + (r.Width - tw) / 2f;
            TextFx.Draw(g, st, x, cy, tc, sc, shadowc, 2f, Enabled ? 0.55f : 0);
            if (Chevron) DrawChevron(g, x + st.Width + 11, cy, tc);
        }
    }
    void DrawChevron(Graphics g, float x, float cy, Color c)
    {
        using (var shadow = new Pen(Color.FromArgb(110, 60, 0, 0), 3.6f))
        {
            shadow.LineJoin = LineJoin.Round;
            shadow.StartCap = shadow.EndCap = LineCap.Round;
            g.DrawLines(shadow, new[] { new PointF(x - 3, cy - 6 + 1), new PointF(x + 3, cy + 1), new PointF(x - 3, cy + 6 + 1) });
        }
        using (var pen = new Pen(c, 2.4f))
        {
            pen.LineJoin = LineJoin.Round;
            pen.StartCap = pen.EndCap = LineCap.Round;
            g.DrawLines(pen, new[] { new PointF(x - 3, cy - 6), new PointF(x + 3, cy), new PointF(x - 3, cy + 6) });
        }
    }
    void PaintSecondary(Graphics g, RectangleF r, string text)
    {
        // A disabled secondary button ignores hover altogether.
        float t = Enabled ? HoverT : 0;
        using (GraphicsPath p = Gfx.Round(r, 4))
        {
            if (t > 0.01f) Gfx.Glow(g, p, Palette.Red, 8f, 4, 0.09f * t);
            using (var b = new LinearGradientBrush(Gfx.Inflate(r, 0, 1),
                Gfx.Lerp(Color.FromArgb(40, 18, 21), Color.FromArgb(70, 20, 26), t), Color.FromArgb(20, 9, 11), 90f))
                g.FillPath(b, p);
            Color border = Enabled ? Gfx.Lerp(Color.FromArgb(118, 22, 28), Palette.Red, t) : Color.FromArgb(70, 56, 58);
            using (var pen = new Pen(border, 1.2f)) g.DrawPath(pen, p);
        }
        Color tc = Enabled ? Gfx.Lerp(Color.FromArgb(222, 212, 212), Color.White, t) : Color.FromArgb(120, 110, 112);
        float tw = Gfx.TextW(g, text, Fonts.Semi12);
        // An icon adds 22 px, and the icon and text are centred together as one group.
        float iw = Icon >= 0 ? 22 : 0;
        float x0 = r.X + (r.Width - tw - iw) / 2f;
        float cy = r.Y + r.Height / 2f;
        if (Icon >= 0)
            Icons.Draw(g, Icon, x0 + 8, cy, 16f,
                Enabled ? Gfx.Lerp(Color.FromArgb(220, 90, 96), Palette.Pink, t) : tc);
        Gfx.Text(g, text, Fonts.Semi12, tc, x0 + iw, cy, 0, 0.5f);
    }
}

class CheckBox : Widget
{
    public string Key;
    public bool Checked;

    /// <summary>
    /// Clicking toggles Checked only through this default handler; assigning another OnClick
    /// removes the toggle.
    /// </summary>
    public CheckBox() { OnClick = delegate { Checked = !Checked; }; }
    public override void Paint(Graphics g, Scene s)
    {
        float t = HoverT;
        // The box is a fixed 16 × 16 square, vertically centred in B.
        RectangleF box = new RectangleF(B.X + 0.5f, B.Y + (B.Height - 16f) / 2f, 16f, 16f);
        using (GraphicsPath p = Gfx.Round(box, 3))
        {
            if (t > 0.01f) Gfx.Glow(g, p, Palette.Red, 6f, 3, 0.10f * t);
            using (var b = new SolidBrush(Color.FromArgb(24, 10, 12))) g.FillPath(b, p);
            using (var pen = new Pen(Gfx.Lerp(Color.FromArgb(132, 34, 40), Palette.Red, t), 1.2f)) g.DrawPath(pen, p);
        }
        if (Checked)
        {
            // The checked fill is inset 2.5 px per side, leaving an 11 px square.
            RectangleF inner = Gfx.Inflate(box, -2.5f, -2.5f);
            using (GraphicsPath p = Gfx.Round(inner, 2))
            using (var b = new LinearGradientBrush(Gfx.Inflate(inner, 0, 1),
                Color.FromArgb(236, 46, 54), Color.FromArgb(130, 12, 20), 90f)) g.FillPath(b, p);
            using (var pen = new Pen(Color.White, 1.8f))
            {
                pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                float cx = box.X + 8f, cy = box.Y + 8f;
                g.DrawLines(pen, new[] { new PointF(cx - 3.6f, cy + 0.2f), new PointF(cx - 1f, cy + 2.8f), new PointF(cx + 3.8f, cy - 2.8f) });
            }
        }
        // The label starts 10 px to the right of the box.
        Gfx.Text(g, L.Get(Key), Fonts.Ui12, Gfx.Lerp(Color.FromArgb(214, 204, 204), Color.White, t),
            box.Right + 10, B.Y + B.Height / 2f, 0, 0.5f);
    }
}

/// <summary>Custom dropdown: the system ComboBox paints in the washed-out Windows
/// style, which looks pasted-on inside a hand-drawn launcher.</summary>
class Dropdown : Widget
{
    const float ItemH = 28f;
    /// <summary>
    /// Called again on every use, so the list may change between frames. Selected and HoverItem are
    /// indexes into whatever it returns at that moment.
    /// </summary>
    public Func<string[]> Items;
    public int Selected;
    public bool OpenUp, IsOpen;
    public int HoverItem = -1;
    public int Icon = -1;           // small glyph before the value
    public Action<int> Changed;

    /// <summary>
    /// The height is 28 px per item plus 3 px padding top and bottom, so 3 items give 90 px. The
    /// popup opens 4 px above or below the box.
    /// </summary>
    public RectangleF PopupRect()
    {
        int n = Items().Length;
        float h = n * ItemH + 6;
        return OpenUp
            ? new RectangleF(B.X, B.Y - h - 4, B.Width, h)
            : new RectangleF(B.X, B.Bottom + 4, B.Width, h);
    }
    public int ItemAt(Point p)
    {
        RectangleF r = PopupRect();
        if (!r.Contains(p.X, p.Y)) return -1;
        // Subtracts the top padding before dividing. With the pointer 40 px below the popup top, i
        // = floor(37 / 28) = 1. A point in the top padding floors to −1, and one in the bottom
        // padding gives n; both are rejected below.
        int i = (int)Math.Floor((p.Y - r.Y - 3) / ItemH);
        int n = Items().Length;
        return i < 0 || i >= n ? -1 : i;
    }
    /// <summary>
    /// Negative indexes are ignored, so an ItemAt miss can be passed straight in. Changed fires
    /// only when the index actually differs.
    /// </summary>
    public void Select(int i)
    {
        if (i < 0) return;
        bool changed = i != Selected;
        Selected = i;
        if (changed && Changed != null) Changed(i);
    }

    public override void Paint(Graphics g, Scene s)
    {
        // An open dropdown is drawn at full hover, whatever the pointer does.
        float t = Math.Max(HoverT, IsOpen ? 1f : 0f);
        using (GraphicsPath p = Gfx.Round(B, 4))
        {
            if (t > 0.01f) Gfx.Glow(g, p, Palette.Red, 8f, 4, 0.08f * t);
            using (var b = new LinearGradientBrush(Gfx.Inflate(B, 0, 1),
                Color.FromArgb(30, 13, 16), Color.FromArgb(15, 7, 8), 90f)) g.FillPath(b, p);
            using (var pen = new Pen(Gfx.Lerp(Color.FromArgb(118, 22, 28), Palette.Red, t), 1.2f)) g.DrawPath(pen, p);
        }
        string[] items = Items();
        float cy = B.Y + B.Height / 2f;
        float tx = B.X + 10;
        if (Icon >= 0)
        {
            Icons.Draw(g, Icon, B.X + 16, cy, 15f, Gfx.Lerp(Color.FromArgb(206, 80, 86), Palette.Pink, t));
            tx = B.X + 29;
        }
        // An out-of-range Selected shows an empty value instead of throwing.
        string txt = Selected >= 0 && Selected < items.Length ? items[Selected] : "";
        // The text is shortened to end 24 px short of the right edge, clear of the arrow.
        txt = Gfx.Ellipsize(g, txt, Fonts.Ui12, B.Right - 24 - tx, false);
        Gfx.Text(g, txt, Fonts.Ui12, Gfx.Lerp(Color.FromArgb(226, 216, 216), Color.White, t), tx, cy, 0, 0.5f);
        float ax = B.Right - 13, ay = cy;
        using (var pen = new Pen(Gfx.Lerp(Color.FromArgb(200, 120, 124), Palette.Pink, t), 1.5f))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            // The arrow points toward where the popup opens while closed and flips once open.
            // Opening downward, it shows "v" closed and "^" open.
            bool flip = OpenUp != IsOpen;
            if (flip) g.DrawLines(pen, new[] { new PointF(ax - 4, ay + 2), new PointF(ax, ay - 2), new PointF(ax + 4, ay + 2) });
            else g.DrawLines(pen, new[] { new PointF(ax - 4, ay - 2), new PointF(ax, ay + 2), new PointF(ax + 4, ay - 2) });
        }
    }
    /// <summary>
    /// Draws a dark halo 3 px larger than the list first, then the near-opaque panel and its rows,
    /// each positioned on the same 28 px grid ItemAt uses.
    /// </summary>
    public void PaintPopup(Graphics g, Scene s)
    {
        RectangleF r = PopupRect();
        string[] items = Items();
        using (GraphicsPath p = Gfx.Round(Gfx.Inflate(r, 3, 3), 6))
        using (var b = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) g.FillPath(b, p);
        using (GraphicsPath p = Gfx.Round(r, 4))
        {
            using (var b = new SolidBrush(Color.FromArgb(250, 17, 8, 10))) g.FillPath(b, p);
            using (var pen = new Pen(Palette.Deep, 1.2f)) g.DrawPath(pen, p);
        }
        for (int i = 0; i < items.Length; i++)
        {
            RectangleF ir = new RectangleF(r.X + 3, r.Y + 3 + i * ItemH, r.Width - 6, ItemH);
            if (i == HoverItem)
                using (GraphicsPath p = Gfx.Round(ir, 3))
                using (var b = new LinearGradientBrush(Gfx.Inflate(ir, 1, 0),
                    Color.FromArgb(170, 190, 22, 32), Color.FromArgb(60, 120, 10, 20), 0f)) g.FillPath(b, p);
            bool chosen = i == Selected;
            // The selected row stays pink even when hovered; other hovered rows turn white.
            Color c = chosen ? Palette.Pink : (i == HoverItem ? Color.White : Color.FromArgb(214, 204, 204));
            Gfx.Text(g, Gfx.Ellipsize(g, items[i], Fonts.Ui12, ir.Width - 30, false), Fonts.Ui12, c,
                ir.X + 9, ir.Y + ir.Height / 2f, 0, 0.4f);
            // A small diamond marks the selected row, inside the 30 px the text leaves free.
            if (chosen) Gfx.Diamond(g, ir.Right - 12, ir.Y + ir.Height / 2f, 3.2f, Palette.Red, Palette.Pink);
        }
    }
}
#endregion
}
