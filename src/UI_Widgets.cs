/*
 * PathBox draws a dark rounded field with a folder icon and a path fetched through a callback on
 * each paint. While it is enabled, its border, icon and text are tinted by the hover amount.
 * HotArea's Paint is empty.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace IxnoFen
{
    // ---------------------------------------------------------------------
    // Rounded box that shows a folder path next to a folder icon.
    // ---------------------------------------------------------------------
    internal class PathBox : Widget
    {
        /// <summary>
        /// Invoked on every paint, so it must be assigned before the first paint or the call
        /// throws.
        /// </summary>
        public Func<string> Text;

        public override void Paint(Graphics g, Scene s)
        {
            float h = Enabled ? HoverT : 0f;
            using (GraphicsPath r = Gfx.Round(B, 4f))
            {
                using (var bg = new SolidBrush(Color.FromArgb(232, 7, 3, 4))) g.FillPath(bg, r);
                // The border blends by 0.85 × h, so at h = 1 it reaches 0.85, while the icon and
                // text use the full 1.
                using (var p = new Pen(Gfx.Lerp(Color.FromArgb(92, 30, 34), Palette.Red, h * 0.85f), 1.1f))
                    g.DrawPath(p, r);
            }
            using (var p = new Pen(Color.FromArgb(60, 0, 0, 0), 1f))
                g.DrawLine(p, B.X + 4, B.Y + 1.5f, B.Right - 4, B.Y + 1.5f);

            float cy = B.Y + B.Height / 2f;
            Icons.Draw(g, Icons.Folder, B.X + 16, cy, 15f,
                Gfx.Lerp(Color.FromArgb(200, 92, 98), Palette.Pink, h));

            // Width minus 40 covers the 30 px text offset plus 10 px on the right; a box 240 wide
            // leaves 200 px for the path.
            string txt = Gfx.EllipsizePath(g, Text(), Fonts.Ui12, B.Width - 40f);
            Gfx.Text(g, txt, Fonts.Ui12, Gfx.Lerp(Color.FromArgb(226, 216, 216), Color.White, h),
                B.X + 30, cy);
        }
    }

    // ---------------------------------------------------------------------
    // Invisible widget; it paints nothing.
    // ---------------------------------------------------------------------
    internal class HotArea : Widget
    {
        public override void Paint(Graphics g, Scene s) { }
    }
}
