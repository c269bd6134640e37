/*
 * Turns a raster image into planar curves that follow concentric ellipses centred on the image.
 * The image is redrawn as 24-bit and narrowed to at most MaxWidth pixels, converted to a luminance
 * grid, optionally box-blurred and gamma-adjusted, and run through a Sobel filter. Each sample
 * point on each ring gets a detail score that blends darkness with edge strength. Per ring, a
 * quantile of those scores sets a start threshold and a lower continue threshold, and each run of
 * samples above them becomes an interpolated curve, with Y flipped so image rows point up. Level
 * sets the ring count, ring spacing, edge weight and how much of each ring is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Display ;
using Rhino.DocObjects  ;
using Rhino.Collections  ;

namespace CncPath
{
  public class Rotary : GH_Component
  {
    public Rotary() : base("Rotary", "Rotary", "Image strip pattern generator",
      "CNC.Path", "ImageStrips") {}

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddTextParameter("ImgPath", "P", "Image file path", GH_ParamAccess.item, string.Empty);
      p.AddNumberParameter("Level", "L", "Threshold / detail level 0-1", GH_ParamAccess.item, 0.5);
      p.AddIntegerParameter("MaxWidth", "W", "Maximum image width used for processing", GH_ParamAccess.item, 800);
      p.AddIntegerParameter("BlurRadius", "R", "Small blur radius before processing", GH_ParamAccess.item, 0);
      p.AddNumberParameter("Gamma", "G", "Gamma correction value", GH_ParamAccess.item, 1.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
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

      DA.GetData("ImgPath", ref ImgPath);
      DA.GetData("Level", ref Level);
      DA.GetData("MaxWidth", ref MaxWidth);
      DA.GetData("BlurRadius", ref BlurRadius);
      DA.GetData("Gamma", ref Gamma);

      RunScript(ImgPath, Level, MaxWidth, BlurRadius, Gamma, ref Curves);

      // A string is also IEnumerable, so it is excluded here; RunScript assigns a List<Curve>
      // before any return, so the list branch is the one taken.
      if (Curves is System.Collections.IEnumerable enumerableOut && !(Curves is string))
      {
        var list = new System.Collections.Generic.List<object>();
        foreach (var item in enumerableOut) list.Add(item);
        DA.SetDataList("Curves", list);
      }
      else
      {
        DA.SetData("Curves", Curves);
      }
    }

    private void RunScript(string ImgPath, double Level, int MaxWidth, int BlurRadius, double Gamma, ref object Curves)
    {
  // Curves is assigned before the early returns, so a blank or missing path gives an empty list
  // instead of null.
  var curveList = new List<Curve>(4096);
  Curves = curveList;
  if (string.IsNullOrWhiteSpace(ImgPath)) return;
  if (!File.Exists(ImgPath)) return;
  if (Level < 0) Level = 0;
  if (Level > 1) Level = 1;

  // Maps Level 0..1 onto 2..60 rings; for example, Level 0.5 gives round(2 + 0.5 * 58) = 31.
  int STRIPS = (int)Math.Round(2.0 + Level * (60.0 - 2.0));
  if (STRIPS < 2) STRIPS = 2;
  if (STRIPS > 60) STRIPS = 60;

  int BLUR_R = BlurRadius < 0 ? 0 : BlurRadius;

  // badness runs from 0 to 50 and raises both the edge weight and the kept fraction of each ring.
  double badness = Level * 50.0;

  Bitmap bmp = null;
  try
  {
    bmp = LoadBitmapScaled24bpp(ImgPath, MaxWidth);
    int iw, ih;
    byte[,] G;
    Gray255(bmp, out G, out iw, out ih);

    if (BLUR_R > 0) G = BlurBoxFast(G, BLUR_R);
    if (Math.Abs(Gamma - 1.0) > 1e-9) G = GammaLUT(G, Gamma);

    float[,] edge = SobelEdge01(G, iw, ih);

    // The centre is in pixel coordinates; an image 5 pixels or fewer in either direction gives
    // availW or availH <= 2 and returns an empty list.
    double cx = (iw - 1) * 0.5;
    double cy = (ih - 1) * 0.5;
    double margin = 0.0;

    double availW = cx - margin;
    double availH = cy - margin;
    if (availW <= 2 || availH <= 2) return;

    double rMax = Math.Min(availW, availH);
    // Worked example: an 800x600 image gives rMax = 299.5, and at Level 0.5 the divisor is 31 *
    // 3.175 = 98.4, so pitch is about 3.04 pixels and step is about 1.03.
    double pitch = rMax / (STRIPS * (2.55 + 1.25 * Level));

    if (pitch < 0.85) pitch = 0.85;
    if (pitch > 7.5) pitch = 7.5;

    double step = pitch * 0.34;
    if (step < 0.6) step = 0.6;

    // At Level 0.5 (badness 25) edgeK is 0.58 + 0.25 + 0.05 = 0.88; at Level 1 the sum is 1.18 and
    // is clamped to 0.93, so darkness always keeps some weight.
    double edgeK = 0.58 + 0.010 * Math.Min(50.0, badness) + 0.10 * Level;
    if (edgeK > 0.93) edgeK = 0.93;

    // An exponent above 1 pushes weak scores down more than strong ones; it goes from 1.5 at Level
    // 0 to 1.25 at Level 1.
    double DETAIL_POWER = 1.25 + 0.25 * (1.0 - Level);

    int MAX_CURVES = 26000;
    int added = 0;

    List<double> detailSeen = new List<double>(4096);

    // dr is the ring spacing as a fraction of the half-size; with pitch 3.04 and rMax 299.5 it is
    // about 0.0102, giving roughly 98 rings. Each ring scales availW and availH by the same frac,
    // so the rings keep the image's aspect ratio.
    double dr = pitch / Math.Max(1e-9, rMax);
    if (dr < 0.0015) dr = 0.0015;
    if (dr > 0.06) dr = 0.06;

    for (double frac = dr; frac <= 1.0; frac += dr)
    {
      double rx = availW * frac;
      double ry = availH * frac;
      double avg = 0.5 * (rx + ry);
      if (avg < 1.0) continue;

      // The arc length between samples grows outward, from 0.40 * step near the centre to 1.35 *
      // step on the outer ring.
      double arc = step * (0.40 + 0.95 * frac);
      if (arc < 0.55) arc = 0.55;

      // Turns the arc length into an angle step, clamped to between 116 and 4400 samples per full
      // turn.
      double dtheta = arc / Math.Max(1e-9, avg);
      if (dtheta < (2.0 * Math.PI) / 4400.0) dtheta = (2.0 * Math.PI) / 4400.0;
      if (dtheta > (2.0 * Math.PI) / 116.0) dtheta = (2.0 * Math.PI) / 116.0;

      // A deterministic value in [0, 1) derived from frac shifts each ring's start angle, so
      // samples on neighbouring rings do not line up radially.
      double theta0 = Frac(Math.Sin(frac * 999.12345) * 43758.5453) * dtheta;

      // The two extra samples, and the floor of 160, can carry a ring past 2π: at the coarsest
      // step of 2π/116, 160 samples cover about 1.38 turns.
      int N = (int)Math.Ceiling((2.0 * Math.PI) / dtheta) + 2;
      if (N < 160) N = 160;
      if (N > 16000) N = 16000;

      detailSeen.Clear();
      double[] angles = new double[N];
      double[] detailAt = new double[N]; // 0 = inactive

      for (int i = 0; i < N; i++)
      {
        double th = theta0 + i * dtheta;
        angles[i] = th;
        double x = cx + rx * Math.Cos(th);
        double y = cy + ry * Math.Sin(th);

        // Samples on or outside the border pixels are skipped; with margin 0 the outer ring
        // touches the image edges.
        if (x <= 0 || y <= 0 || x >= iw - 1 - margin || y >= ih - 1 - margin)
        {
          detailAt[i] = 0.0;
          continue;
        }

        double d = Detail01(G, edge, iw, ih, x, y, edgeK, DETAIL_POWER);
        detailAt[i] = d;
        detailSeen.Add(d);
      }

      // Rings with fewer than 24 in-image samples produce no curves.
      if (detailSeen.Count < 24) continue;

      detailSeen.Sort();

      // Worked example: at frac 0.5 and badness 25, keepFrac = 0.27 + 0.18 - 0.03 = 0.42, so
      // roughly the top 42% of the ring's scores can start a segment.
      double keepFrac = 0.34 * (1.0 - frac) + 0.10;
      keepFrac += 0.18 * Math.Min(1.0, badness / 16.0);
      keepFrac -= 0.06 * frac;
      if (keepFrac < 0.08) keepFrac = 0.08;
      if (keepFrac > 0.55) keepFrac = 0.55;

      double activeThr = QuantileFromSorted(detailSeen, 1.0 - keepFrac);
      if (activeThr < 0.02) activeThr = 0.02;
      if (activeThr > 0.98) activeThr = 0.98;

      // Continuing needs only 86% of the start threshold, so a segment does not break on small
      // dips in detail.
      double contTh = activeThr * 0.86;

      // Smoothing runs after the threshold is taken, so the threshold comes from raw scores. The
      // zeros of out-of-image samples are averaged into their neighbours.
      SmoothRing(detailAt, Level < 0.45 ? 1 : 0);
      bool inSeg = false;
      var seg = new List<Point3d>(256);

      for (int i = 0; i < N; i++)
      {
        double th = angles[i];
        double x = cx + rx * Math.Cos(th);
        double y = cy + ry * Math.Sin(th);

        if (x <= 0 || y <= 0 || x >= iw - 1 - margin || y >= ih - 1 - margin)
        {
          if (inSeg)
          {
            EmitArcSegment(seg, ih, curveList, ref added, MAX_CURVES);
            inSeg = false;
            seg.Clear();
            if (added >= MAX_CURVES) break;
          }
          continue;
        }

        double d = detailAt[i];

        if (!inSeg)
        {
          if (d >= activeThr)
          {
            inSeg = true;
            seg.Clear();
            seg.Add(new Point3d(x, y, 0));
          }
        }
        else
        {
          if (d >= contTh)
          {
            // A point is added only if it lies at least sqrt(0.03) ≈ 0.17 pixels from the last
            // kept point.
            var last = seg[seg.Count - 1];
            double dd = (last.X - x) * (last.X - x) + (last.Y - y) * (last.Y - y);
            if (dd >= 0.03)
            {
              seg.Add(new Point3d(x, y, 0));
            }
          }
          else
          {
            EmitArcSegment(seg, ih, curveList, ref added, MAX_CURVES);
            inSeg = false;
            seg.Clear();
            if (added >= MAX_CURVES) break;
          }
        }
      }

      // Once MAX_CURVES is reached, no further rings are processed.
      if (added >= MAX_CURVES) break;
      // A run still open at the end of the ring is not joined to the ring's start; it is emitted
      // only if it has more than 4 points.
      if (inSeg && seg.Count > 4)
      {
        EmitArcSegment(seg, ih, curveList, ref added, MAX_CURVES);
        inSeg = false;
        seg.Clear();
        if (added >= MAX_CURVES) break;
      }
    }

    Curves = curveList;
  }
  finally
  {
    // The scaled bitmap is disposed on both normal exit and exceptions; exceptions still propagate
    // to the caller.
    if (bmp != null) bmp.Dispose();
  }
    }

    /// <summary>
    /// Returns the value at rank q by linear interpolation between neighbours; for 5 values and q =
    /// 0.58, idx = 2.32, giving s[2] + 0.32 * (s[3] - s[2]).
    /// </summary>
    private double QuantileFromSorted(List<double> sorted, double q)
    {
      if (sorted == null || sorted.Count == 0) return 0.0;
      if (q <= 0) return sorted[0];
      if (q >= 1) return sorted[sorted.Count - 1];
      double idx = q * (sorted.Count - 1);
      int i0 = (int)Math.Floor(idx);
      int i1 = i0 + 1;
      if (i1 >= sorted.Count) return sorted[sorted.Count - 1];
      double frac = idx - i0;
      return sorted[i0] + (sorted[i1] - sorted[i0]) * frac;
    }

    /// <summary>
    /// Circular moving average done in place through a temporary copy, so every output uses
    /// original values; indices wrap around the ring. With radius 1, a[i] becomes the mean of
    /// a[i-1], a[i] and a[i+1]. Arrays shorter than 8 are left as they are.
    /// </summary>
    void SmoothRing(double[] a, int radius)
    {
      if (a == null) return;
      int n = a.Length;
      if (n < 8 || radius <= 0) return;

      double[] tmp = new double[n];
      for (int i = 0; i < n; i++)
      {
        double acc = 0;
        int cnt = 0;
        for (int k = -radius; k <= radius; k++)
        {
          int j = i + k;
          while (j < 0) j += n;
          while (j >= n) j -= n;
          acc += a[j];
          cnt++;
        }
        tmp[i] = acc / cnt;
      }
      for (int i = 0; i < n; i++) a[i] = tmp[i];
    }

    /// <summary>
    /// Fractional part in [0, 1), also for negatives: -0.3 gives 0.7.
    /// </summary>
    private double Frac(double x)
    {
      return x - Math.Floor(x);
    }

    /// <summary>
    /// Example: dark 0.2, edge 0.5 and edgeK 0.88 blend to 0.464, and the Level 0.5 power of 1.375
    /// reduces that to about 0.35.
    /// </summary>
    private double Detail01(
      byte[,] G, float[,] edge,
      int w, int h,
      double x, double y,
      double edgeK /*0..1*/,
      double power)
    {
      // darkness
      double dark = SampleDark01(G, w, h, x, y);

      // edges
      double e01 = SampleBilinear(edge, w, h, x, y); // 0..1

      // combine
      double d = (1.0 - edgeK) * dark + edgeK * e01;
      if (d < 0) d = 0;
      if (d > 1) d = 1;

      d = Math.Pow(d, power);
      if (d < 0) d = 0;
      if (d > 1) d = 1;

      return d;
    }

    /// <summary>
    /// Bilinear sample of luminance with coordinates clamped into the grid, inverted so black gives
    /// 1 and white gives 0. The grid is indexed [row, column].
    /// </summary>
    private double SampleDark01(byte[,] G, int w, int h, double x, double y)
    {
      // clamp
      if (x < 0) x = 0;
      if (y < 0) y = 0;
      if (x > w - 1) x = w - 1;
      if (y > h - 1) y = h - 1;

      int x0 = (int)Math.Floor(x);
      int y0 = (int)Math.Floor(y);
      int x1 = x0 + 1; if (x1 >= w) x1 = w - 1;
      int y1 = y0 + 1; if (y1 >= h) y1 = h - 1;

      double fx = x - x0;
      double fy = y - y0;

      double v00 = G[y0, x0];
      double v10 = G[y0, x1];
      double v01 = G[y1, x0];
      double v11 = G[y1, x1];

      double lum = (v00 + (v10 - v00) * fx) * (1 - fy) + (v01 + (v11 - v01) * fx) * fy;
      double dark = (255.0 - lum) / 255.0;
      if (dark < 0) dark = 0;
      if (dark > 1) dark = 1;
      return dark;
    }

    /// <summary>
    /// The same clamped bilinear interpolation as SampleDark01, applied to the float edge grid.
    /// </summary>
    private float SampleBilinear(float[,] A, int w, int h, double x, double y)
    {
      // clamp
      if (x < 0) x = 0;
      if (y < 0) y = 0;
      if (x > w - 1) x = w - 1;
      if (y > h - 1) y = h - 1;

      int x0 = (int)Math.Floor(x);
      int y0 = (int)Math.Floor(y);
      int x1 = x0 + 1; if (x1 >= w) x1 = w - 1;
      int y1 = y0 + 1; if (y1 >= h) y1 = h - 1;

      double fx = x - x0;
      double fy = y - y0;

      float v00 = A[y0, x0];
      float v10 = A[y0, x1];
      float v01 = A[y1, x0];
      float v11 = A[y1, x1];

      double a = v00 + (v10 - v00) * fx;
      double b = v01 + (v11 - v01) * fx;
      return (float)(a + (b - a) * fy);
    }

    /// <summary>
    /// Keeps a run only if it has at least 5 points before and after pruning and its polyline
    /// length is at least 4 pixels. It then maps Y to h - Y, so the image top ends up at positive
    /// Y, and fits a degree-3 interpolated curve, falling back to a polyline if that fails.
    /// </summary>
    private void EmitArcSegment(List<Point3d> ptsImg, int h, List<Curve> outCurves, ref int added, int maxCurves)
    {
      if (ptsImg == null || ptsImg.Count < 5) return;
      if (added >= maxCurves) return;

      var pruned = ReduceCollinear(ptsImg, 0.18);
      if (pruned == null || pruned.Count < 5) return;

      double len = 0;
      for (int k = 1; k < pruned.Count; k++) len += pruned[k - 1].DistanceTo(pruned[k]);
      if (len < 4.0) return;

      for (int k = 0; k < pruned.Count; k++)
      {
        var p = pruned[k];
        pruned[k] = new Point3d(p.X, h - p.Y, 0);
      }

      Curve crv = Curve.CreateInterpolatedCurve(pruned, 3);
      if (crv == null) crv = new PolylineCurve(new Polyline(pruned));
      if (crv == null) return;

      outCurves.Add(crv);
      added += 1;
    }

    /// <summary>
    /// Compares each point with the last kept point, not the previous input point. Drops points
    /// within tol of it, and points where the direction barely turns (unit-vector dot product above
    /// 0.9994). The first and last points are always kept.
    /// </summary>
    private List<Point3d> ReduceCollinear(List<Point3d> pts, double tol)
    {
      if (pts == null) return null;
      if (pts.Count <= 2) return pts;

      var outPts = new List<Point3d>(pts.Count);
      outPts.Add(pts[0]);

      for (int i = 1; i < pts.Count - 1; i++)
      {
        var a = outPts[outPts.Count - 1];
        var b = pts[i];
        var c = pts[i + 1];

        if (b.DistanceTo(a) <= tol) continue;

        double ux = b.X - a.X, uy = b.Y - a.Y;
        double vx = c.X - b.X, vy = c.Y - b.Y;
        double ul = Math.Sqrt(ux * ux + uy * uy);
        double vl = Math.Sqrt(vx * vx + vy * vy);
        if (ul < 1e-9 || vl < 1e-9) continue;

        ux /= ul; uy /= ul;
        vx /= vl; vy /= vl;
        double dot = ux * vx + uy * vy;
        if (dot > 0.9994) continue;

        outPts.Add(b);
      }

      outPts.Add(pts[pts.Count - 1]);
      if (outPts.Count < 2) return null;
      return outPts;
    }

    /// <summary>
    /// Always redraws the image into a new 24-bit bitmap that the caller must dispose. Images wider
    /// than maxw are shrunk with the aspect ratio kept, so 2000x1500 with maxw 800 becomes 800x600;
    /// maxw &lt;= 0 turns scaling off.
    /// </summary>
    private Bitmap LoadBitmapScaled24bpp(string path, int maxw)
    {
  using (var src = new Bitmap(path))
  {
    int w0 = src.Width;
    int h0 = src.Height;

    if (maxw > 0 && w0 > maxw)
    {
      double scale = (double)maxw / w0;
      int nw = maxw;
      int nh = (int)Math.Round(h0 * scale);

      var dst = new Bitmap(nw, nh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      using (var g = Graphics.FromImage(dst))
      {
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, 0, 0, nw, nh);
      }
      return dst;
    }
    else
    {
      var dst = new Bitmap(w0, h0, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      using (var g = Graphics.FromImage(dst))
      {
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, 0, 0, w0, h0);
      }
      return dst;
    }
  }
    }

    /// <summary>
    /// Copies the locked pixel rows, including stride padding, into a managed buffer and converts
    /// each pixel to rounded 0.299/0.587/0.114-weighted luminance.
    /// </summary>
    private void Gray255(Bitmap bmp, out byte[,] G, out int w, out int h)
    {
  w = bmp.Width;
  h = bmp.Height;
  G = new byte[h, w];

  var rect = new Rectangle(0, 0, w, h);
  var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

  try
  {
    int stride = data.Stride;
    int bytes = stride * h;
    var buf = new byte[bytes];
    Marshal.Copy(data.Scan0, buf, 0, bytes);

    for (int y = 0; y < h; y++)
    {
      int row = y * stride;
      int p = 0;
      for (int x = 0; x < w; x++)
      {
        // 24-bit pixels are stored in blue, green, red byte order.
        byte b = buf[row + p + 0];
        byte gch = buf[row + p + 1];
        byte r = buf[row + p + 2];

        int yy = (int)(0.299 * r + 0.587 * gch + 0.114 * b + 0.5);
        if (yy < 0) yy = 0; if (yy > 255) yy = 255;

        G[y, x] = (byte)yy;
        p += 3;
      }
    }
  }
  finally
  {
    bmp.UnlockBits(data);
  }
    }

    /// <summary>
    /// Box blur using a summed-area table with an extra zero row and column. Windows are clipped at
    /// the borders and divided by their real area, so edges are not darkened; a corner pixel with r
    /// = 1 averages 4 pixels.
    /// </summary>
    private byte[,] BlurBoxFast(byte[,] G, int r)
    {
  if (r <= 0) return G;

  int h = G.GetLength(0);
  int w = G.GetLength(1);

  var S = new int[h + 1, w + 1];
  for (int y = 1; y <= h; y++)
  {
    int rowsum = 0;
    for (int x = 1; x <= w; x++)
    {
      rowsum += G[y - 1, x - 1];
      S[y, x] = S[y - 1, x] + rowsum;
    }
  }

  var OUT = new byte[h, w];
  for (int y = 0; y < h; y++)
  {
    int y0 = Math.Max(0, y - r);
    int y1 = Math.Min(h - 1, y + r);
    int A = y0, B = y1 + 1;

    for (int x = 0; x < w; x++)
    {
      int x0 = Math.Max(0, x - r);
      int x1 = Math.Min(w - 1, x + r);
      int C = x0, D = x1 + 1;

      // Inclusion-exclusion on the table gives the window sum with four lookups, whatever the
      // radius.
      int sum = S[B, D] - S[A, D] - S[B, C] + S[A, C];
      int area = (y1 - y0 + 1) * (x1 - x0 + 1);

      int val = (int)(sum / (double)area + 0.5);
      if (val < 0) val = 0; if (val > 255) val = 255;
      OUT[y, x] = (byte)val;
    }
  }
  return OUT;
    }

    /// <summary>
    /// Remaps every pixel through a 256-entry table; with gamma 2, value 128 becomes round(0.502² *
    /// 255) = 64, so gamma above 1 darkens midtones.
    /// </summary>
    private byte[,] GammaLUT(byte[,] G, double gamma)
    {
  if (Math.Abs(gamma - 1.0) < 1e-9) return G;

  byte[] lut = new byte[256];
  for (int i = 0; i < 256; i++)
  {
    double t = Math.Pow(i / 255.0, gamma);
    int v = (int)(t * 255.0 + 0.5);
    if (v < 0) v = 0; if (v > 255) v = 255;
    lut[i] = (byte)v;
  }

  int h = G.GetLength(0), w = G.GetLength(1);
  var OUT = new byte[h, w];
  for (int y = 0; y < h; y++)
  for (int x = 0; x < w; x++)
    OUT[y, x] = lut[G[y, x]];

  return OUT;
    }

    /// <summary>
    /// Sobel gradient with L1 magnitude |gx| + |gy|; border pixels stay 0. Dividing by the maximum
    /// makes the strongest edge 1, and the 1e-9 starting value keeps a flat image at all zeros
    /// instead of dividing by zero.
    /// </summary>
    private float[,] SobelEdge01(byte[,] G, int w, int h)
    {
  float[,] E = new float[h, w];
  double MX = 1e-9;

  for (int y = 1; y < h - 1; y++)
  {
    for (int x = 1; x < w - 1; x++)
    {
      int p00 = G[y - 1, x - 1], p01 = G[y - 1, x], p02 = G[y - 1, x + 1];
      int p10 = G[y, x - 1],     p12 = G[y, x + 1];
      int p20 = G[y + 1, x - 1], p21 = G[y + 1, x], p22 = G[y + 1, x + 1];

      int gx = -p00 + p02 - 2 * p10 + 2 * p12 - p20 + p22;
      int gy =  p00 + 2 * p01 + p02 - p20 - 2 * p21 - p22;

      double mag = Math.Abs(gx) + Math.Abs(gy);
      if (mag > MX) MX = mag;
      E[y, x] = (float)mag;
    }
  }

  float inv = (float)(1.0 / MX);
  for (int y = 0; y < h; y++)
  for (int x = 0; x < w; x++)
    E[y, x] = E[y, x] * inv;

  return E;
    }

    protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());
    public override Guid ComponentGuid => new Guid("B279F0B9-CC6B-4FD9-90C6-6658C2A3BA56");
  }
}
