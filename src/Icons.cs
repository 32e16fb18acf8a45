/*
 * Draws small outline icons with a GDI+ pen whose width grows with the size, so each shape scales
 * around a centre point. Draw picks the shape by number and strokes it in the given colour on the
 * caller's Graphics. DiscordPath builds a closed mark outline with two eye holes as a path for the
 * caller to fill.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace IxnoFen
{
    // Line icons drawn from code, so they stay sharp at any size and take any colour.
    internal static class Icons
    {
        /// <summary>
        /// Lets callers ask for the folder icon by name; the same value is the case label in Draw.
        /// </summary>
        public const int Folder = 5;

        /// <summary>
        /// 0 globe, 1 card, 2 trophy, 3 plus, 4 gear, 5 folder, 6 shield with a check. Any other
        /// number draws nothing.
        /// </summary>
        public static void Draw(Graphics g, int icon, float cx, float cy, float size, Color c)
        {
            // Every coordinate below is a multiple of r, so each shape stays inside a box size
            // wide centred on (cx, cy).
            float r = size / 2f;
            // The width is 8.5% of the size, but never below 1.2 so small icons stay visible: size
            // 24 gives 2.04, size 10 gives 0.85 and is raised to 1.2.
            using (var pen = new Pen(c, Math.Max(1.2f, size * 0.085f)))
            {
                // Round caps and joins keep line ends and corners soft at every width.
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                switch (icon)
                {
                    // Globe: an outer circle and a narrow meridian ellipse 0.84 r wide.
                    case 0:
                        g.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r);
                        g.DrawEllipse(pen, cx - r * 0.42f, cy - r, r * 0.84f, 2 * r);
                        g.DrawLine(pen, cx - r, cy, cx + r, cy);
                        // The latitude lines at 0.55 r reach 0.8 r each side, just inside the
                        // circle, whose edge at that height is about 0.835 r from the centre.
                        g.DrawLine(pen, cx - r * 0.8f, cy - r * 0.55f, cx + r * 0.8f, cy - r * 0.55f);
                        g.DrawLine(pen, cx - r * 0.8f, cy + r * 0.55f, cx + r * 0.8f, cy + r * 0.55f);
                        break;
                    case 1:
                        // A member card: a portrait circle on the left, two text lines on the right.
                        using (var p = Gfx.Round(new RectangleF(cx - r, cy - r * 0.7f, 2 * r, r * 1.4f), r * 0.22f)) g.DrawPath(pen, p);
                        // Portrait: a circle 0.5 r across whose left edge is at 0.65 r left of the
                        // centre.
                        g.DrawEllipse(pen, cx - r * 0.65f, cy - r * 0.3f, r * 0.5f, r * 0.5f);
                        g.DrawLine(pen, cx + r * 0.05f, cy - r * 0.15f, cx + r * 0.6f, cy - r * 0.15f);
                        g.DrawLine(pen, cx + r * 0.05f, cy + r * 0.25f, cx + r * 0.45f, cy + r * 0.25f);
                        break;
                    case 2:
                        // Cup, two handles, stem and base.
                        using (var p = new GraphicsPath())
                        {
                            // Rim of the cup at 0.85 r above the centre; the two curves below run
                            // down to the bowl's bottom at 0.2 r below it and back up.
                            p.AddLine(cx - r * 0.55f, cy - r * 0.85f, cx + r * 0.55f, cy - r * 0.85f);
                            p.AddBezier(cx + r * 0.55f, cy - r * 0.85f, cx + r * 0.55f, cy + r * 0.05f, cx + r * 0.3f, cy + r * 0.2f, cx, cy + r * 0.2f);
                            p.AddBezier(cx, cy + r * 0.2f, cx - r * 0.3f, cy + r * 0.2f, cx - r * 0.55f, cy + r * 0.05f, cx - r * 0.55f, cy - r * 0.85f);
                            g.DrawPath(pen, p);
                        }
                        // Left handle: GDI+ angles run clockwise from the x axis with y pointing
                        // down, so starting at 90 degrees and sweeping 180 draws the left half of
                        // the circle.
                        g.DrawArc(pen, cx - r * 0.95f, cy - r * 0.7f, r * 0.6f, r * 0.6f, 90, 180);
                        // Right handle: from 270 degrees, the top, round through the right side to
                        // the bottom.
                        g.DrawArc(pen, cx + r * 0.35f, cy - r * 0.7f, r * 0.6f, r * 0.6f, 270, 180);
                        // The stem joins the bowl's bottom to the short line at 0.6 r.
                        g.DrawLine(pen, cx, cy + r * 0.2f, cx, cy + r * 0.6f);
                        g.DrawLine(pen, cx - r * 0.45f, cy + r * 0.85f, cx + r * 0.45f, cy + r * 0.85f);
                        g.DrawLine(pen, cx - r * 0.25f, cy + r * 0.6f, cx + r * 0.25f, cy + r * 0.6f);
                        break;
                    case 3:
                        g.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r);
                        g.DrawLine(pen, cx - r * 0.45f, cy, cx + r * 0.45f, cy);
                        g.DrawLine(pen, cx, cy - r * 0.45f, cx, cy + r * 0.45f);
                        break;
                    case 4:
                        // Eight teeth: each 45 degree sector rises from 0.7 r to r and back, with slanted flanks.
                        var pts = new PointF[32];
                        // Four points per tooth times eight teeth gives 32.
                        for (int i = 0; i < 32; i++)
                        {
                            // i / 4 is integer division, giving the tooth; the offsets are -0.3,
                            // -0.1, 0.1 and 0.3 of a 45 degree sector. For i = 0 to 3 that is
                            // -13.5, -4.5, 4.5 and 13.5 degrees, and i = 4 starts the next tooth
                            // at 31.5.
                            double a = (i / 4 + (i % 4 - 1.5) * 0.2) * Math.PI / 4;
                            // The outer two points of each tooth sit on the 0.7 r root circle and
                            // the middle two on r, leaving a 9 degree flat top.
                            float rr = i % 4 == 0 || i % 4 == 3 ? r * 0.7f : r;
                            pts[i] = new PointF(cx + rr * (float)Math.Cos(a), cy + rr * (float)Math.Sin(a));
                        }
                        // DrawPolygon joins the last point back to the first, closing the final
                        // gap.
                        g.DrawPolygon(pen, pts);
                        g.DrawEllipse(pen, cx - r * 0.3f, cy - r * 0.3f, r * 0.6f, r * 0.6f);
                        break;
                    case Folder:
                        // Folder outline: the left part of the top rises to 0.75 r for the tab,
                        // then steps down to 0.5 r at the centre.
                        g.DrawPolygon(pen, new[] {
                            new PointF(cx - r, cy + r * 0.7f), new PointF(cx - r, cy - r * 0.75f), new PointF(cx - r * 0.25f, cy - r * 0.75f),
                            new PointF(cx, cy - r * 0.5f), new PointF(cx + r, cy - r * 0.5f), new PointF(cx + r, cy + r * 0.7f) });
                        g.DrawLine(pen, cx - r, cy - r * 0.2f, cx + r, cy - r * 0.2f);
                        break;
                    case 6:
                        using (var p = new GraphicsPath())
                        {
                            // Shield: a straight top edge from the top centre to the right
                            // shoulder, then curves down to the point at the bottom and back up to
                            // the left shoulder.
                            p.AddLine(cx, cy - r, cx + r * 0.8f, cy - r * 0.65f);
                            p.AddBezier(cx + r * 0.8f, cy - r * 0.65f, cx + r * 0.8f, cy + r * 0.2f, cx + r * 0.45f, cy + r * 0.7f, cx, cy + r);
                            p.AddBezier(cx, cy + r, cx - r * 0.45f, cy + r * 0.7f, cx - r * 0.8f, cy + r * 0.2f, cx - r * 0.8f, cy - r * 0.65f);
                            // Closing the figure adds the top edge on the left.
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        // The check runs down to its lowest point, then up and to the right.
                        g.DrawLines(pen, new[] { new PointF(cx - r * 0.35f, cy), new PointF(cx - r * 0.05f, cy + r * 0.3f), new PointF(cx + r * 0.4f, cy - r * 0.3f) });
                        break;
                }
            }
        }

        /// <summary>
        /// The Discord mark, top-left at (x, y), w wide and 0.77 w high. The eyes are inner figures,
        /// so the default alternate fill leaves them open.
        /// </summary>
        public static GraphicsPath DiscordPath(float x, float y, float w)
        {
            // k turns the 100-unit design box into pixels, so w = 50 gives k = 0.5.
            float k = w / 100f;
            // P maps a design point to the output rectangle.
            Func<float, float, PointF> P = (px, py) => new PointF(x + px * k, y + py * k);
            var p = new GraphicsPath();
            // Outline in a 100 x 77 box: ears at the top, a bulging side down to each foot, and a
            // shallow smile between the feet.
            p.AddBeziers(new[] {
                P(21, 7), P(27, 3), P(32, 1), P(37, 0),
                P(39, 3), P(40, 5), P(41, 6),
                P(47, 5), P(53, 5), P(59, 6),
                P(60, 5), P(61, 3), P(63, 0),
                P(68, 1), P(73, 3), P(79, 7),
                P(92, 25), P(100, 45), P(99, 65),
                P(93, 70), P(87, 74), P(80, 77),
                P(78, 74), P(76, 71), P(74, 68),
                P(60, 73), P(40, 73), P(26, 68),
                P(24, 71), P(22, 74), P(20, 77),
                P(13, 74), P(7, 70), P(1, 65),
                P(0, 45), P(8, 25), P(21, 7) });
            // The 37 points above are one start point plus 12 curves of three points each, and the
            // last point returns to the first.
            p.CloseFigure();
            // The eyes are 13 by 15 units and mirror each other: the left one ends at 40 and the
            // right one starts at 100 - 40 = 60.
            p.AddEllipse(x + 27 * k, y + 33 * k, 13 * k, 15 * k);
            p.AddEllipse(x + 60 * k, y + 33 * k, 13 * k, 15 * k);
            // Callers get a new path and dispose of it themselves.
            return p;
        }
    }
}
