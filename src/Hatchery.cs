/*
 * Turns an image file into hatch-line curves for Grasshopper. SolveInstance reads the inputs and
 * calls RunScript. RunScript loads the image as a downscaled 24bpp bitmap and converts it to gray,
 * with an optional box blur and gamma. It then computes Sobel edges and resamples darkness and
 * edges onto a coarser grid. Parallel lines at several angles are swept across that grid, and each
 * run of samples above a threshold becomes a curve. Curves are placed in the processed bitmap's
 * pixel space with y pointing up.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.Geometry;

using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CncPath
{
  /// <summary>
  /// Grasshopper component whose helpers pass arrays indexed [row, column] from one stage to the
  /// next; no state is kept between solves.
  /// </summary>
  public class Hatchery : GH_Component
  {
    public Hatchery()
      : base("Hatchery", "Hatchery", "Image strip pattern generator", "CNC.Path", "ImageStrips")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddTextParameter("ImgPath", "P", "Image file path", GH_ParamAccess.item, "");
      p.AddNumberParameter("Level", "L", "Threshold / detail level 0-1", GH_ParamAccess.item, 0.5);

      // Daha hızlı konsol üretimi için varsayılanlar:
      p.AddIntegerParameter("MaxWidth", "W", "Maximum image width used for processing", GH_ParamAccess.item, 800);
      p.AddIntegerParameter("BlurRadius", "R", "Small blur radius before processing", GH_ParamAccess.item, 0);
      p.AddNumberParameter("Gamma", "G", "Gamma correction value", GH_ParamAccess.item, 1.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddCurveParameter("Curves", "C", "Generated curve output", GH_ParamAccess.list);
    }

    /// <summary>
    /// Pulls the five inputs by index, so the order here must match RegisterInputParams; a failed
    /// GetData leaves the local default in place.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      string ImgPath = ""; double Level = 0.5; int MaxWidth = 800; int BlurRadius = 0; double Gamma = 1.0;
      DA.GetData(0, ref ImgPath);
      DA.GetData(1, ref Level);
      DA.GetData(2, ref MaxWidth);
      DA.GetData(3, ref BlurRadius);
      DA.GetData(4, ref Gamma);

      object Curves = null;
      RunScript(ImgPath, Level, MaxWidth, BlurRadius, Gamma, ref Curves);

      // Ensure list output is sent as branches
      var enumOut = Curves as System.Collections.IEnumerable;
      // Strings are IEnumerable of char, so they are excluded to avoid emitting one item per
      // character.
      if (enumOut != null && !(Curves is string))
      {
        var list = new System.Collections.Generic.List<object>();
        foreach (var it in enumOut) list.Add(it);
        DA.SetDataList(0, list);
      }
      else
      {
        DA.SetData(0, Curves);
      }
}

    /// <summary>
    /// Level sets line density, MaxWidth limits processing cost, and BlurRadius and Gamma
    /// pre-condition the gray image; Curves is returned through the ref parameter.
    /// </summary>
    private void RunScript(string ImgPath, double Level, int MaxWidth, int BlurRadius, double Gamma, ref object Curves)
    {
      // C#-only küçük ve hızlı hatch
      var curves = new System.Collections.Generic.List<Curve>(4096);
      // Curves is assigned before the early returns, so a missing or blank path yields an empty
      // list rather than null.
      Curves = curves;

      if (string.IsNullOrWhiteSpace(ImgPath)) return;
      if (!System.IO.File.Exists(ImgPath)) return;

      // Level -> çizgi aralığı
      if (Level < 0) Level = 0;
      if (Level > 1) Level = 1;

      // Level maps linearly onto 2..60; for example, Level 0.5 gives round(2 + 29) = 31.
      int lineEvery = (int)Math.Round(2 + Level * 58); // 2..60
      if (lineEvery < 2) lineEvery = 2; if (lineEvery > 60) lineEvery = 60;

      int blurR = (BlurRadius < 0) ? 0 : BlurRadius;

      // Performans: mutlaka downscale
      using (var bmp = CH_LoadBitmapScaled24bpp(ImgPath, MaxWidth))
      {
        int w, h;
        byte[,] G;
        CH_Gray255(bmp, out G, out w, out h);

        // Opsiyonel ön düzenleme (zor değil, hızlı)
        if (blurR > 0) G = CH_BlurBoxFast(G, blurR);
        // Gamma is skipped when it is within 1e-9 of 1, because the lookup table would then be
        // close to identity.
        if (Math.Abs(Gamma - 1.0) > 1e-9) G = CH_GammaLUT(G, Gamma);

        float[,] edge01 = CH_SobelEdge01(G, w, h);

        // İç raster: downsample (ms düzeyi)
        int targetCols = 260 + (int)Math.Round(lineEvery * 7.0);
        if (targetCols < 220) targetCols = 220;
        if (targetCols > 520) targetCols = 520;

        // ds is the integer reduction factor. For w = 800 and targetCols = 477, ds = ceil(1.68) =
        // 2, so sw = 400; an image height of 600 gives sh = 300.
        int ds = (int)Math.Ceiling(w / (double)targetCols);
        if (ds < 1) ds = 1;

        int sw = (int)Math.Ceiling(w / (double)ds);
        int sh = (int)Math.Ceiling(h / (double)ds);
        // The 80-cell minimum can make the grid larger than w/ds, so dsx and dsy below are
        // computed from the final sw and sh and may be fractional.
        if (sw < 80) sw = 80;
        if (sh < 80) sh = 80;
        double dsx = w / (double)sw, dsy = h / (double)sh;

        var dark01 = CH_DownsampleDark01(G, w, h, sw, sh);
        var edgeS = CH_DownsampleFloat(edge01, w, h, sw, sh);

        // Hatch parametreleri (hız için sabit)
        int nAngles = 3 + (int)Math.Round(lineEvery / 10.0);
        if (nAngles < 3) nAngles = 3; if (nAngles > 6) nAngles = 6;

        // With sw = 400 and lineEvery 31, spacing = 400 / 49.6 ≈ 8.06 grid cells between parallel
        // lines.
        double spacingPix = sw / (lineEvery * 1.6);
        if (spacingPix < 2) spacingPix = 2;
        if (spacingPix > 18) spacingPix = 18;

        double edgeBoost = 0.35;
        double baseMask = 0.22;
        // Gamma changes the image's darkness, so the base threshold moves with it: 0.18 when Gamma
        // is below 0.9 and 0.26 when it is above 1.2.
        if (Gamma < 0.9) baseMask = 0.18;
        if (Gamma > 1.2) baseMask = 0.26;

        double[] angles = new double[] { 0, Math.PI / 4, Math.PI / 2, -Math.PI / 4, Math.PI / 6, -Math.PI / 6 };

        int maxCurves = 70000;
        int added = 0;

        for (int a = 0; a < nAngles; a++)
        {
          double ang = angles[a % angles.Length];
          double ca = Math.Cos(ang), sa = Math.Sin(ang);

          // Each later angle is spaced 42% wider than the first; with a base of 8.06, angle index
          // 5 spaces lines about 25 cells apart.
          double stepPix = spacingPix * (1.0 + a * 0.42);
          // Offsets run over both signs so that lines at negative angles, whose normals point the
          // other way, still pass through the grid.
          int kMax = (int)Math.Ceiling((sw + sh) / stepPix) + 2;

          for (int k = -kMax; k <= kMax; k++)
          {
            double offset = k * stepPix;

            var pts = new System.Collections.Generic.List<Point2d>(256);
            bool inSeg = false;

            int steps = sw + sh + 50;
            for (int s = 0; s < steps; s++)
            {
              // Each line is parametrised by v, running from -sh to sw + sh along the direction
              // (ca, sa), and by a fixed offset u along the normal (-sa, ca).
              double t = s / (double)(steps - 1);
              double v = -sh + t * (sw + 2 * sh);
              double u = offset;

              double sx = v * ca - u * sa;
              double sy = v * sa + u * ca;

              int ix = (int)Math.Round(sx);
              int iy = (int)Math.Round(sy);

              if (ix < 0 || iy < 0 || ix >= sw || iy >= sh)
              {
                if (inSeg)
                {
                  CH_AddSegment(curves, pts, dsx, dsy, h, ref added, maxCurves);
                  pts.Clear(); inSeg = false;
                }
                continue;
              }

              // Çizgiler koyu bölgelerde, kenarlar yakınında uzun kalsın
              double m = dark01[iy, ix] + edgeBoost * edgeS[iy, ix];
              if (m < 0) m = 0; if (m > 1) m = 1;

              // The threshold rises by 0.10 per angle, so later layers appear only in darker
              // areas. A mid-gray of 128 with no edge gives m ≈ 0.498, which passes for angles 0
              // to 2 (0.22, 0.32, 0.42) but fails at 0.52.
              double thr = baseMask + (a * 0.10);

              if (m > thr)
              {
                if (!inSeg) { inSeg = true; pts.Clear(); }
                pts.Add(new Point2d(sx, sy));
              }
              else if (inSeg)
              {
                CH_AddSegment(curves, pts, dsx, dsy, h, ref added, maxCurves);
                pts.Clear(); inSeg = false;
              }

              if (added >= maxCurves) break;
            }

            // A segment still open at the end of the line is flushed here, since no out-of-grid or
            // below-threshold sample will close it.
            if (inSeg)
            {
              CH_AddSegment(curves, pts, dsx, dsy, h, ref added, maxCurves);
              pts.Clear(); inSeg = false;
            }

            if (added >= maxCurves) break;
          }

          if (added >= maxCurves) break;
        }

        Curves = curves;
      }
    }

    // ---------------------------
    // Segment: downsample koordinatı -> full-res mm
    // ---------------------------
    private void CH_AddSegment(System.Collections.Generic.List<Curve> curves, System.Collections.Generic.List<Point2d> pts,
                               double dsx, double dsy, int H, ref int added, int maxCurves)
    {
      // Runs shorter than four samples are dropped and do not count toward maxCurves.
      if (pts == null || pts.Count < 4) return;

      var p3 = new System.Collections.Generic.List<Point3d>(pts.Count);
      for (int i = 0; i < pts.Count; i++)
      {
        double x = pts[i].X * dsx;
        // Scaling by dsx and dsy maps grid cells back to processed-bitmap pixels; y is flipped
        // against H so the image top ends up at the largest y.
        double y = (H - pts[i].Y * dsy); // görüntü y aşağı, mm için çevir
        p3.Add(new Point3d(x, y, 0));
      }

      // A degree-3 interpolated curve passes through every sample; if Rhino returns null, a
      // polyline through the same points is used instead.
      Curve c = Curve.CreateInterpolatedCurve(p3, 3);
      if (c == null) c = new PolylineCurve(new Polyline(p3));
      if (c == null) return;

      curves.Add(c);
      added++;
    }

    // ---------------------------
    // Helpers: full-res grid -> downsampled [sh, sw] float array
    // ---------------------------
    private float[,] CH_DownsampleDark01(byte[,] G, int w, int h, int sw, int sh)
    {
      // 0=bright, 1=dark
      float[,] outv = new float[sh, sw];

      for (int yy = 0; yy < sh; yy++)
      {
        // Nearest-sample resampling at cell centres, with no averaging; for h = 600 and sh = 300,
        // row yy maps to floor((yy + 0.5) × 2), so row 0 reads source row 1.
        int y0 = (int)Math.Floor((yy + 0.5) * h / (double)sh);
        if (y0 < 0) y0 = 0;
        if (y0 > h - 1) y0 = h - 1;

        for (int xx = 0; xx < sw; xx++)
        {
          int x0 = (int)Math.Floor((xx + 0.5) * w / (double)sw);
          if (x0 < 0) x0 = 0;
          if (x0 > w - 1) x0 = w - 1;

          // Brightness is inverted so that black (0) gives 1.0 and white (255) gives 0.0.
          float v = (255.0f - (float)G[y0, x0]) / 255.0f; // dark=1
          if (v < 0) v = 0; if (v > 1) v = 1;
          outv[yy, xx] = v;
        }
      }
      return outv;
    }

    /// <summary>
    /// Same cell-centre sampling as CH_DownsampleDark01, applied to a float map that is already in
    /// the range 0..1.
    /// </summary>
    private float[,] CH_DownsampleFloat(float[,] A, int w, int h, int sw, int sh)
    {
      float[,] outv = new float[sh, sw];

      for (int yy = 0; yy < sh; yy++)
      {
        int y0 = (int)Math.Floor((yy + 0.5) * h / (double)sh);
        if (y0 < 0) y0 = 0;
        if (y0 > h - 1) y0 = h - 1;

        for (int xx = 0; xx < sw; xx++)
        {
          int x0 = (int)Math.Floor((xx + 0.5) * w / (double)sw);
          if (x0 < 0) x0 = 0;
          if (x0 > w - 1) x0 = w - 1;

          outv[yy, xx] = A[y0, x0];
        }
      }
      return outv;
    }

    // ---------------------------
    // Bitmap scaling (downscale) + 24bpp convert
    // ---------------------------
    private Bitmap CH_LoadBitmapScaled24bpp(string path, int maxw)
    {
      // The caller owns and disposes the returned bitmap; the loaded source bitmap is disposed on
      // leaving this block.
      using (var b = new Bitmap(path))
      {
        int srcW = b.Width, srcH = b.Height;
        // Only images wider than maxw are shrunk, keeping the aspect ratio: 1600×1200 with maxw
        // 800 becomes 800×600. A maxw of 0 or less disables scaling.
        if (maxw > 0 && srcW > maxw)
        {
          double scale = maxw / (double)srcW;
          int newW = maxw;
          int newH = (int)Math.Round(srcH * scale);

          var scaled = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
          using (var g = Graphics.FromImage(scaled))
          {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(b, 0, 0, newW, newH);
          }
          return scaled;
        }

        // convert to 24bpp to be safe
        var conv = new Bitmap(srcW, srcH, PixelFormat.Format24bppRgb);
        // The image is redrawn even at its original size so that CH_Gray255 can always read three
        // bytes per pixel.
        using (var g = Graphics.FromImage(conv))
        {
          g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
          g.DrawImage(b, 0, 0, srcW, srcH);
        }
        return conv;
      }
    }

    // ---------------------------
    // Gray convert (0..255) using BGR byte order
    // ---------------------------
    private void CH_Gray255(Bitmap bmp, out byte[,] G, out int w, out int h)
    {
      w = bmp.Width; h = bmp.Height;
      G = new byte[h, w];

      var rect = new Rectangle(0, 0, w, h);
      var bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
      try
      {
        // Rows are padded to Stride bytes, so each row starts at y × stride rather than y × w × 3.
        int stride = bd.Stride;
        int bytes = stride * h;
        byte[] buf = new byte[bytes];
        Marshal.Copy(bd.Scan0, buf, 0, bytes);

        for (int y = 0; y < h; y++)
        {
          int row = y * stride;
          int xb = 0;
          for (int x = 0; x < w; x++)
          {
            // BGR
            byte bl = buf[row + xb + 0];
            byte gl = buf[row + xb + 1];
            byte rl = buf[row + xb + 2];

            // Uses the 0.299/0.587/0.114 luma weights, with +0.5 to round; pure white gives 255
            // and pure red gives round(76.2) = 76.
            int gray = (int)(0.299 * rl + 0.587 * gl + 0.114 * bl + 0.5);
            if (gray < 0) gray = 0; if (gray > 255) gray = 255;
            G[y, x] = (byte)gray;

            xb += 3;
          }
        }
      }
      finally
      {
        bmp.UnlockBits(bd);
      }
    }

    // ---------------------------
    // Fast box blur (optional)
    // ---------------------------
    private byte[,] CH_BlurBoxFast(byte[,] G, int r)
    {
      if (r <= 0) return G;
      int h = G.GetLength(0), w = G.GetLength(1);

      // Summed-area table with one extra zero row and column, so sat[y, x] holds the sum of all
      // pixels above and to the left and lookups need no bounds checks.
      int[,] sat = new int[h + 1, w + 1];
      for (int y = 1; y <= h; y++)
      {
        int rowSum = 0;
        for (int x = 1; x <= w; x++)
        {
          rowSum += G[y - 1, x - 1];
          sat[y, x] = sat[y - 1, x] + rowSum;
        }
      }

      var outv = new byte[h, w];
      for (int y = 0; y < h; y++)
      {
        int y0 = Math.Max(0, y - r), y1 = Math.Min(h - 1, y + r);
        int yy0 = y0, yy1 = y1 + 1;

        for (int x = 0; x < w; x++)
        {
          int x0 = Math.Max(0, x - r), x1 = Math.Min(w - 1, x + r);
          int xx0 = x0, xx1 = x1 + 1;

          // The window is clipped at the borders and divided by its real pixel count; at corner
          // (0,0) with r = 1, the window is 2×2 and the area is 4.
          int sum = sat[yy1, xx1] - sat[yy0, xx1] - sat[yy1, xx0] + sat[yy0, xx0];
          int area = (y1 - y0 + 1) * (x1 - x0 + 1);
          int v = (int)(sum / (double)area + 0.5);
          if (v < 0) v = 0; if (v > 255) v = 255;
          outv[y, x] = (byte)v;
        }
      }
      return outv;
    }

    // ---------------------------
    // Gamma LUT
    // ---------------------------
    private byte[,] CH_GammaLUT(byte[,] G, double gamma)
    {
      if (Math.Abs(gamma - 1.0) < 1e-9) return G;

      var lut = new byte[256];
      for (int i = 0; i < 256; i++)
      {
        // Output is 255 × (i/255)^gamma, rounded. With gamma 2, input 128 becomes 64, so gamma
        // above 1 darkens midtones and produces more hatching.
        int v = (int)(Math.Pow(i / 255.0, gamma) * 255.0 + 0.5);
        if (v < 0) v = 0; if (v > 255) v = 255;
        lut[i] = (byte)v;
      }

      int h = G.GetLength(0), w = G.GetLength(1);
      var outv = new byte[h, w];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
          outv[y, x] = lut[G[y, x]];
      return outv;
    }

    // ---------------------------
    // Sobel edge magnitude normalized 0..1
    // ---------------------------
    private float[,] CH_SobelEdge01(byte[,] G, int w, int h)
    {
      var outv = new float[h, w];
      // The maximum starts at 1e-9 so that a flat image normalises to all zeros instead of
      // dividing by zero.
      double mx = 1e-9;

      for (int y = 1; y < h - 1; y++)
        for (int x = 1; x < w - 1; x++)
        {
          int gx = -G[y - 1, x - 1] + G[y - 1, x + 1] + (-2) * G[y, x - 1] + 2 * G[y, x + 1] + (-G[y + 1, x - 1]) + G[y + 1, x + 1];
          int gy = -G[y - 1, x - 1] - 2 * G[y - 1, x] - G[y - 1, x + 1] + G[y + 1, x - 1] + 2 * G[y + 1, x] + G[y + 1, x + 1];

          // Uses |gx| + |gy| rather than the Euclidean length; each term can reach 1020, so mag is
          // at most 2040. The one-pixel border stays 0.
          double mag = Math.Abs(gx) + Math.Abs(gy);
          if (mag > mx) mx = mag;
          outv[y, x] = (float)mag;
        }

      // Dividing by the image's own maximum means the strongest edge is always 1, whatever the
      // contrast.
      float inv = (float)(1.0 / mx);
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
          outv[y, x] = outv[y, x] * inv;

      return outv;
    }

		protected override System.Drawing.Bitmap Icon
		{
			// Passes the runtime type, so IconLoader looks up embedded images named after this
			// class.
			get { return CncPath.IconLoader.Load(GetType()); }
		}
		/// <summary>
		/// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
		/// fixed.
		/// </summary>
		public override Guid ComponentGuid => new Guid("B795080D-1F64-44DB-8AA0-18560320761A");
  }
}
