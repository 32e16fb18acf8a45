using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace IxnoFen.Tests
{
    public class GfxTests
    {
        // The render test (job 15) draws the installer, the intro and the main screen with the
        // settings open through Scene, the way the window does (jobs 1, 2, 3 and 7).
        [Fact]
        public void RenderTestDrawsEveryScreenOverTheArt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixnofen-gfx-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Equal(0, RenderTest.Run(dir, false));
                Assert.Equal(19, Directory.GetFiles(dir, "*.png").Length);
                using (var intro = new Bitmap(Path.Combine(dir, "03_intro_connecting_spn.png")))
                using (var ins = new Bitmap(Path.Combine(dir, "04_installer_por.png")))
                using (var main = new Bitmap(Path.Combine(dir, "08_main_downloading_eng.png")))
                using (var ready = new Bitmap(Path.Combine(dir, "09_main_ready_por.png")))
                using (var set = new Bitmap(Path.Combine(dir, "13_settings_por.png")))
                {
                    // The installer panel covers the art where the intro shows it.
                    Assert.True(Diff(intro, ins, Rectangle.FromLTRB(220, 480, 830, 640)) > 20);
                    Assert.True(Red(ins.GetPixel(668, 588)));                  // Install button
                    Assert.True(Red(ready.GetPixel(897, 625)));                // PLAY button
                    Assert.True(Bright(main, Rectangle.FromLTRB(273, 598, 430, 614)) > 30); // status text
                    Assert.True(Bright(set, Rectangle.FromLTRB(330, 186, 520, 200)) > 20);  // a settings label
                    Assert.True(Red(set.GetPixel(630, 465)));                  // Save button
                }
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        // Bar texts, dropdown values and the bottom status are cut to their room; a longer result
        // would run over the counter or out of the box.
        [Fact]
        public void EllipsizeNeverReturnsTextWiderThanItsRoom()
        {
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                const string s = @"Data\Local\Por\NpcName(Por).txt downloading";
                float full = Gfx.TextW(g, s, Fonts.Ui11);
                Assert.Same(s, Gfx.Ellipsize(g, s, Fonts.Ui11, full + 1, false));
                foreach (float w in new[] { full * 0.8f, full / 3, 12f, 2f })
                {
                    string back = Gfx.Ellipsize(g, s, Fonts.Ui11, w, false), front = Gfx.Ellipsize(g, s, Fonts.Ui11, w, true);
                    Assert.True(Gfx.TextW(g, back, Fonts.Ui11) <= w && Gfx.TextW(g, front, Fonts.Ui11) <= w);
                    if (w > 20)
                    {
                        Assert.StartsWith("Data", back); Assert.EndsWith("…", back);
                        Assert.StartsWith("…", front); Assert.EndsWith("ing", front);
                    }
                }
            }
        }

        // The install path boxes keep the drive and the game folder when a path is too long.
        [Fact]
        public void EllipsizePathKeepsRootAndLastFolder()
        {
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                const string p = @"C:\Program Files (x86)\Some Long Publisher Name\Games\IxnoFen";
                float room = Gfx.TextW(g, @"C:\…\Games\IxnoFen", Fonts.Ui12) + 1;
                Assert.Equal(@"C:\…\Games\IxnoFen", Gfx.EllipsizePath(g, p, Fonts.Ui12, room));
                Assert.Equal(@"C:\…\IxnoFen", Gfx.EllipsizePath(g, p + @"\", Fonts.Ui12, room - 20));
                string tiny = Gfx.EllipsizePath(g, p, Fonts.Ui12, 30);
                Assert.True(Gfx.TextW(g, tiny, Fonts.Ui12) <= 30);
                Assert.StartsWith("…", tiny);
            }
        }

        private static bool Red(Color c) { return c.R > 110 && c.R > 2 * c.G && c.R > 2 * c.B; }

        private static int Bright(Bitmap b, Rectangle r)
        {
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    if (b.GetPixel(x, y).GetBrightness() > 0.55f) n++;
            return n;
        }

        private static double Diff(Bitmap a, Bitmap b, Rectangle r)
        {
            double sum = 0;
            for (int y = r.Top; y < r.Bottom; y += 2)
                for (int x = r.Left; x < r.Right; x += 2)
                {
                    Color p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                    sum += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
                }
            return sum / (r.Width / 2 * (r.Height / 2));
        }
    }
}
