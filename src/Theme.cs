/*
 * Provides shared colours, fonts and a letter-spaced text renderer for custom-drawn UI. Fonts
 * resolves each family once, when the type initializes, preferring the first name if it is
 * installed. TextFx.Get builds a glyph-by-glyph GraphicsPath with extra spacing, measuring it on a
 * shared 1x1 bitmap, and caches the result. TextFx.Draw then paints a cached SpacedText centred on
 * its cap height, with an optional shadow, glow and vertical gradient.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace IxnoFen
{
    internal static class Palette
    {
        public static readonly Color Bg = Color.FromArgb(11, 6, 7);      // deep background
        public static readonly Color Deep = Color.FromArgb(139, 13, 20);     // dark red
        public static readonly Color Red = Color.FromArgb(224, 34, 43);     // bright accent
        public static readonly Color Pink = Color.FromArgb(255, 138, 138);    // warm glow
        public static readonly Color Silver = Color.FromArgb(230, 222, 222);    // text
        public static readonly Color Dim = Color.FromArgb(170, 150, 152);    // subdued text
        public static readonly Color Label = Color.FromArgb(196, 146, 148);    // field labels
    }

    internal static class Fonts
    {
        /// <summary>
        /// Sizes are in pixels rather than points.
        /// </summary>
        private static Font Mk(string fam, float px, FontStyle st) { return new Font(fam, px, st, GraphicsUnit.Pixel); }
        /// <summary>
        /// Returns a if an installed family has that name, ignoring case; otherwise it returns b,
        /// which is not checked itself.
        /// </summary>
        private static string Pick(string a, string b)
        {
            try
            {
                using (InstalledFontCollection c = new InstalledFontCollection())
                {
                    foreach (System.Drawing.FontFamily f in c.Families)
                        if (string.Equals(f.Name, a, StringComparison.OrdinalIgnoreCase)) return a;
                }
            }
            catch { }
            return b;
        }
        public static readonly string Disp = Pick("Palatino Linotype", "Georgia");
        public static readonly string UiFamily = Pick("Segoe UI", "Tahoma");
        /// <summary>
        /// The semibold weight is looked up as its own family name and falls back to the regular
        /// family.
        /// </summary>
        public static readonly string UiSemi = Pick("Segoe UI Semibold", "Segoe UI");
        public static readonly Font Ui10 = Mk(UiFamily, 10.5f, FontStyle.Regular);
        public static readonly Font Ui11 = Mk(UiFamily, 11.5f, FontStyle.Regular);
        public static readonly Font Ui12 = Mk(UiFamily, 12.5f, FontStyle.Regular);
        public static readonly Font Semi10 = Mk(UiSemi, 10.5f, FontStyle.Regular);
        public static readonly Font Semi12 = Mk(UiSemi, 12.5f, FontStyle.Regular);
        public static readonly Font Semi13 = Mk(UiSemi, 13.5f, FontStyle.Regular);
        public static readonly Font UiBold15 = Mk(UiFamily, 15f, FontStyle.Bold);
        public static readonly Font Disp15 = Mk(Disp, 15.5f, FontStyle.Regular);
    }

    // Text laid out glyph by glyph with extra letter spacing.
    internal class SpacedText
    {
        /// <summary>
        /// Glyph outlines in pixels, with x starting at 0 at the left.
        /// </summary>
        public GraphicsPath Path;
        /// <summary>
        /// Total advance, including the spacing between glyphs but none after the last one.
        /// </summary>
        public float Width;
        /// <summary>
        /// Top and bottom of a capital H, used to centre text on cap height instead of the line
        /// box.
        /// </summary>
        public float CapTop, CapBottom;
        public float CapMid { get { return (CapTop + CapBottom) * 0.5f; } }
    }

    internal static class TextFx
    {
        /// <summary>
        /// The bitmap exists only to give MeasureString a Graphics; both live for the whole
        /// process.
        /// </summary>
        private static readonly Bitmap mb = new Bitmap(1, 1);
        private static readonly Graphics mg = Graphics.FromImage(mb);
        private static readonly Dictionary<string, SpacedText> cache = new Dictionary<string, SpacedText>();

        // MeasureTrailingSpaces: AddString/MeasureString otherwise drop trailing blanks.
        private static StringFormat MakeFormat()
        {
            // The typographic clone drops the padding that the default format adds around measured
            // text.
            StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return f;
        }
        private static readonly StringFormat sf = MakeFormat();
        public static StringFormat Typo { get { return sf; } }

        public static SpacedText Get(string text, string family, FontStyle style, float px, float spacing)
        {
            // px and spacing are rounded to one decimal in the key, so 12.52 and 12.54 share an
            // entry.
            string key = family + "|" + (int)style + "|" + px.ToString("0.0") + "|" + spacing.ToString("0.0") + "|" + text;
            SpacedText st;
            if (cache.TryGetValue(key, out st)) return st;
            // Past 400 entries, every cached path is disposed and the cache is emptied, instead of
            // evicting single entries.
            if (cache.Count > 400)
            {
                // drop the whole cache
                foreach (SpacedText o in cache.Values) o.Path.Dispose();
                cache.Clear();
            }
            st = new SpacedText();
            st.Path = new GraphicsPath();
            using (Font f = new Font(family, px, style, GraphicsUnit.Pixel))
            {
                float x = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    string ch = text[i].ToString();
                    float cw;
                    // A space only advances by 0.3 times px. With px 15 and spacing 2, "A B" is wA
                    // + 2 + 4.5 + 2 + wB wide.
                    if (ch == " ")
                        cw = px * 0.3f; // blank cell only needs to advance
                    else
                    {
                        // Each character is measured and added on its own, so pair kerning is lost
                        // and only spacing sets the gap.
                        cw = mg.MeasureString(ch, f, PointF.Empty, sf).Width;
                        st.Path.AddString(ch, f.FontFamily, (int)style, px, new PointF(x, 0), sf);
                    }
                    x += cw + (i < text.Length - 1 ? spacing : 0);
                }
                st.Width = x;
                using (GraphicsPath cap = new GraphicsPath())
                {
                    cap.AddString("H", f.FontFamily, (int)style, px, new PointF(0, 0), sf);
                    RectangleF b = cap.GetBounds();
                    st.CapTop = b.Top;
                    st.CapBottom = b.Bottom;
                }
            }
            cache[key] = st;
            return st;
        }

        // Paint at (x, cy) = cap-height middle line.
        public static void Draw(Graphics g, SpacedText st, float x, float cy,
            Color top, Color bottom, Color glow, float glowW, float shadowA)
        {
            // Places the cap middle at cy: a cap from 3 to 14 has its middle at 8.5, so for cy 20
            // the text is drawn at ty 11.5.
            float ty = cy - st.CapMid;
            GraphicsState sv = g.Save();
            g.TranslateTransform(x, ty);
            // The shadow is filled 1.5 pixels lower, before the glow and fill, so it sits behind
            // them.
            if (shadowA > 0)
            {
                g.TranslateTransform(0, 1.5f);
                using (SolidBrush b = new SolidBrush(Gfx.A(Color.Black, shadowA)))
                    g.FillPath(b, st.Path);
                g.TranslateTransform(0, -1.5f);
            }
            if (glow.A > 0 && glowW > 0)
            {
                // Draws three strokes, widest first: widths of 2, 1.33 and 0.67 times glowW, with
                // alpha A/4, A/3 and A/2.
                for (int lw = 3; lw >= 1; lw--)
                    using (Pen pen = new Pen(Color.FromArgb(Math.Min(255, glow.A / (lw + 1)), glow), glowW * lw / 1.5f))
                    {
                        pen.LineJoin = LineJoin.Round;
                        g.DrawPath(pen, st.Path);
                    }
            }
            // Spans the cap height plus 1 pixel on each side, with minimum sizes so the brush
            // never has zero extent. At 90 degrees the gradient runs top to bottom.
            RectangleF r = new RectangleF(0, st.CapTop - 1, Math.Max(1, st.Width), Math.Max(2, st.CapBottom - st.CapTop + 2));
            using (LinearGradientBrush br = new LinearGradientBrush(r, top, bottom, 90f))
            {
                // TileFlipXY mirrors the gradient beyond the rectangle, so ascenders and
                // descenders get reflected colours instead of a hard wrap.
                br.WrapMode = WrapMode.TileFlipXY;
                g.FillPath(br, st.Path);
            }
            // Undoes both translations, leaving the caller's transform unchanged.
            g.Restore(sv);
        }
    }
}
