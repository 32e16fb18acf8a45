/*
 * Prepares the window's art from one 1744x1160 image. Pix copies 32-bit ARGB pixels between
 * bitmaps and int arrays, paints over regions from their dark border colours (Inpaint), and
 * box-blurs float maps. BannerWave shifts the rows of a band sideways to make a wave.
 * ArtAssets.Load scales the embedded art, or a PNG found beside the executable, into Source. Build
 * then derives the intro and main backgrounds, the glow maps, the fill texture and the logo
 * sprite. X/Y stretch art coordinates to the 1050x700 window; MX/MY cover-fit them into Content
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace IxnoFen {
 internal static class Pix {
  /// <summary>
  /// Locking as Format32bppArgb makes GDI+ convert any source format. One block copy is used when
  /// rows are packed; otherwise each row is copied separately, because Stride may include padding.
  /// </summary>
  public static int[] Get(Bitmap b){
   Rectangle r = new Rectangle(0, 0, b.Width, b.Height);
   BitmapData d = b.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
   int[] buf = new int[b.Width * b.Height];
   try { if(d.Stride == b.Width * 4){ Marshal.Copy(d.Scan0, buf, 0, buf.Length); }
     else { for(int y = 0; y < b.Height; y++) Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), buf, y * b.Width, b.Width); } }
   finally { b.UnlockBits(d); }
   return buf;
  }
  public static void Put(Bitmap b, int[] buf){
   Rectangle r = new Rectangle(0, 0, b.Width, b.Height);
   // Locks in the bitmap's own format, so that format must use 4 bytes per pixel and buf must hold
   // Width*Height values.
   BitmapData d = b.LockBits(r, ImageLockMode.WriteOnly, b.PixelFormat);
   try { if(d.Stride == b.Width * 4){ Marshal.Copy(buf, 0, d.Scan0, buf.Length); }
     else { for(int y = 0; y < b.Height; y++) Marshal.Copy(buf, y * b.Width, new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), b.Width); } }
   finally { b.UnlockBits(d); }
  }
  /// <summary>
  /// Fills a caller-supplied buffer, so no new array is allocated; the same size and
  /// 4-bytes-per-pixel rules apply as in Put.
  /// </summary>
  public static void Read(Bitmap b, int[] buf){
   Rectangle r = new Rectangle(0, 0, b.Width, b.Height);
   BitmapData d = b.LockBits(r, ImageLockMode.ReadOnly, b.PixelFormat);
   try { if(d.Stride == b.Width * 4){ Marshal.Copy(d.Scan0, buf, 0, buf.Length); }
     else { for(int y = 0; y < b.Height; y++) Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), buf, y * b.Width, b.Width); } }
   finally { b.UnlockBits(d); }
  }
  public static Bitmap ToBitmap(int[] buf, int w, int h){
   Bitmap bm = new Bitmap(w, h, PixelFormat.Format32bppArgb); Put(bm, buf); return bm;
  }

  // ---------- inpaint: preenche a regiao interpolando na vertical as cores escuras das bordas, com ruido ----------
  public static void Inpaint(int[] buf, int w, int h, Rectangle r, int seed){
   int cw = r.Width;
   float[] ref_a = new float[cw * 3];
   float[] ref_b = new float[cw * 3];
   int i;
   for(i = 0; i < cw; i++){
    Sample(buf, w, h, r.Left + i, r.Top - 1, -1, ref_a, i);
    Sample(buf, w, h, r.Left + i, r.Bottom, +1, ref_b, i);
   }
   Random rnd = new Random(seed);
   for(int y = r.Top; y < r.Bottom; y++){
    // t is taken at row centres and then smoothed: with Height 4, row 0 gives t=0.125, which
    // becomes 0.043.
    float t = (y - r.Top + 0.5f) / r.Height;
    t = t * t * (3 - 2 * t);
    for(int x = 0; x < cw; x++){
     int px = r.Left + x;
     float tr = (float)(rnd.NextDouble() * 2 - 1) * 2.0f;
     float rr = ref_a[x * 3] * (1 - t) + ref_b[x * 3] * t + tr;
     float rg = ref_a[x * 3 + 1] * (1 - t) + ref_b[x * 3 + 1] * t + tr * 0.55f;
     float rb = ref_a[x * 3 + 2] * (1 - t) + ref_b[x * 3 + 2] * t + tr * 0.55f;
     float a = Math.Min(1.0f, Math.Min(x + 1, cw - x) / 10.0f);
     int cur = buf[y * w + px];
     float cr = (cur >> 16) & 0xFF, cg = (cur >> 8) & 0xFF, cb = cur & 0xFF;
     buf[y * w + px] = Rgb(cr + (rr - cr) * a, cg + (rg - cg) * a, cb + (rb - cb) * a);
    }
   }
  }
  /// <summary>
  /// Scans 4 rows moving away from the rectangle (dir) across 25 columns centred on x, skipping
  /// out-of-image pixels. It averages the pixels whose brightest channel is below 46. If none
  /// qualify, it uses the single darkest pixel. If no pixel is in bounds, it writes black.
  /// </summary>
  static void Sample(int[] buf, int w, int h, int x, int y, int dir, float[] o, int i){
   float sr = 0, sg = 0, sb = 0; int cnt = 0;
   float dr = 0, dg = 0, db = 0; int dv = 9999;
   for(int k = 0; k < 4; k++){
    int yy = y + dir * k;
    if(yy < 0 || yy >= h) continue;
    for(int dx = -12; dx <= 12; dx++){
     int xx = x + dx;
     if(xx < 0 || xx >= w) continue;
     int c = buf[yy * w + xx];
     int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
     int lum = Math.Max(r, Math.Max(g, b));
     if(lum < 46){ sr += r; sg += g; sb += b; cnt++; }
     if(lum < dv){ dv = lum; dr = r; dg = g; db = b; }
    }
   }
   if(cnt > 0){ o[i*3] = sr / cnt; o[i*3+1] = sg / cnt; o[i*3+2] = sb / cnt; }
   else { o[i*3] = dr; o[i*3+1] = dg; o[i*3+2] = db; }
  }
  /// <summary>
  /// Rounds to the nearest integer, clamps to 0..255 and sets alpha opaque: 254.6 gives 255 and -3
  /// gives 0.
  /// </summary>
  public static int Rgb(float r, float g, float b){
   int R = r < 0 ? 0 : (r > 255 ? 255 : (int)(r + .5f));
   int G = g < 0 ? 0 : (g > 255 ? 255 : (int)(g + .5f));
   int B = b < 0 ? 0 : (b > 255 ? 255 : (int)(b + .5f));
   return unchecked((int)0xFF000000) | (R << 16) | (G << 8) | B;
  }

  // ---------- box blur separavel (float) ----------
  static float[] BoxBlur(float[] src, int w, int h, int rad){
   float[] tmp = new float[src.Length], dst = new float[src.Length];
   for(int y = 0; y < h; y++){
    float acc = 0; int row = y * w;
    for(int x = -rad; x < w; x++){
     int add = x + rad, rem = x - rad - 1;
     if(add < w) acc += src[row + add];
     if(rem >= 0) acc -= src[row + rem];
     if(x >= 0) tmp[row + x] = acc / (rad * 2 + 1);
    }
   }
   for(int x = 0; x < w; x++){
    float acc = 0;
    for(int y = -rad; y < h; y++){
     int add = y + rad, rem = y - rad - 1;
     if(add < h) acc += tmp[add * w + x];
     if(rem >= 0) acc -= tmp[rem * w + x];
     if(y >= 0) dst[y * w + x] = acc / (rad * 2 + 1);
    }
   }
   return dst;
  }
  public static float[] Blur(float[] src, int w, int h, int rad, int passes){
   float[] cur = src;
   // With passes=0, the input array itself is returned.
   for(int p = 0; p < passes; p++) cur = BoxBlur(cur, w, h, rad);
   return cur;
  }
 }

 // Desloca cada scanline da faixa por um seno continuo.
 internal class BannerWave {
  /// <summary>
  /// Lambda is the number of rows per wave cycle; Amp is the peak shift in pixels, reached at the
  /// band's bottom.
  /// </summary>
  public float Amp = 3.6f, Lambda = 86.0f, Speed = 2.3f;
  public int Feather = 9, BottomFade = 14;
  public int L, T, R, B;
  public float ClothL, ClothR; // limites do pano (leve reforco de luz)
  public float Phase;
  /// <summary>
  /// Writes only rows T..B-1 and columns L..R-1 of dst. Skipped rows keep whatever dst already
  /// holds. The amplitude grows as rel^1.3 from zero at T: with Amp 3.6 and a 100-row band, row
  /// T+50 shifts by at most 3.6*0.406, about 1.46 px. The last BottomFade rows fade linearly to
  /// zero, so row B-1 is never moved.
  /// </summary>
  public void Apply(int[] src, int[] dst, int w, double t){
   int height = B - T;
   for(int y = T; y < B; y++){
    float rel = (float)(y - T) / height;
    float amp = Amp * (float)Math.Pow(rel, 1.3);
    int fromBottom = (B - 1) - y;
    if(fromBottom < BottomFade) amp *= (float)fromBottom / BottomFade;
    if(amp < 0.03f) continue;
    double ph = (y - T) * 2 * Math.PI / Lambda - t * Speed + Phase;
    // A second, slower sine that drifts with t is mixed in, so the motion does not repeat row for
    // row.
    float off = (float)(Math.Sin(ph) * 0.78 + Math.Sin(ph * 0.47 + t * 0.9 + Phase) * 0.34);
    float dx = amp * off;
    // tilt follows the wave's slope and becomes a brightness change of at most 12% inside the
    // cloth limits.
    float tilt = (float)Math.Cos(ph) * Math.Min(1f, amp / Amp) * 0.12f;
    int row = y * w;
    for(int x = L; x < R; x++){
     // The shift fades to zero over Feather px at L and R, so the band's sides stay attached: at
     // x=L only 1/9 of dx is applied.
     float edge = Math.Min(1f, (float)Math.Min(x - L + 1, R - x) / Feather);
     float sx = x - dx * edge;
     int x0 = (int)Math.Floor(sx); float fr = sx - x0;
     if(x0 < 0){ x0 = 0; fr = 0; }
     // Clamps sampling to the image; this needs w of at least 2.
     if(x0 >= w - 1){ x0 = w - 2; fr = 1; }
     int p1 = src[row + x0], p2 = src[row + x0 + 1];
     float r = ((p1 >> 16) & 0xFF) * (1 - fr) + ((p2 >> 16) & 0xFF) * fr;
     float g = ((p1 >> 8) & 0xFF) * (1 - fr) + ((p2 >> 8) & 0xFF) * fr;
     float b = (p1 & 0xFF) * (1 - fr) + (p2 & 0xFF) * fr;
     if(x >= ClothL && x <= ClothR){
      // The light change ramps in over 6 px from each cloth limit.
      float hi = Math.Min(1f, Math.Min(x - ClothL, ClothR - x) / 6f);
      float tint = 1.0f + tilt * hi;
      r *= tint; g *= tint; b *= tint;
     }
     dst[row + x] = Pix.Rgb(r, g, b);
    }
   }
  }
 }

 // ---------- ativos de arte ----------
 internal class ArtAssets {
  public const int W = 1050, H = 700, ArtW = 1744, ArtH = 1160;
  /// <summary>
  /// SX and SY are both close to 0.602; art coordinates stretch to the window with almost no
  /// distortion.
  /// </summary>
  public const float SX = (float)W / ArtW, SY = (float)H / ArtH;
  public Bitmap Source;
  public static readonly RectangleF Content = new RectangleF(250f, 0f, 800f, 588f);
  /// <summary>
  /// Cover-fit: MainS = max(800/1744, 588/1160), about 0.507, so the art fills Content's height and
  /// is about 884 px wide. MainOX centres it at about 208; the clamp keeps it between 166 and 250
  /// so Content is always covered. MainOY comes out as 0.
  /// </summary>
  public static readonly float MainS = Math.Max(Content.Width / ArtW, Content.Height / ArtH);
  public static readonly float MainOX = ClampF(Content.X + Content.Width / 2f - ArtW / 2f * MainS, Content.Right - ArtW * MainS, Content.X);
  public static readonly float MainOY = ClampF(Content.Y + (Content.Height - ArtH * MainS) / 2f, Content.Bottom - ArtH * MainS, Content.Y);
  public int[] IntroBg, MainBg;
  public Bitmap FillTex;
  public Bitmap LogoSprite;
  /// <summary>
  /// The index arrays hold positions in W-wide window buffers, paired one to one with glow
  /// strengths in 0..1.
  /// </summary>
  public int[] GlowIdx; public float[] GlowVal;         // intro
  public int[] MainGlowIdx; public float[] MainGlowVal; // central

  public static float X(float ax){ return ax * SX; }
  public static float Y(float ay){ return ay * SY; }
  public static RectangleF R(float x0, float y0, float x1, float y1){ return RectangleF.FromLTRB(X(x0), Y(y0), X(x1), Y(y1)); }
  /// <summary>
  /// Rounds outward, so the integer rectangle covers every partly touched pixel.
  /// </summary>
  public static Rectangle RI(float x0, float y0, float x1, float y1){ return Rectangle.FromLTRB((int)Math.Floor(X(x0)), (int)Math.Floor(Y(y0)), (int)Math.Ceiling(X(x1)), (int)Math.Ceiling(Y(y1))); }

  /// <summary>
  /// A hexagon with pointed ends at height cy; inset shrinks it, with only half the inset applied
  /// to the corners of the slanted ends.
  /// </summary>
  public static GraphicsPath ChannelPath(float inset){
   GraphicsPath p = new GraphicsPath();
   float cl = X(436f) + inset, cr = X(1305f) - inset, ct = Y(926f) + inset, cb = Y(968f) - inset, cy = Y(947f);
   float tl = X(447f) + inset * 0.5f, tr = X(1294f) - inset * 0.5f;
   p.AddPolygon(new PointF[]{ new PointF(cl, cy), new PointF(tl, ct), new PointF(tr, ct), new PointF(cr, cy), new PointF(tr, cb), new PointF(tl, cb) });
   return p;
  }

  /// <summary>
  /// The embedded resource is tried first, then ..\art\entrada.png relative to the executable's
  /// folder. Whatever its size, the image is redrawn into a 1744x1160 ARGB Source, which Build
  /// relies on.
  /// </summary>
  public static ArtAssets Load(){
   ArtAssets a = new ArtAssets();
   Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxnoFen.art.jpg");
   if(s == null){
    // Sem o recurso embutido, usa o PNG ao lado do executavel.
    string png = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), @"..\art\entrada.png");
    s = System.IO.File.OpenRead(png);
   }
   using(s)
    using(Image img = Image.FromStream(s))
     {
      a.Source = new Bitmap(ArtW, ArtH, PixelFormat.Format32bppArgb);
      using(Graphics sg = Graphics.FromImage(a.Source))
      {
       sg.InterpolationMode = InterpolationMode.HighQualityBicubic;
       sg.DrawImage(img, new Rectangle(0, 0, ArtW, ArtH));
      }
     }
   a.Build();
   return a;
  }

  // Deriva os fundos, os mapas de brilho e o sprite do logo a partir do ativo.
  void Build(){
   Bitmap art = new Bitmap(W, H, PixelFormat.Format32bppArgb);
   using(Graphics g = Graphics.FromImage(art))
    using(ImageAttributes wrapAttr = new ImageAttributes()){
     g.InterpolationMode = InterpolationMode.HighQualityBicubic;
     g.PixelOffsetMode = PixelOffsetMode.HighQuality;
     g.CompositingMode = CompositingMode.SourceCopy;
     // TileFlipXY mirrors pixels past the edges during bicubic sampling, so the scaled borders do
     // not fade.
     wrapAttr.SetWrapMode(WrapMode.TileFlipXY);
     g.DrawImage(Source, new Rectangle(0, 0, W, H), 0, 0, ArtW, ArtH, GraphicsUnit.Pixel, wrapAttr);
    }
   int[] buf = Pix.Get(art);
   // Cropped before any inpainting, so the texture keeps the original channel pixels.
   FillTex = art.Clone(RI(452f, 926f, 1040f, 969f), PixelFormat.Format32bppArgb);
   // Inpainting works on a copy, so the glow map below reads the untouched scaled art.
   int[] cbuf = (int[])buf.Clone();
   Pix.Inpaint(cbuf, W, H, RI(560f, 842f, 1185f, 884f), 11);
   Pix.Inpaint(cbuf, W, H, RI(420f, 998f, 1320f, 1045f), 12);
   using(Bitmap cb = Pix.ToBitmap(cbuf, W, H))
   {
    using(Graphics g = Graphics.FromImage(cb)){
     g.SmoothingMode = SmoothingMode.AntiAlias;
     // The channel is filled with a near-black gradient running top to bottom, then outlined in
     // translucent red half a pixel inside.
     using(GraphicsPath pf = ChannelPath(0f))
      using(LinearGradientBrush fb = new LinearGradientBrush(new RectangleF(0, Y(924f), 10f, Y(970f) - Y(924f)), Color.FromArgb(3, 1, 2), Color.FromArgb(11, 7, 7), 90f))
       g.FillPath(fb, pf);
     using(GraphicsPath pa = ChannelPath(0.5f))
      using(Pen pen = new Pen(Color.FromArgb(70, 120, 20, 24), 1f))
       g.DrawPath(pen, pa);
    }
    IntroBg = Pix.Get(cb);
   }
   BuildMain(art);

   BuildGlow(buf, RI(360f, 40f, 1385f, 820f), 9, out GlowIdx, out GlowVal);
   BuildLogoSprite();
   // BuildMain has already finished its downscale of art, so disposing it here is safe.
   art.Dispose();
  }

  // ---------- fundo central ----------
  public static float MX(float ax){ return MainOX + ax * MainS; }
  public static float MY(float ay){ return MainOY + ay * MainS; }
  public static Rectangle MRI(float x0, float y0, float x1, float y1){
   Rectangle r = Rectangle.FromLTRB((int)Math.Floor(MX(x0)), (int)Math.Floor(MY(y0)), (int)Math.Ceiling(MX(x1)), (int)Math.Ceiling(MY(y1)));
   // Clipping to a 1-px inset keeps Top-1 and Bottom inside the buffer, which Inpaint's border
   // sampling needs.
   return Rectangle.Intersect(r, new Rectangle(1, 1, W - 2, H - 2));
  }
  static float ClampF(float v, float lo, float hi){ return v < lo ? lo : (v > hi ? hi : v); }

  void BuildMain(Bitmap introScaled){
   int[] mb;
   using(Bitmap vb = new Bitmap(W, H, PixelFormat.Format32bppArgb)){
    using(Graphics g = Graphics.FromImage(vb))
     using(ImageAttributes wrapAttr = new ImageAttributes()){
      // Clearing to black covers any pixels the cover-fit draw leaves untouched.
      g.Clear(Color.Black);
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      g.PixelOffsetMode = PixelOffsetMode.HighQuality;
      wrapAttr.SetWrapMode(WrapMode.TileFlipXY);
      RectangleF cover = new RectangleF(MainOX, MainOY, ArtW * MainS, ArtH * MainS);
      g.DrawImage(Source, new PointF[]{ cover.Location, new PointF(cover.Right, cover.Top), new PointF(cover.Left, cover.Bottom) }, new RectangleF(0, 0, ArtW, ArtH), GraphicsUnit.Pixel, wrapAttr);
     }
    mb = Pix.Get(vb);
   }
   Pix.Inpaint(mb, W, H, MRI(330f, 836f, 1400f, 1125f), 13);
   BuildGlow(mb, MRI(360f, 40f, 1385f, 820f), 8, out MainGlowIdx, out MainGlowVal);

   // Fora da area de conteudo: a intro reduzida e ampliada de novo (desfocada) e escurecida.
   using(Bitmap icb = new Bitmap(87, 58, PixelFormat.Format32bppArgb)){
    using(Graphics g = Graphics.FromImage(icb)){
     g.InterpolationMode = InterpolationMode.HighQualityBilinear;
     g.DrawImage(introScaled, new Rectangle(0, 0, icb.Width, icb.Height));
    }
    using(Bitmap bri = new Bitmap(W, H, PixelFormat.Format32bppArgb)){
     using(Graphics g = Graphics.FromImage(bri))
      using(ImageAttributes wrapAttr = new ImageAttributes()){
       g.InterpolationMode = InterpolationMode.HighQualityBilinear;
       g.PixelOffsetMode = PixelOffsetMode.HighQuality;
       wrapAttr.SetWrapMode(WrapMode.TileFlipXY);
       g.DrawImage(icb, new Rectangle(0, 0, W, H), 0, 0, icb.Width, icb.Height, GraphicsUnit.Pixel, wrapAttr);
      }
     int[] bb = Pix.Get(bri);
     int[] bg = new int[W * H];
     for(int y = 0; y < H; y++)
     for(int x = 0; x < W; x++)
     {
      int i = y * W + x;
      if(Content.Contains(x, y)){
       float dx = (x - (Content.X + Content.Width / 2)) / (Content.Width * 0.62f);
       float dy = (y - (Content.Y + Content.Height * 0.47f)) / (Content.Height * 0.72f);
       // Vignette factor: 1 at the centre, about 0.52 at Content's top corners, never below 0.4;
       // the result is multiplied by 0.8 and the foot factor.
       float vig = Math.Max(0.4f, 1.0f - 0.45f * (dx * dx + dy * dy));
       // Darkens the bottom 130px of the content area.
       float foot = 1.0f - 0.6f * Gfx.Smooth(Content.Bottom - 130f, Content.Bottom, y);
       float mult = 0.8f * vig * foot;
       int c = mb[i];
       bg[i] = Pix.Rgb(((c >> 16) & 0xFF) * mult, ((c >> 8) & 0xFF) * mult, (c & 0xFF) * mult);
      } else {
       int c = bb[i];
       bg[i] = Pix.Rgb(((c >> 16) & 0xFF) * 0.30f, ((c >> 8) & 0xFF) * 0.30f, (c & 0xFF) * 0.30f);
      }
     }
     MainBg = bg;
    }
   }
  }

  /// <summary>
  /// Marks pixels that are red-dominant: r above 100 and exceeding max(g,b) by more than 45.
  /// Strength is linear up to 1 at a margin of 165; for example, 200/60/40 gives 95/120, about
  /// 0.79. The map is blurred three times and normalised by its peak, then added to the raw core at
  /// weights 0.8 and 0.35 and capped at 1. Only values above 0.03 are kept, as window-buffer
  /// indices.
  /// </summary>
  static void BuildGlow(int[] buf, Rectangle gr, int blurRad, out int[] glowIdx, out float[] glowVal){
   int gw = gr.Width, gh = gr.Height;
   float[] core = new float[gw * gh];
   for(int yy = 0; yy < gh; yy++)
    for(int xx = 0; xx < gw; xx++){
     int c = buf[(gr.Y + yy) * W + gr.X + xx];
     int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
     float sat = r - Math.Max(g, b);
     if(r > 100 && sat > 45) core[yy * gw + xx] = Math.Min(1.0f, (sat - 45) / 120.0f);
    }
   float[] blur = Pix.Blur(core, gw, gh, blurRad, 3);
   // Starting from a tiny positive value avoids dividing by zero when the region holds no red
   // pixels.
   float mx = 0.0001f;
   for(int i = 0; i < blur.Length; i++) if(blur[i] > mx) mx = blur[i];
   List<int> idx = new List<int>();
   List<float> val = new List<float>();
   for(int yy = 0; yy < gh; yy++)
    for(int xx = 0; xx < gw; xx++){
     int i = yy * gw + xx;
     float v = 0.8f * blur[i] / mx + 0.35f * core[i];
     if(v > 1) v = 1;
     if(v > 0.03f){ idx.Add((gr.Y + yy) * W + gr.X + xx); val.Add(v); }
    }
   glowIdx = idx.ToArray(); glowVal = val.ToArray();
  }

  // Sprite do logo recortado do ativo: alfa pela luminancia (maxRGB), esmaecido nas bordas
  // e por uma cupula eliptica.
  void BuildLogoSprite(){
   // Coordinates are Source pixels, not window pixels: 960x748 scaled to width 212 gives h =
   // round(165.18) = 165.
   Rectangle src = Rectangle.FromLTRB(392, 52, 1352, 800);
   int w = 212, h = (int)Math.Round((double)w * src.Height / src.Width);
   Bitmap sp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
   using(Graphics g = Graphics.FromImage(sp))
   {
    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
    g.DrawImage(Source, new Rectangle(0, 0, w, h), src, GraphicsUnit.Pixel);
   }
   int[] buf = Pix.Get(sp);
   for(int y = 0; y < h; y++)
    for(int x = 0; x < w; x++){
     int c = buf[y * w + x];
     int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF, lum = Math.Max(r, Math.Max(g, b));
     // (lum-34)/70 runs from 0 at brightness 34 to 1 at brightness 104, before Clamp01.
     float a = Gfx.Clamp01((lum - 34) / 70.0);
     // Fades alpha over 14 px at each border; the value is capped at 1 when applied below.
     float ef = Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y)) / 14.0f;
     // Dome-shaped alpha.
     float nx = (x - w / 2f) / (w / 2f), ny = (y - h / 2f) / (h / 2f);
     float dome = 1f - Gfx.Smooth(0.82f, 1.05f, (float)Math.Sqrt(nx * nx * 0.9 + ny * ny * 0.75));
     a *= Math.Min(1f, ef) * dome;
     // Colour channels are stored unchanged beside the new alpha; they are not premultiplied.
     buf[y * w + x] = (Gfx.C255(a * 255) << 24) | (r << 16) | (g << 8) | b;
    }
   Pix.Put(sp, buf);
   LogoSprite = sp;
  }
 }
}
