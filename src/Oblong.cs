/*
 * Turns an image into closed rectangular polylines laid out as vertical bars, a kind of strip
 * halftone. The image is loaded and downscaled to a maximum width, converted to grayscale,
 * optionally box-blurred and gamma-adjusted, then split into dark and light by an Otsu threshold.
 * Evenly spaced pixel columns are sampled; each column's dark runs are cleaned up and turned into
 * rectangles centred on that column, in pixel units with Y flipped so the image's top row lands at
 * the largest Y. SolveInstance reads the inputs and RunScript does the work; curves that are
 * invalid or shorter than the document tolerance are dropped at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;

using Rhino;
using Rhino.Geometry;

namespace CncPath
{
  public class Oblong : GH_Component
  {
    public Oblong()
      : base(
        "Oblong",
        "Oblong",
        "Image strip pattern generator",
        "CNC.Path",
        "ImageStrips")
    {
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
      // SolveInstance reads these inputs by position 0 to 4, so this registration order must match
      // those indices.
      p.AddTextParameter("ImgPath", "P", "Image file path", GH_ParamAccess.item, string.Empty);
      p.AddNumberParameter("Level", "L", "Threshold / detail level 0-1", GH_ParamAccess.item, 0.5);
      p.AddIntegerParameter("MaxWidth", "W", "Maximum image width used for processing", GH_ParamAccess.item, 800);
      p.AddIntegerParameter("BlurRadius", "R", "Small blur radius before processing", GH_ParamAccess.item, 0);
      p.AddNumberParameter("Gamma", "G", "Gamma correction value", GH_ParamAccess.item, 1.0);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
    {
      p.AddCurveParameter("Curves", "C", "Generated curve output", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      string ImgPath = string.Empty;
      double Level = 0.5;
      int MaxWidth = 800;
      int BlurRadius = 0;
      double Gamma = 1.0;

      object Curves = null;

      DA.GetData(0, ref ImgPath);
      DA.GetData(1, ref Level);
      DA.GetData(2, ref MaxWidth);
      DA.GetData(3, ref BlurRadius);
      DA.GetData(4, ref Gamma);

      RunScript(ImgPath, Level, MaxWidth, BlurRadius, Gamma, ref Curves);

      IEnumerable e = Curves as IEnumerable;

      // A string is IEnumerable of chars, so it is excluded here to keep it from being split into
      // characters. RunScript assigns a List<Curve>, so the list branch is the usual path.
      if (e != null && !(Curves is string))
      {
        List<object> list = new List<object>();

        foreach (object o in e)
          list.Add(o);

        DA.SetDataList(0, list);
      }
      else
      {
        DA.SetData(0, Curves);
      }
    }

    private void RunScript(string ImgPath, double Level, int MaxWidth, int BlurRadius, double Gamma, ref object Curves)
    {
      var outCrvs = new List<Curve>(20000);
      // Assigned before the early returns, so a blank or missing path yields an empty list rather
      // than null.
      Curves = outCrvs;

      if (string.IsNullOrWhiteSpace(ImgPath)) return;
      if (!File.Exists(ImgPath)) return;

      int maxW = MaxWidth;
      if (maxW < 16) maxW = 16;
      if (maxW > 8000) maxW = 8000;

      int rad = BlurRadius;
      if (rad < 0) rad = 0;
      if (rad > 32) rad = 32;

      double gamma = Gamma;
      // A gamma at or near zero falls back to 1.0, which leaves values unchanged and avoids
      // dividing by zero in ApplyGammaInPlace.
      if (gamma <= 0.0001) gamma = 1.0;

      double lvl = Level;
      if (lvl < 0.0) lvl = 0.0;
      if (lvl > 1.0) lvl = 1.0;

      Bitmap bmp = null;

      try
      {
        bmp = LoadScaled24bpp(ImgPath, maxW);
        int w = bmp.Width;
        int h = bmp.Height;
        if (w < 2 || h < 2) return;

        int minLines = 40;
        // No more lines than pixel columns. When w is below 40, maxLines is smaller than minLines
        // and the final clamp wins; for w = 10 the result is 10 lines.
        int maxLines = Math.Min(3000, w);

        // Level interpolates the line count linearly. For w = 800 and Level 0.5: 40 + 760 * 0.5 =
        // 420 lines.
        int targetLines = (int)Math.Round(minLines + (maxLines - minLines) * lvl);
        if (targetLines < minLines) targetLines = minLines;
        if (targetLines > maxLines) targetLines = maxLines;

        byte[,] g = ToGray255(bmp);

        if (rad > 0)
          g = BoxBlur(g, w, h, rad);

        ApplyGammaInPlace(g, w, h, gamma);

        int thr = ComputeOtsuThreshold(g, w, h);

        // Spreads the lines from column 0 to column w - 1. For w = 800 and 420 lines, stepX = 799
        // / 419 ≈ 1.907.
        double stepX = (double)(w - 1) / (targetLines - 1);
        if (targetLines <= 1) stepX = (double)w;

        // This is a half-width: bars span 65% of the spacing, at least 0.2 wide. With stepX 1.907,
        // halfW ≈ 0.62, leaving a gap of about 0.67 between neighbouring bars.
        double barW = Math.Max(0.2, stepX * 0.65) * 0.5;

        // Cleanup lengths scale with image height. For h = 1000, minRun is 4 and smallGap is 2.
        int minRun = Math.Max(2, h / 250);
        int smallGap = Math.Max(1, h / 400);

        bool[] a = new bool[h];

        for (int li = 0; li < targetLines; li++)
        {
          int px = (int)Math.Round(li * stepX);
          if (px < 0) px = 0;
          if (px > w - 1) px = w - 1;

          for (int y = 0; y < h; y++)
            a[y] = (g[px, y] < thr);

          // Gaps are filled first so that a run broken by noise is merged before RemoveSmallRuns
          // judges its length.
          FillSmallGaps(a, h, smallGap);
          RemoveSmallRuns(a, h, minRun);

          bool inRun = false;
          int y0 = 0;

          for (int y = 0; y < h; y++)
          {
            bool dark = a[y];

            if (dark && !inRun)
            {
              inRun = true;
              y0 = y;
            }
            else if (!dark && inRun)
            {
              AddBar(outCrvs, px, y0, y - 1, barW, h);
              inRun = false;
            }
          }

          // A dark run that reaches the bottom row has no light pixel to close it, so it is closed
          // here at h - 1.
          if (inRun)
            AddBar(outCrvs, px, y0, h - 1, barW, h);
        }

        double tol = DocTol();
        if (tol <= RhinoMath.ZeroTolerance) tol = 0.001;

        // The loop walks backwards so RemoveAt does not shift entries that have not been visited
        // yet.
        for (int i = outCrvs.Count - 1; i >= 0; i--)
        {
          Curve c = outCrvs[i];
          if (c == null || !c.IsValid) { outCrvs.RemoveAt(i); continue; }
          if (c.GetLength() <= tol) outCrvs.RemoveAt(i);
        }
      }
      finally
      {
        // Also runs on the early return for images smaller than 2×2 pixels.
        if (bmp != null) bmp.Dispose();
      }
    }

    /// <summary>
    /// Marks as dark any light gap of at most maxGap entries that has dark on both sides. Gaps
    /// touching either end stay light. With maxGap 2, T F F T becomes all true, while F F T is
    /// unchanged.
    /// </summary>
    private static void FillSmallGaps(bool[] a, int n, int maxGap)
    {
      int y = 0;

      while (y < n)
      {
        while (y < n && a[y]) y++;

        int gapStart = y;
        while (y < n && !a[y]) y++;

        int gapEnd = y - 1;
        int gapLen = gapEnd - gapStart + 1;

        if (gapLen > 0 && gapLen <= maxGap)
        {
          bool prevDark = gapStart - 1 >= 0 && a[gapStart - 1];
          bool nextDark = gapEnd + 1 < n && a[gapEnd + 1];

          if (prevDark && nextDark)
          {
            for (int i = gapStart; i <= gapEnd; i++)
              a[i] = true;
          }
        }
      }
    }

    /// <summary>
    /// Clears every dark run shorter than minRun, including runs at either end. With minRun 4, a
    /// run of 3 becomes light.
    /// </summary>
    private static void RemoveSmallRuns(bool[] a, int n, int minRun)
    {
      int y = 0;

      while (y < n)
      {
        while (y < n && !a[y]) y++;

        int runStart = y;
        while (y < n && a[y]) y++;

        int runEnd = y - 1;
        int runLen = runEnd - runStart + 1;

        if (runLen > 0 && runLen < minRun)
        {
          for (int i = runStart; i <= runEnd; i++)
            a[i] = false;
        }
      }
    }

    /// <summary>
    /// Picks the t that maximises the between-class variance wB * wF * (mB - mF)^2, where the
    /// background class holds values 0..t. The variance is left unnormalised, which does not change
    /// the argmax. Strict &gt; keeps the first t on ties. If every pixel has one value, the loop
    /// breaks at that value before any update, and the result stays 128.
    /// </summary>
    private static int ComputeOtsuThreshold(byte[,] g, int w, int h)
    {
      int[] hist = new int[256];
      long total = (long)w * (long)h;

      for (int y = 0; y < h; y++)
      {
        for (int x = 0; x < w; x++)
          hist[g[x, y]]++;
      }

      long sum = 0;
      for (int i = 0; i < 256; i++)
        sum += (long)i * hist[i];

      long sumB = 0;
      long wB = 0;

      double bestVar = -1.0;
      int best = 128;

      for (int t = 0; t < 256; t++)
      {
        wB += hist[t];
        if (wB == 0) continue;

        long wF = total - wB;
        if (wF == 0) break;

        sumB += (long)t * hist[t];

        double mB = (double)sumB / wB;
        double mF = (double)(sum - sumB) / wF;
        double diff = mB - mF;

        double between = (double)wB * (double)wF * diff * diff;

        if (between > bestVar)
        {
          bestVar = between;
          best = t;
        }
      }

      // The result is clamped to 8..248, so at least the very darkest and very lightest values
      // fall on opposite sides.
      if (best < 8) best = 8;
      if (best > 248) best = 248;
      return best;
    }

    /// <summary>
    /// Image rows map to world Y as (h - 1) - row. For h = 100 and rows 10..19, the rectangle spans
    /// Y 80 to 89. Single-row runs have zero height and are skipped.
    /// </summary>
    private static void AddBar(List<Curve> outCrvs, int px, int y0, int y1, double halfW, int h)
    {
      if (y1 < y0) return;

      double x = px;
      double a = (h - 1) - y0;
      double b = (h - 1) - y1;

      double yMin = Math.Min(a, b);
      double yMax = Math.Max(a, b);

      if ((yMax - yMin) < 0.5) return;

      var p0 = new Point3d(x - halfW, yMin, 0.0);
      var p1 = new Point3d(x + halfW, yMin, 0.0);
      var p2 = new Point3d(x + halfW, yMax, 0.0);
      var p3 = new Point3d(x - halfW, yMax, 0.0);

      // The first point is repeated so the polyline is closed.
      var pl = new Polyline(new Point3d[] { p0, p1, p2, p3, p0 });
      outCrvs.Add(new PolylineCurve(pl));
    }

    /// <summary>
    /// Only downscales: a 4000×3000 image with maxW 800 gives s = 0.2 and 800×600, while narrower
    /// images keep their size. Redrawing into 24bpp fixes the 3-byte layout that ToGray255 reads.
    /// The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap LoadScaled24bpp(string path, int maxW)
    {
      Image src = null;
      Bitmap dst = null;

      try
      {
        src = Image.FromFile(path);
        int w0 = src.Width;
        int h0 = src.Height;

        if (w0 <= 0 || h0 <= 0)
          return new Bitmap(2, 2, PixelFormat.Format24bppRgb);

        int w1 = w0;
        int h1 = h0;

        if (w0 > maxW)
        {
          double s = (double)maxW / w0;
          w1 = maxW;
          h1 = Math.Max(1, (int)Math.Round(h0 * s));
        }

        dst = new Bitmap(w1, h1, PixelFormat.Format24bppRgb);

        using (Graphics gg = Graphics.FromImage(dst))
        {
          gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
          gg.SmoothingMode = SmoothingMode.HighQuality;
          gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
          gg.DrawImage(src, new Rectangle(0, 0, w1, h1));
        }

        return dst;
      }
      finally
      {
        // Disposing the source also releases the file that Image.FromFile keeps open.
        if (src != null) src.Dispose();
      }
    }

    private static byte[,] ToGray255(Bitmap bmp)
    {
      int w = bmp.Width;
      int h = bmp.Height;

      byte[,] g = new byte[w, h];

      Rectangle rect = new Rectangle(0, 0, w, h);
      BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

      try
      {
        // Rows can be padded, so each row is addressed by stride rather than w * 3. In 24bpp data
        // each pixel is stored as blue, green, red.
        int stride = data.Stride;
        int bytes = stride * h;
        byte[] buf = new byte[bytes];
        Marshal.Copy(data.Scan0, buf, 0, bytes);

        for (int y = 0; y < h; y++)
        {
          int row = y * stride;

          for (int x = 0; x < w; x++)
          {
            int idx = row + x * 3;

            byte b = buf[idx + 0];
            byte gg = buf[idx + 1];
            byte r = buf[idx + 2];

            // Uses the Rec. 601 luma weights. The result lands in 0..255 and is truncated rather
            // than rounded.
            int v = (int)(0.114 * b + 0.587 * gg + 0.299 * r);
            if (v < 0) v = 0;
            if (v > 255) v = 255;

            g[x, y] = (byte)v;
          }
        }
      }
      finally
      {
        bmp.UnlockBits(data);
      }

      return g;
    }

    /// <summary>
    /// Builds a 256-entry lookup of 255 * (i / 255)^(1 / gamma). With gamma 2, input 64 maps to
    /// 128, which brightens midtones. The Otsu threshold is computed after this step, so it adapts
    /// to the change.
    /// </summary>
    private static void ApplyGammaInPlace(byte[,] g, int w, int h, double gamma)
    {
      byte[] lut = new byte[256];
      double inv = 1.0 / gamma;

      for (int i = 0; i < 256; i++)
      {
        double t = Math.Pow(i / 255.0, inv);
        int v = (int)Math.Round(t * 255.0);
        if (v < 0) v = 0;
        if (v > 255) v = 255;
        lut[i] = (byte)v;
      }

      for (int y = 0; y < h; y++)
      {
        for (int x = 0; x < w; x++)
          g[x, y] = lut[g[x, y]];
      }
    }

    /// <summary>
    /// A separable running-sum mean filter with a window of 2r + 1: a horizontal pass writes into
    /// tmp and a vertical pass into dst. Out-of-range indices are clamped, which repeats the edge
    /// pixels; for r = 1 at x = 0 the sum is 2 * src[0] + src[1].
    /// </summary>
    private static byte[,] BoxBlur(byte[,] src, int w, int h, int r)
    {
      byte[,] tmp = new byte[w, h];
      byte[,] dst = new byte[w, h];

      int win = r + r + 1;

      for (int y = 0; y < h; y++)
      {
        int sum = 0;

        for (int i = -r; i <= r; i++)
        {
          int xx = i;
          if (xx < 0) xx = 0;
          if (xx > w - 1) xx = w - 1;
          sum += src[xx, y];
        }

        for (int x = 0; x < w; x++)
        {
          int avg = sum / win;
          if (avg < 0) avg = 0;
          if (avg > 255) avg = 255;
          tmp[x, y] = (byte)avg;

          int xRem = x - r;
          int xAdd = x + r + 1;

          if (xRem < 0) xRem = 0;
          if (xRem > w - 1) xRem = w - 1;
          if (xAdd < 0) xAdd = 0;
          if (xAdd > w - 1) xAdd = w - 1;

          // Slides the window one step: it drops the pixel at x - r and adds the one at x + r + 1,
          // so the sum covers the window for x + 1.
          sum += src[xAdd, y] - src[xRem, y];
        }
      }

      for (int x = 0; x < w; x++)
      {
        int sum = 0;

        for (int i = -r; i <= r; i++)
        {
          int yy = i;
          if (yy < 0) yy = 0;
          if (yy > h - 1) yy = h - 1;
          sum += tmp[x, yy];
        }

        for (int y = 0; y < h; y++)
        {
          int avg = sum / win;
          if (avg < 0) avg = 0;
          if (avg > 255) avg = 255;
          dst[x, y] = (byte)avg;

          int yRem = y - r;
          int yAdd = y + r + 1;

          if (yRem < 0) yRem = 0;
          if (yRem > h - 1) yRem = h - 1;
          if (yAdd < 0) yAdd = 0;
          if (yAdd > h - 1) yAdd = h - 1;

          sum += tmp[x, yAdd] - tmp[x, yRem];
        }
      }

      return dst;
    }

    /// <summary>
    /// Curves are in pixel units but are compared against the model tolerance. The fallback is
    /// 0.001 when no document is open.
    /// </summary>
    private double DocTol()
    {
      var doc = Rhino.RhinoDoc.ActiveDoc;
      if (doc == null) return 0.001;
      return doc.ModelAbsoluteTolerance;
    }

    protected override System.Drawing.Bitmap Icon
    {
      get { return IconLoader.Load(GetType()); }
    }

    public override Guid ComponentGuid
    {
      // Identifies this component type in saved definitions, so it must stay fixed.
      get { return new Guid("062E15FF-F627-425B-83B6-3B4E5B1D8DDE"); }
    }
  }
}
