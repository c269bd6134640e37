/*
 * Turns a raster image into Grasshopper curves that form an image-strip pattern. The image is
 * loaded and redrawn as a 24-bit bitmap, reduced to a grey byte grid, optionally blurred and
 * gamma-corrected, then contrast-stretched. An Otsu threshold, pushed away from the smaller tone
 * class, splits the pixels into foreground and background. The grid is then walked in parallel
 * strips, rows or columns in alternating directions, and a detail value at each sample shifts the
 * point sideways from the strip's base line, with a wave added. Runs of samples whose base-line
 * pixel is foreground are trimmed at the mask edge, simplified, flipped to Rhino's upward Y and
 * fitted as degree-3 curves.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component that does all its work synchronously in SolveInstance. It has no
    /// fields, so the helpers pass the grey grid and scratch lists explicitly.
    /// </summary>
    public class Ribbon : GH_Component
    {
        /// <summary>
        /// The base arguments are, in order, the name, nickname, description, tab category and
        /// subcategory under which the component appears on the Grasshopper toolbar.
        /// </summary>
        public Ribbon()
            : base("Ribbon", "Ribbon", "Image strip pattern generator", "CNC.Path", "ImageStrips")
        {
        }

        /// <summary>
        /// Input indices 0 to 5 follow registration order and must stay in step with the GetData
        /// indices in SolveInstance. Each input has a default, so the component still solves when
        /// inputs are unwired.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("ImgPath", "P", "Image file path", GH_ParamAccess.item, string.Empty);
            // Values outside 0 to 1 are clamped in RunScript rather than rejected.
            p.AddNumberParameter("Level", "L", "Threshold / detail level 0-1", GH_ParamAccess.item, 0.50);
            // Zero or a negative value disables downscaling in LoadBitmapScaled24bpp.
            p.AddIntegerParameter("MaxWidth", "W", "Maximum image width used for processing", GH_ParamAccess.item, 800);
            // A negative radius is treated as zero, and zero skips the blur pass.
            p.AddIntegerParameter("BlurRadius", "R", "Small blur radius before processing", GH_ParamAccess.item, 0);
            // A value within 1e-9 of 1 skips the gamma pass.
            p.AddNumberParameter("Gamma", "G", "Gamma correction value", GH_ParamAccess.item, 1.0);
            // False walks vertical columns; true walks horizontal rows.
            p.AddBooleanParameter("RowMode", "R", "Use row based ribbon mode", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // A list output, so each emitted run becomes its own curve item.
            p.AddCurveParameter("Curves", "C", "Generated curve output", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The locals start at the same values as the registered defaults.
            string ImgPath = string.Empty;
            double Level = 0.50;
            int MaxWidth = 800;
            int BlurRadius = 0;
            double Gamma = 1.0;
            bool RowMode = false;
            // Declared as object so the output code below can handle either a list or a single
            // value.
            object Curves = null;

            DA.GetData(0, ref ImgPath);
            DA.GetData(1, ref Level);
            DA.GetData(2, ref MaxWidth);
            DA.GetData(3, ref BlurRadius);
            DA.GetData(4, ref Gamma);
            DA.GetData(5, ref RowMode);

            RunScript(ImgPath, Level, MaxWidth, BlurRadius, Gamma, RowMode, out Curves);

            // On a normal return RunScript hands back a List<Curve>, possibly empty, which takes
            // the list branch. The string check keeps a text value, which is itself enumerable,
            // from being split into characters.
            var enumerable = Curves as IEnumerable;
            if (enumerable != null && !(Curves is string))
            {
                var gooList = new List<object>();
                foreach (var item in enumerable)
                    gooList.Add(item);
                DA.SetDataList(0, gooList);
            }
            else
            {
                DA.SetData(0, Curves);
            }
        }

        /// <summary>
        /// Runs the whole pipeline and appends each curve to outCrvs. Curves is bound to that list
        /// before the early returns, so a blank or missing path gives an empty list rather than
        /// null.
        /// </summary>
        private void RunScript(string ImgPath, double Level, int MaxWidth, int BlurRadius, double Gamma, bool RowMode, out object Curves)
        {
            var outCrvs = new List<Curve>(4096);
            Curves = outCrvs;

            if (string.IsNullOrWhiteSpace(ImgPath)) return;
            if (!System.IO.File.Exists(ImgPath)) return;

            // Level drives every strip parameter below, so it is clamped to 0..1 first.
            if (Level < 0.0) Level = 0.0;
            if (Level > 1.0) Level = 1.0;

            int blurRadius = BlurRadius < 0 ? 0 : BlurRadius;

            // Tolerance for curve simplification: the active document's absolute tolerance when a
            // document is open and that value is above RhinoMath.ZeroTolerance, otherwise 0.001.
            double tol = 0.001;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                double atm = doc.ModelAbsoluteTolerance;
                if (atm > RhinoMath.ZeroTolerance)
                    tol = atm;
            }

            Bitmap bmp = null;
            try
            {
                // The bitmap is disposed in the finally block even if a later stage throws. G is a
                // separate byte grid indexed [row, column].
                bmp = LoadBitmapScaled24bpp(ImgPath, MaxWidth);

                byte[,] G;
                int w, h;
                Gray255(bmp, out G, out w, out h);

                if (blurRadius > 0)
                    G = BlurBoxFast(G, blurRadius);

                if (Math.Abs(Gamma - 1.0) > 1e-9)
                    G = GammaLUT(G, Gamma);

                // Contrast is always stretched between the 2nd and 98th percentiles, so the
                // threshold and the detail values see close to a full 0 to 255 range.
                G = AutoContrast(G, 0.02, 0.98);

                int[] hist = BuildHist(G);
                int otsuThr = OtsuThreshold(hist, (long)w * (long)h);
                // cnt0 counts pixels at or below the Otsu level, and cnt1 counts the rest. The
                // smaller class is taken as the foreground, so a mostly light image with dark
                // lines has fgIsDark true.
                long cnt0 = 0;
                for (int i = 0; i <= otsuThr; i++)
                    cnt0 += hist[i];
                long cnt1 = (long)w * (long)h - cnt0;
                bool fgIsDark = cnt0 <= cnt1;
                // smaller is the smaller class's share of all pixels, and it picks how far the
                // threshold is pushed. For example, a 30% class gives 4 and a 45% class gives 10.
                double smaller = Math.Min(cnt0, cnt1) / Math.Max(1.0, (double)w * (double)h);
                double biasDelta = 0.0;
                if (smaller > 0.55) biasDelta = 18;
                else if (smaller > 0.40) biasDelta = 10;
                else biasDelta = 4;

                // Moving the threshold away from the foreground side shrinks the mask. With dark
                // foreground and Otsu at 120, a bias of 4 keeps only pixels at 116 or darker. The
                // result is clamped to 0..255.
                int thr = otsuThr;
                if (fgIsDark)
                    thr = Math.Max(0, Math.Min(255, (int)Math.Round(otsuThr - biasDelta)));
                else
                    thr = Math.Max(0, Math.Min(255, (int)Math.Round(otsuThr + biasDelta)));

                // One pixel is left out at each edge so that neighbour reads and rounded indices
                // stay inside the grid. The crossing helpers hard-code the same margin.
                int margin = 1;

                // Strip spacing in pixels shrinks as Level rises. Level 0 gives 7 and Level 1
                // gives 2. Level 0.5 gives 4.5, which Math.Round takes to the even value 4.
                int stripH = (int)Math.Round(7.0 - 5.0 * Level);
                if (stripH < 2) stripH = 2;
                if (stripH > 12) stripH = 12;

                // Sample step along a strip. Level 0 gives 2; Level 0.5 and Level 1 give 1.3 and
                // 0.6, which both round to 1.
                int sample = (int)Math.Round(2.0 - 1.4 * Level);
                if (sample < 1) sample = 1;
                if (sample > 10) sample = 10;

                // Weight of the neighbour gradient against plain darkness in DetailFast01. It runs
                // from 0.18 at Level 0 to 0.68 at Level 1.
                double edgeK = 0.18 + 0.50 * Level;
                if (edgeK < 0.1) edgeK = 0.1;
                if (edgeK > 0.8) edgeK = 0.8;

                // Exponent applied to the detail value. At Level 0 it is 1.42, which suppresses
                // faint detail; at Level 1 it is 0.72, which lifts it.
                double power = 0.72 + 0.70 * (1.0 - Level);

                // Unsharp strength, from 0.30 at Level 0 to 0.85 at Level 1.
                double sharpK = 0.30 + 0.55 * Level;
                if (sharpK > 0.90) sharpK = 0.90;

                // Displacement amplitude in pixels, capped at 62% of the strip spacing. For
                // example, Level 0.5 with stripH 4 gives 4 × 0.755 = 3.02, which the cap lowers to
                // 2.48.
                double amp = stripH * (0.48 + 0.55 * Level);
                if (amp > stripH * 0.62) amp = stripH * 0.62;
                if (amp < 0.3) amp = 0.3;

                // With Level 0.5 and stripH 4, the wave length is 4 × 3.8 = 15.2 px, so kx is
                // about 0.413 rad/px. kx2 is a second harmonic at half that wavelength.
                double waveLen = stripH * (5.4 - 3.2 * Level);
                if (waveLen < 5.5) waveLen = 5.5;
                if (waveLen > 52.0) waveLen = 52.0;
                double kx = (2 * Math.PI) / waveLen;
                double kx2 = 2.0 * kx;

                // RDP tolerance for EmitSegment in pixels. With sample 1 at Level 0.5 it is 0.17,
                // and it never drops below 0.10.
                double minSegLen = Math.Max(0.10, sample * (0.14 + 0.06 * (1.0 - Level)));

                // Scratch lists are cleared and reused for every strip. vLine keeps the detail
                // values in walk order for the k loop, while RobustRange sorts vSorted in place,
                // which is why each value is stored twice.
                List<Point3d> pts = new List<Point3d>(4096);
                List<double> vLine = new List<double>(4096);
                List<double> vSorted = new List<double>(4096);
                List<Point3d> segImg = new List<Point3d>(512);

                // Strips start one margin in and step by stripH. rowSeq alternates the walk
                // direction, so consecutive strips run back and forth.
                if (RowMode)
                {
                    int rowSeq = 0;
                    for (int y0 = margin; y0 <= h - 1 - margin; y0 += stripH, rowSeq++)
                    {
                        bool leftToRight = (rowSeq % 2 == 0);

                        pts.Clear(); vLine.Clear(); vSorted.Clear();

                        double phase0, phase1;
                        // Each strip gets a fixed pseudo-random phase in [0, 2π) that depends only
                        // on its base coordinate. Reruns with the same inputs therefore reproduce
                        // the same waves, while adjacent strips do not line up.
                        phase0 = Frac(Math.Sin((y0 + 19) * 0.17321) * 43758.5453) * Math.PI * 2.0;
                        phase1 = Frac(Math.Sin((y0 + 61) * 0.11731) * 15731.7431) * Math.PI * 2.0;

                        if (leftToRight)
                            BuildRow(G, w, margin, sample, y0, edgeK, power, sharpK, pts, vLine, vSorted);
                        else
                            BuildRowReverse(G, w, margin, sample, y0, edgeK, power, sharpK, pts, vLine, vSorted);

                        // A strip with fewer than 8 samples, such as one in a very narrow image,
                        // produces no curve.
                        if (pts.Count < 8) continue;

                        double lo, hi;
                        // lo and hi are the strip's 6th and 94th percentile detail values. This
                        // makes the normalisation per strip, so a few outliers do not flatten the
                        // rest.
                        RobustRange(vSorted, out lo, out hi);
                        double inv = 1.0 / Math.Max(1e-9, hi - lo);

                        // Segment state for this strip. isOpen means segImg holds an unfinished
                        // run over foreground, and prevValid means a previous displaced point
                        // exists for crossing searches.
                        segImg.Clear();
                        bool isOpen = false;
                        bool prevValid = false;
                        double prevX = 0, prevY = 0;

                        for (int k = 0; k < pts.Count; k++)
                        {
                            // The mask is read on the strip's base row at the rounded sample x,
                            // not at the displaced y, so a run's extent follows the image along
                            // the base line.
                            double x_img = pts[k].X;
                            int ix = (int)Math.Round(x_img);
                            if (ix < margin) ix = margin;
                            if (ix > w - 1 - margin) ix = w - 1 - margin;

                            bool isFg = IsForeground(G[y0, ix], fgIsDark, thr);

                            double vv = (vLine[k] - lo) * inv;
                            if (vv < 0) vv = 0;
                            if (vv > 1) vv = 1;

                            // The sigmoid with steepness 7 separates mid-range detail more sharply
                            // into low and high.
                            vv = Sigmoid01(vv, 7.0);

                            // modv stays within ±1.28, because the second harmonic is weighted
                            // 0.28.
                            double modv = (Math.Sin(kx * x_img + phase0) + 0.28 * Math.Sin(kx2 * x_img + phase1));
                            double a = vv * 2.0 - 1.0;

                            // Detail sets the offset from the base line: vv 0 gives y0 − 0.62·amp,
                            // and vv 1 gives y0 + amp·(0.62 + 0.38·modv). Because the wave term is
                            // scaled by vv, low-detail areas stay nearly straight.
                            double y_img = y0 + amp * (0.62 * a + 0.38 * vv * modv);

                            // The first sample only seeds prevX and prevY. It opens a run directly
                            // when it is already on foreground, because no crossing can be
                            // searched without a previous point.
                            if (!prevValid)
                            {
                                prevValid = true;
                                prevX = x_img;
                                prevY = y_img;

                                if (isFg)
                                {
                                    isOpen = true;
                                    segImg.Clear();
                                    segImg.Add(new Point3d(x_img, y_img, 0));
                                }
                            }
                            else
                            {
                                if (isFg)
                                {
                                    // Entering foreground: the run starts at the bisected mask
                                    // edge between the previous and current points, or at the
                                    // current point when bisection finds no change.
                                    if (!isOpen)
                                    {
                                        double xc = prevX, yc = prevY;
                                        if (CrossAtMaskRow(G, y0, fgIsDark, thr, prevX, prevY, x_img, y_img, out xc, out yc))
                                        {
                                            segImg.Clear();
                                            segImg.Add(new Point3d(xc, yc, 0));
                                        }
                                        else
                                        {
                                            segImg.Clear();
                                            segImg.Add(new Point3d(x_img, y_img, 0));
                                        }
                                        isOpen = true;
                                    }

                                    segImg.Add(new Point3d(x_img, y_img, 0));
                                }
                                else if (isOpen)
                                {
                                    double xc = x_img, yc = y_img;
                                    if (CrossAtMaskRow(G, y0, fgIsDark, thr, prevX, prevY, x_img, y_img, out xc, out yc))
                                        segImg.Add(new Point3d(xc, yc, 0));

                                    EmitSegment(segImg, h, outCrvs, tol, minSegLen);
                                    segImg.Clear();
                                    isOpen = false;
                                }

                                // The previous point advances on every sample, foreground or not,
                                // so each crossing search spans exactly one step.
                                prevX = x_img;
                                prevY = y_img;
                            }
                        }

                        // A run still open at the strip end is emitted only when it has 6 or more
                        // points, the same minimum that EmitSegment applies.
                        if (isOpen && segImg.Count >= 6)
                        {
                            EmitSegment(segImg, h, outCrvs, tol, minSegLen);
                            segImg.Clear();
                        }
                    }
                }
                else
                {
                    // Column mode mirrors the row branch with x and y swapped. Strips are vertical
                    // base columns x0, samples run along y, displacement is applied to x, and
                    // topDown alternates per column.
                    int colSeq = 0;
                    for (int x0 = margin; x0 <= w - 1 - margin; x0 += stripH, colSeq++)
                    {
                        bool topDown = (colSeq % 2 == 0);

                        pts.Clear(); vLine.Clear(); vSorted.Clear();

                        double phase0, phase1;
                        phase0 = Frac(Math.Sin((x0 + 19) * 0.17321) * 43758.5453) * Math.PI * 2.0;
                        phase1 = Frac(Math.Sin((x0 + 61) * 0.11731) * 15731.7431) * Math.PI * 2.0;

                        if (topDown)
                            BuildCol(G, h, margin, sample, x0, edgeK, power, sharpK, pts, vLine, vSorted);
                        else
                            BuildColReverse(G, h, margin, sample, x0, edgeK, power, sharpK, pts, vLine, vSorted);

                        if (pts.Count < 8) continue;

                        double lo, hi;
                        RobustRange(vSorted, out lo, out hi);
                        double inv = 1.0 / Math.Max(1e-9, hi - lo);

                        segImg.Clear();
                        bool isOpen = false;
                        bool prevValid = false;
                        double prevX = 0, prevY = 0;

                        for (int k = 0; k < pts.Count; k++)
                        {
                            double y_img = pts[k].Y;
                            int iy = (int)Math.Round(y_img);
                            if (iy < margin) iy = margin;
                            if (iy > h - 1 - margin) iy = h - 1 - margin;

                            // As in row mode, the mask is tested on the base column, not at the
                            // displaced x.
                            bool isFg = IsForeground(G[iy, x0], fgIsDark, thr);

                            double vv = (vLine[k] - lo) * inv;
                            if (vv < 0) vv = 0;
                            if (vv > 1) vv = 1;

                            vv = Sigmoid01(vv, 7.0);

                            double modv = (Math.Sin(kx * y_img + phase0) + 0.28 * Math.Sin(kx2 * y_img + phase1));
                            double a = vv * 2.0 - 1.0;

                            // The same displacement formula as in row mode, applied sideways in x.
                            double x_img = x0 + amp * (0.62 * a + 0.38 * vv * modv);

                            if (!prevValid)
                            {
                                prevValid = true;
                                prevX = x_img;
                                prevY = y_img;

                                if (isFg)
                                {
                                    isOpen = true;
                                    segImg.Clear();
                                    segImg.Add(new Point3d(x_img, y_img, 0));
                                }
                            }
                            else
                            {
                                if (isFg)
                                {
                                    if (!isOpen)
                                    {
                                        double xc = prevX, yc = prevY;
                                        if (CrossAtMaskCol(G, x0, fgIsDark, thr, prevX, prevY, x_img, y_img, out xc, out yc))
                                        {
                                            segImg.Clear();
                                            segImg.Add(new Point3d(xc, yc, 0));
                                        }
                                        else
                                        {
                                            segImg.Clear();
                                            segImg.Add(new Point3d(x_img, y_img, 0));
                                        }
                                        isOpen = true;
                                    }

                                    segImg.Add(new Point3d(x_img, y_img, 0));
                                }
                                else if (isOpen)
                                {
                                    double xc = x_img, yc = y_img;
                                    if (CrossAtMaskCol(G, x0, fgIsDark, thr, prevX, prevY, x_img, y_img, out xc, out yc))
                                        segImg.Add(new Point3d(xc, yc, 0));

                                    // EmitSegment still receives h, because the Y flip into Rhino
                                    // coordinates applies in both modes.
                                    EmitSegment(segImg, h, outCrvs, tol, minSegLen);
                                    segImg.Clear();
                                    isOpen = false;
                                }

                                prevX = x_img;
                                prevY = y_img;
                            }
                        }

                        if (isOpen && segImg.Count >= 6)
                        {
                            EmitSegment(segImg, h, outCrvs, tol, minSegLen);
                            segImg.Clear();
                        }
                    }
                }

                Curves = outCrvs;
            }
            finally
            {
                // Disposes the working bitmap on every exit path, including exceptions.
                if (bmp != null) bmp.Dispose();
            }
        }

        /// <summary>
        /// Both comparisons are inclusive, so a pixel exactly at thr counts as foreground in either
        /// polarity.
        /// </summary>
        private bool IsForeground(byte g, bool fgIsDark, int thr)
        {
            if (fgIsDark) return (int)g <= thr;
            return (int)g >= thr;
        }

        /// <summary>
        /// Finds where the mask changes between two consecutive samples by bisecting t along the
        /// step from (x0, yA) to (x1, yB), reading the mask on row y0 at the rounded x. After 8
        /// halvings the bracket is 1/256 of the step; its midpoint is returned, and the same t
        /// interpolates y. It returns false, and the caller ignores the outputs, when both end
        /// pixels share a class or the step has no x extent.
        /// </summary>
        private bool CrossAtMaskRow(byte[,] G, int y0, bool fgIsDark, int thr,
                                    double x0, double yA, double x1, double yB,
                                    out double xo, out double yo)
        {
            xo = x1; yo = yB;

            int w = G.GetLength(1);
            int margin = 1;

            // Indices are clamped to the margin band the same way as in RunScript, so the
            // endpoints classify as the caller saw them.
            int ix0 = (int)Math.Round(x0); if (ix0 < margin) ix0 = margin; if (ix0 > w - 1 - margin) ix0 = w - 1 - margin;
            int ix1 = (int)Math.Round(x1); if (ix1 < margin) ix1 = margin; if (ix1 > w - 1 - margin) ix1 = w - 1 - margin;

            bool b0 = IsForeground(G[y0, ix0], fgIsDark, thr);
            bool b1 = IsForeground(G[y0, ix1], fgIsDark, thr);

            if (b0 == b1) return false;

            double dx = x1 - x0;
            if (Math.Abs(dx) < 1e-12) return false;

            double lo = 0.0, hi = 1.0;

            for (int it = 0; it < 8; it++)
            {
                double tm = 0.5 * (lo + hi);
                double xm = x0 + dx * tm;
                int ixm = (int)Math.Round(xm);
                if (ixm < margin) ixm = margin;
                if (ixm > w - 1 - margin) ixm = w - 1 - margin;

                bool bm = IsForeground(G[y0, ixm], fgIsDark, thr);
                // Whichever half keeps the start class moves lo, so the change stays bracketed
                // between lo and hi.
                if (bm == b0) lo = tm; else hi = tm;
            }

            double t = 0.5 * (lo + hi);
            xo = x0 + dx * t;
            yo = yA + (yB - yA) * t;
            return true;
        }

        /// <summary>
        /// Column counterpart of CrossAtMaskRow. It bisects along y on base column x0 and
        /// interpolates x from xA to xB with the same t. Here x0 is the column index, and y0 and y1
        /// are the two sample rows.
        /// </summary>
        private bool CrossAtMaskCol(byte[,] G, int x0, bool fgIsDark, int thr,
                                    double xA, double y0, double xB, double y1,
                                    out double xo, out double yo)
        {
            xo = xB; yo = y1;

            int h = G.GetLength(0);
            int margin = 1;

            int iy0 = (int)Math.Round(y0); if (iy0 < margin) iy0 = margin; if (iy0 > h - 1 - margin) iy0 = h - 1 - margin;
            int iy1 = (int)Math.Round(y1); if (iy1 < margin) iy1 = margin; if (iy1 > h - 1 - margin) iy1 = h - 1 - margin;

            bool b0 = IsForeground(G[iy0, x0], fgIsDark, thr);
            bool b1 = IsForeground(G[iy1, x0], fgIsDark, thr);

            if (b0 == b1) return false;

            double dy = y1 - y0;
            if (Math.Abs(dy) < 1e-12) return false;

            double lo = 0.0, hi = 1.0;

            for (int it = 0; it < 8; it++)
            {
                double tm = 0.5 * (lo + hi);
                double ym = y0 + dy * tm;
                int iym = (int)Math.Round(ym);
                if (iym < margin) iym = margin;
                if (iym > h - 1 - margin) iym = h - 1 - margin;

                bool bm = IsForeground(G[iym, x0], fgIsDark, thr);
                if (bm == b0) lo = tm; else hi = tm;
            }

            double t = 0.5 * (lo + hi);
            yo = y0 + dy * t;
            xo = xA + (xB - xA) * t;
            return true;
        }

        /// <summary>
        /// Turns one run of image-space points into a curve. It simplifies with RDP at tolerance
        /// eps, then flips Y as y' = h − y so that image rows, which grow downward, map to Rhino's
        /// upward Y. It then fits a degree-3 curve and appends it. Runs under 6 points are dropped,
        /// and if simplification leaves under 6 points the unsimplified run is used instead.
        /// </summary>
        private void EmitSegment(List<Point3d> segImg, int h, List<Curve> outCrvs, double tol, double eps)
        {
            if (segImg == null || segImg.Count < 6) return;

            List<Point3d> simp = Rdp2D(segImg, eps);
            if (simp == null || simp.Count < 6) simp = segImg;

            var seg = new List<Point3d>(simp.Count);
            for (int k = 0; k < simp.Count; k++)
                seg.Add(new Point3d(simp[k].X, h - simp[k].Y, 0));

            // The points serve as control points, so the curve smooths the run rather than passing
            // through it. Interpolation through the points is the fallback when that curve is null
            // or invalid.
            Curve crv = Curve.CreateControlPointCurve(seg, 3);
            if (crv == null || !crv.IsValid)
                crv = Curve.CreateInterpolatedCurve(seg, 3);
            if (crv == null || !crv.IsValid) return;

            crv.Simplify(CurveSimplifyOptions.All, tol, tol);
            outCrvs.Add(crv);
        }

        /// <summary>
        /// Counts each grey level over the whole grid into 256 bins.
        /// </summary>
        private int[] BuildHist(byte[,] G)
        {
            int h = G.GetLength(0);
            int w = G.GetLength(1);
            int[] hist = new int[256];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    hist[(int)G[y, x]]++;
            return hist;
        }

        /// <summary>
        /// Otsu search: for each t, levels 0..t form the background, and the t that maximises
        /// wB·wF·(mB − mF)² wins. Ties keep the lowest t, since only a strictly larger value
        /// replaces the best. A grid with a single grey level breaks out at its one non-empty bin
        /// and returns the starting 127.
        /// </summary>
        private int OtsuThreshold(int[] hist, long total)
        {
            double sum = 0;
            for (int i = 0; i < 256; i++) sum += (double)i * (double)hist[i];

            double sumB = 0;
            long wB = 0, wF = 0;
            double between = -1.0;
            int threshold = 127;

            for (int t = 0; t < 256; t++)
            {
                wB += hist[t];
                // Empty leading bins are skipped so that mB never divides by zero.
                if (wB == 0) continue;
                wF = total - wB;
                // Once every pixel is in the background, no later t can split them.
                if (wF == 0) break;

                sumB += (double)t * (double)hist[t];

                double mB = sumB / wB;
                double mF = (sum - sumB) / wF;

                double val = (double)wB * (double)wF * (mB - mF) * (mB - mF);
                if (val > between)
                {
                    between = val;
                    threshold = t;
                }
            }
            return threshold;
        }

        /// <summary>
        /// Logistic curve centred at 0.5 with steepness k, and inputs at or beyond 0 or 1 return
        /// exactly 0 or 1. For example, 0.8 gives t = 2.1 and about 0.89, and 0.2 gives about 0.11.
        /// </summary>
        private double Sigmoid01(double x, double k)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            double t = (x - 0.5) * k;
            return 1.0 / (1.0 + Math.Exp(-t));
        }

        /// <summary>
        /// Linear stretch between quantiles. vLow is the first level whose cumulative count reaches
        /// lowQ·total, and vHigh is the level, counted from the top, at which at most highQ·total
        /// pixels lie below it. For example, with vLow 20 and vHigh 220, level 120 maps to
        /// 100/200·255 = 127.5, which Math.Round takes to 128.
        /// </summary>
        private byte[,] AutoContrast(byte[,] G, double lowQ, double highQ)
        {
            int h = G.GetLength(0), w = G.GetLength(1);

            int[] hist = new int[256];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    hist[(int)G[y, x]]++;

            long total = (long)h * (long)w;

            long qLowCnt = (long)Math.Round(total * lowQ);
            long qHighCnt = (long)Math.Round(total * highQ);

            int vLow = 0;
            long acc = 0;
            for (int i = 0; i < 256; i++)
            {
                acc += hist[i];
                if (acc >= qLowCnt) { vLow = i; break; }
            }

            int vHigh = 255;
            acc = 0;
            for (int i = 255; i >= 0; i--)
            {
                acc += hist[i];
                if (total - acc <= qHighCnt) { vHigh = i; break; }
            }

            // A range of two levels or less returns the input grid itself instead of stretching a
            // near-flat image.
            if (vHigh <= vLow + 2) return G;

            byte[] map = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                if (i <= vLow) map[i] = 0;
                else if (i >= vHigh) map[i] = 255;
                else
                {
                    int vv = (int)Math.Round((i - vLow) / (double)(vHigh - vLow) * 255.0);
                    if (vv < 0) vv = 0;
                    if (vv > 255) vv = 255;
                    map[i] = (byte)vv;
                }
            }

            var outB = new byte[h, w];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    outB[y, x] = map[(int)G[y, x]];

            return outB;
        }

        /// <summary>
        /// Sorts the list in place and returns the values at about the 6th and 94th percentiles.
        /// For example, n = 100 gives indices round(5.94) = 6 and round(93.06) = 93. If that pair
        /// is degenerate it widens to the full min–max, and with under 16 values or a flat list it
        /// returns 0..1.
        /// </summary>
        private void RobustRange(List<double> sorted, out double lo, out double hi)
        {
            lo = 0;
            hi = 1;
            if (sorted == null || sorted.Count < 16) return;

            sorted.Sort();
            int n = sorted.Count;

            int i0 = (int)Math.Round(0.06 * (n - 1));
            int i1 = (int)Math.Round(0.94 * (n - 1));
            if (i0 < 0) i0 = 0;
            if (i1 < 0) i1 = 0;
            if (i0 >= n) i0 = n - 1;
            if (i1 >= n) i1 = n - 1;
            if (i1 <= i0)
            {
                i0 = 0;
                i1 = n - 1;
            }

            lo = sorted[i0];
            hi = sorted[i1];

            if (hi <= lo + 1e-6)
            {
                lo = sorted[0];
                hi = sorted[n - 1];
                if (hi <= lo + 1e-6)
                {
                    lo = 0.0;
                    hi = 1.0;
                }
            }
        }

        /// <summary>
        /// Scores one sample from 0 to 1. The centre is sharpened against the mean of its
        /// neighbours, inverted so darker means more detail, blended by edgeK with the absolute
        /// neighbour difference, then raised to power. For example, g 100, neighbours 80 and 140,
        /// sharpK 0.575, edgeK 0.43 and power 1.07 give: mean 110, sharp 94.25, detail 0.630, grad
        /// 0.235, blend 0.460, result about 0.436. Swapping the two neighbours gives the same
        /// value.
        /// </summary>
        private double DetailFast01(int g, int prevG, int nextG, double edgeK, double power, double sharpK)
        {
            double blur = 0.5 * (prevG + nextG);
            double sharp = g + sharpK * (g - blur);

            if (sharp < 0) sharp = 0;
            if (sharp > 255) sharp = 255;

            double detail = (255.0 - sharp) / 255.0;
            double grad = Math.Abs(nextG - prevG) / 255.0;

            double u = (1.0 - edgeK) * detail + edgeK * grad;
            if (u < 0) u = 0;
            if (u > 1) u = 1;

            u = Math.Pow(u, power);
            if (u < 0) u = 0;
            if (u > 1) u = 1;

            return u;
        }

        /// <summary>
        /// Samples row y0 left to right every sample pixels inside the margin band. It records the
        /// base-line point (x, y0) and its detail value in both value lists. Neighbours sit sample
        /// pixels away and are clamped to the band ends, so the end samples compare against
        /// themselves on one side.
        /// </summary>
        private void BuildRow(byte[,] G, int w, int margin, int sample, int y0,
                              double edgeK, double power, double sharpK,
                              List<Point3d> pts, List<double> vLine, List<double> vSorted)
        {
            int xStart = margin;
            int xEnd = w - 1 - margin;

            for (int x = xStart; x <= xEnd; x += sample)
            {
                int x2 = x - sample; if (x2 < xStart) x2 = xStart;
                int x3 = x + sample; if (x3 > xEnd) x3 = xEnd;

                int b = (int)G[y0, x2];
                int g = (int)G[y0, x];
                int t = (int)G[y0, x3];

                double u = DetailFast01(g, b, t, edgeK, power, sharpK);

                pts.Add(new Point3d(x, y0, 0));
                vLine.Add(u);
                vSorted.Add(u);
            }
        }

        /// <summary>
        /// Walks from the right end, so sample positions align to that end. With band 1..10 and
        /// sample 2, forward visits 1, 3, …, 9 and reverse visits 10, 8, …, 2.
        /// </summary>
        private void BuildRowReverse(byte[,] G, int w, int margin, int sample, int y0,
                                     double edgeK, double power, double sharpK,
                                     List<Point3d> pts, List<double> vLine, List<double> vSorted)
        {
            int xStart = margin;
            int xEnd = w - 1 - margin;

            for (int x = xEnd; x >= xStart; x -= sample)
            {
                int x2 = x + sample; if (x2 > xEnd) x2 = xEnd;
                int x3 = x - sample; if (x3 < xStart) x3 = xStart;

                int b = (int)G[y0, x2];
                int g = (int)G[y0, x];
                int t = (int)G[y0, x3];

                double u = DetailFast01(g, b, t, edgeK, power, sharpK);

                pts.Add(new Point3d(x, y0, 0));
                vLine.Add(u);
                vSorted.Add(u);
            }
        }

        /// <summary>
        /// Column version of BuildRow on column x0, walking down the image rows.
        /// </summary>
        private void BuildCol(byte[,] G, int h, int margin, int sample, int x0,
                              double edgeK, double power, double sharpK,
                              List<Point3d> pts, List<double> vLine, List<double> vSorted)
        {
            int yTop = margin;
            int yBot = h - 1 - margin;

            for (int y = yTop; y <= yBot; y += sample)
            {
                int y2 = y - sample; if (y2 < yTop) y2 = yTop;
                int y3 = y + sample; if (y3 > yBot) y3 = yBot;

                int b = (int)G[y2, x0];
                int g = (int)G[y, x0];
                int t = (int)G[y3, x0];

                double u = DetailFast01(g, b, t, edgeK, power, sharpK);

                pts.Add(new Point3d(x0, y, 0));
                vLine.Add(u);
                vSorted.Add(u);
            }
        }

        /// <summary>
        /// Bottom-up counterpart of BuildCol, with sample positions aligned to the bottom end of
        /// the band.
        /// </summary>
        private void BuildColReverse(byte[,] G, int h, int margin, int sample, int x0,
                                     double edgeK, double power, double sharpK,
                                     List<Point3d> pts, List<double> vLine, List<double> vSorted)
        {
            int yTop = margin;
            int yBot = h - 1 - margin;

            for (int y = yBot; y >= yTop; y -= sample)
            {
                int y2 = y + sample; if (y2 > yBot) y2 = yBot;
                int y3 = y - sample; if (y3 < yTop) y3 = yTop;

                int b = (int)G[y2, x0];
                int g = (int)G[y, x0];
                int t = (int)G[y3, x0];

                double u = DetailFast01(g, b, t, edgeK, power, sharpK);

                pts.Add(new Point3d(x0, y, 0));
                vLine.Add(u);
                vSorted.Add(u);
            }
        }

        /// <summary>
        /// Iterative Ramer–Douglas–Peucker in the XY plane, using a stack of index pairs instead of
        /// recursion. Each span finds its interior point farthest from the clamped chord; if the
        /// squared distance exceeds eps², that point is kept and both halves are queued. Endpoints
        /// are always kept, and input under 3 points is returned as the same list.
        /// </summary>
        private List<Point3d> Rdp2D(List<Point3d> pts, double eps)
        {
            if (pts == null) return null;
            int n = pts.Count;
            if (n < 3) return pts;

            double eps2 = eps * eps;

            bool[] keep = new bool[n];
            keep[0] = true;
            keep[n - 1] = true;
            var stack = new Stack<int>(128);
            stack.Push(0);
            stack.Push(n - 1);

            while (stack.Count > 0)
            {
                // Pairs are pushed as a then b, so they pop in reverse order.
                int b = stack.Pop();
                int a = stack.Pop();

                double maxD2 = -1.0;
                int idx = -1;

                var A = pts[a];
                var B = pts[b];

                double vx = B.X - A.X, vy = B.Y - A.Y;
                double len2 = vx * vx + vy * vy;

                for (int i = a + 1; i < b; i++)
                {
                    var P = pts[i];

                    double d2;
                    // A chord of near-zero length falls back to plain distance from A.
                    if (len2 < 1e-12)
                    {
                        double dx = P.X - A.X, dy = P.Y - A.Y;
                        d2 = dx * dx + dy * dy;
                    }
                    else
                    {
                        double t = ((P.X - A.X) * vx + (P.Y - A.Y) * vy) / len2;
                        if (t < 0) t = 0;
                        if (t > 1) t = 1;
                        double xp = A.X + t * vx, yp = A.Y + t * vy;
                        double dx = P.X - xp, dy = P.Y - yp;
                        d2 = dx * dx + dy * dy;
                    }

                    if (d2 > maxD2)
                    {
                        maxD2 = d2;
                        idx = i;
                    }
                }

                // A span whose farthest point lies within eps is dropped whole, as is a span with
                // no interior point, where idx stays −1.
                if (idx >= 0 && maxD2 > eps2)
                {
                    keep[idx] = true;
                    stack.Push(a); stack.Push(idx);
                    stack.Push(idx); stack.Push(b);
                }
            }

            var outPts = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
                if (keep[i]) outPts.Add(pts[i]);

            if (outPts.Count < 2) return null;
            return outPts;
        }

        /// <summary>
        /// Fractional part in [0, 1), also for negative input; for example, −0.25 gives 0.75.
        /// </summary>
        private double Frac(double x) { return x - Math.Floor(x); }

        /// <summary>
        /// Returns a new 24-bit RGB bitmap owned by the caller, redrawn with bicubic interpolation,
        /// and disposes the file bitmap on return. Images wider than maxw are scaled to that width
        /// keeping aspect, so 1600 × 1200 with maxw 800 becomes 800 × 600. The fixed pixel format
        /// is what lets Gray255 read three bytes per pixel.
        /// </summary>
        private Bitmap LoadBitmapScaled24bpp(string path, int maxw)
        {
            using (var src = new Bitmap(path))
            {
                int w0 = src.Width, h0 = src.Height;

                if (maxw > 0 && w0 > maxw)
                {
                    double scale = (double)maxw / w0;
                    int nw = maxw;
                    int nh = (int)Math.Round(h0 * scale);

                    var dst = new Bitmap(nw, nh, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(dst))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, nw, nh);
                    }

                    return dst;
                }

                var dst2 = new Bitmap(w0, h0, PixelFormat.Format24bppRgb);
                using (var g2 = Graphics.FromImage(dst2))
                {
                    g2.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g2.DrawImage(src, 0, 0, w0, h0);
                }

                return dst2;
            }
        }

        /// <summary>
        /// Locks the bitmap as 24bpp, copies the whole padded buffer once, then walks each row from
        /// its stride offset, since stride can exceed 3·w. Bytes come in B, G, R order. Grey uses
        /// the weights 0.299, 0.587 and 0.114 plus 0.5 for rounding, so pure red 255 gives 76.2 and
        /// becomes 76.
        /// </summary>
        private void Gray255(Bitmap bmp, out byte[,] G, out int w, out int h)
        {
            w = bmp.Width;
            h = bmp.Height;
            G = new byte[h, w];

            var rect = new Rectangle(0, 0, w, h);
            var bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            try
            {
                int stride = bd.Stride;
                int padded = stride * h;
                byte[] raw = new byte[padded];
                Marshal.Copy(bd.Scan0, raw, 0, padded);

                for (int y = 0; y < h; y++)
                {
                    int row = y * stride;
                    int o = 0;
                    for (int x = 0; x < w; x++)
                    {
                        byte b = raw[row + o + 0];
                        byte g = raw[row + o + 1];
                        byte r = raw[row + o + 2];
                        int v = (int)(0.299 * r + 0.587 * g + 0.114 * b + 0.5);
                        if (v < 0) v = 0;
                        if (v > 255) v = 255;
                        G[y, x] = (byte)v;
                        o += 3;
                    }
                }
            }
            finally
            {
                // UnlockBits runs in finally, so the bitmap is unlocked even if the copy throws.
                bmp.UnlockBits(bd);
            }
        }

        /// <summary>
        /// Box blur of radius r using a summed-area table with a zero first row and column, so each
        /// window sum costs four lookups whatever r is. Windows are clipped at the edges and
        /// averaged over the clipped area: with r = 1, a corner pixel averages 4 pixels and an
        /// interior one averages 9.
        /// </summary>
        private byte[,] BlurBoxFast(byte[,] G, int r)
        {
            if (r <= 0) return G;

            int h = G.GetLength(0), w = G.GetLength(1);
            var integral = new int[h + 1, w + 1];

            for (int y = 1; y <= h; y++)
            {
                int runningSum = 0;
                for (int x = 1; x <= w; x++)
                {
                    runningSum += (int)G[y - 1, x - 1];
                    // integral[y, x] sums all pixels in rows below y and columns below x: the
                    // entry above plus this row's running sum.
                    integral[y, x] = integral[y - 1, x] + runningSum;
                }
            }

            var outB = new byte[h, w];

            for (int y = 0; y < h; y++)
            {
                int y0 = Math.Max(0, y - r);
                int y1 = Math.Min(h - 1, y + r);
                int yy0 = y0;
                int yy1 = y1 + 1;

                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Max(0, x - r);
                    int x1 = Math.Min(w - 1, x + r);
                    int xx0 = x0;
                    int xx1 = x1 + 1;

                    // Inclusion–exclusion over the four corners yields the sum of the clipped
                    // window.
                    int sum = integral[yy1, xx1] - integral[yy0, xx1] - integral[yy1, xx0] + integral[yy0, xx0];
                    int area = (y1 - y0 + 1) * (x1 - x0 + 1);

                    int v = (int)(sum / (double)area + 0.5);
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    outB[y, x] = (byte)v;
                }
            }
            return outB;
        }

        /// <summary>
        /// Maps every level through (i/255)^gamma using a 256-entry table. Gamma above 1 darkens
        /// midtones, so gamma 2 sends 128 to 64, and gamma below 1 brightens them. For any positive
        /// gamma, 0 and 255 stay fixed.
        /// </summary>
        private byte[,] GammaLUT(byte[,] G, double gamma)
        {
            if (Math.Abs(gamma - 1.0) < 1e-9) return G;

            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int vi = (int)(Math.Pow(i / 255.0, gamma) * 255.0 + 0.5);
                if (vi < 0) vi = 0;
                if (vi > 255) vi = 255;
                lut[i] = (byte)vi;
            }

            int h = G.GetLength(0), w = G.GetLength(1);
            var outB = new byte[h, w];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    outB[y, x] = lut[(int)G[y, x]];
            return outB;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("781FFAC6-AA28-4821-9246-47170BC77A7D");
    }
}
