/*
 * Grasshopper component that fills closed planar boundary curves with a clipped grid of
 * lens-shaped motifs. Execute works on copies of the boundaries: it closes them, moves them from
 * the first boundary's plane onto world XY, and lays a square grid of single-lens "leaf" motifs
 * plus a half-cell-offset grid of crossed-lens "flower" motifs over their combined box. Each motif
 * curve is split at its boundary crossings, and only spans lying inside the region by an even-odd
 * count across all boundaries are kept. Density sets how many cells span the shorter box side, and
 * Mode sets motif widths, inner outline scale and the minimum piece size. The surviving pieces are
 * mapped back to the source plane, and every helper is static.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
  /// <summary>
  /// Component with one list input of arbitrary boundary geometry, two number inputs and one curve
  /// list output.
  /// </summary>
  public class Pattern12 : GH_Component
  {
    public Pattern12()
      : base(
        "Pattern12",
        "P12",
        "Generates pattern 12 inside closed planar boundaries.",
        "CNC.Path",
        "Pattern")
    {
    }

    /// <summary>
    /// SolveInstance reads the inputs by index 0, 1 and 2, so the registration order must stay in
    /// step with it.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
      // Generic access lets any geometry object through; the boundary collector sorts out the
      // types.
      p.AddGenericParameter("Boundary", "B", "Closed planar boundary curves that limit the generated pattern.", GH_ParamAccess.list);
      p.AddNumberParameter("Density", "D", "Pattern density from 0 to 1.", GH_ParamAccess.item, 0.01);
      p.AddNumberParameter("Mode", "M", "Pattern variation from 0 to 1.", GH_ParamAccess.item, 0.50);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
    {
      // The only output, written at index 0 by SolveInstance.
      p.AddCurveParameter("Curves", "C", "Generated pattern curves clipped inside the boundaries.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      List<object> Boundary = new List<object>();

      // These values matter only if GetData leaves the variables untouched; otherwise the
      // registered defaults or the wired values replace them.
      double Density = 0.3;
      double Mode = 0.5;

      // With no boundary data the solve returns early and sets no output.
      if (!DA.GetDataList(0, Boundary))
        return;

      DA.GetData(1, ref Density);
      DA.GetData(2, ref Mode);

      List<Curve> result = Execute(
        Boundary,
        Density,
        Mode);

      DA.SetDataList(0, result);
    }

    private static List<Curve> Execute(
      List<object> Boundary,
      double Density,
      double Mode)
    {
      List<Curve> result = new List<Curve>();

      List<Curve> boundaryCurves = new List<Curve>();
      // Fills boundaryCurves from the raw input objects; the loop below still re-checks validity
      // and closure for each curve.
      PatternInput.CollectPlanarBoundaries(Boundary, boundaryCurves, P12DocTol());

      if (boundaryCurves.Count == 0)
        return result;

      // Falls back to 0.001 when the document tolerance is effectively zero, because many
      // thresholds below are multiples of tol.
      double tol = P12DocTol();
      if (tol <= RhinoMath.ZeroTolerance)
        tol = 0.001;

      double density01 = P12Clamp01(Density);
      // Mode is clamped and then smoothed, so 0.25 becomes 0.15625 and 0.5 stays 0.5; variation01
      // runs the opposite way.
      double mode01 = P12SmoothStep01(P12Clamp01(Mode));
      double variation01 = 1.0 - mode01;

      List<Curve> closedBoundaries = new List<Curve>();

      // Works on duplicates so the caller's geometry is never modified, and drops open curves that
      // cannot be closed as well as loops no longer than 4 × tol.
      for (int i = 0; i < boundaryCurves.Count; i++)
      {
        Curve c0 = boundaryCurves[i];
        if (c0 == null || !c0.IsValid)
          continue;

        Curve c = c0.DuplicateCurve();
        if (c == null || !c.IsValid)
          continue;

        if (!c.IsClosed)
        {
          try { c.MakeClosed(tol); }
          catch { }
        }

        if (!c.IsClosed)
          continue;

        if (c.GetLength() <= tol * 4.0)
          continue;

        closedBoundaries.Add(c);
      }

      if (closedBoundaries.Count == 0)
        return result;

      Plane sourcePlane;
      // Only the first closed boundary decides the working plane; all other boundaries are moved
      // with the same transform.
      if (!P12TryCurvePlane(closedBoundaries[0], tol, out sourcePlane))
        return result;

      // toXY and toSource are inverse plane-to-plane maps, so pattern curves built on XY return
      // exactly to the boundaries' plane.
      Transform toXY = Transform.PlaneToPlane(sourcePlane, Plane.WorldXY);
      Transform toSource = Transform.PlaneToPlane(Plane.WorldXY, sourcePlane);

      List<Curve> curvesXY = new List<Curve>();

      for (int i = 0; i < closedBoundaries.Count; i++)
      {
        Curve c = closedBoundaries[i].DuplicateCurve();
        if (c == null || !c.IsValid)
          continue;

        c.Transform(toXY);
        if (c == null || !c.IsValid)
          continue;

        if (!c.IsClosed)
        {
          try { c.MakeClosed(tol); }
          catch { }
        }

        if (!c.IsClosed)
          continue;

        // Relocates the seam so the curve's start no longer sits where it was; see
        // P12MoveClosedCurveSeam.
        P12MoveClosedCurveSeam(c);
        curvesXY.Add(c);
      }

      if (curvesXY.Count == 0)
        return result;

      List<BoundaryItem> boundariesXY = new List<BoundaryItem>();

      for (int i = 0; i < curvesXY.Count; i++)
      {
        // Boundaries whose bounding box is invalid are discarded here, so later code can rely on
        // valid boxes.
        BoundaryItem item = new BoundaryItem(curvesXY[i], tol);
        if (item.Box.IsValid)
          boundariesXY.Add(item);
      }

      if (boundariesXY.Count == 0)
        return result;

      // Union of all boundary boxes; the first valid box seeds it because Union on an empty box is
      // not used here.
      BoundingBox bbox = BoundingBox.Empty;

      for (int i = 0; i < boundariesXY.Count; i++)
      {
        BoundingBox bi = boundariesXY[i].Box;

        if (!bi.IsValid)
          continue;

        if (!bbox.IsValid)
          bbox = bi;
        else
          bbox.Union(bi);
      }

      if (!bbox.IsValid)
        return result;

      double w = bbox.Max.X - bbox.Min.X;
      double h = bbox.Max.Y - bbox.Min.Y;

      // A region thinner than tol in X or Y yields no pattern.
      if (w <= tol || h <= tol)
        return result;

      // Cells across the shorter side run from 4 at density 0 to 85 at density 1; the default 0.01
      // gives round(4.81) = 5, so a 100 × 60 region gets cell = 60 / 5 = 12.
      int maxCells = (int)Math.Round(P12Lerp(4.0, 85.0, density01));
      if (maxCells < 2)
        maxCells = 2;

      double cell = Math.Min(w, h) / maxCells;
      if (cell <= tol)
        return result;

      // The exponent grows with mode01 from 0.65 to 2.20; at Mode 0.5 it is 1.425, and
      // variationPower = 0.5^1.425 ≈ 0.372.
      double variationCurve = P12Lerp(0.65, 2.20, mode01);
      double variationPower;

      // If Math.Pow throws, the raw variation value is used as the power.
      try { variationPower = Math.Pow(variation01, variationCurve); }
      catch { variationPower = variation01; }

      // Half-length of each lens is half a cell minus 2 × tol (12 → 5.998 at tol 0.001), so lenses
      // in neighbouring cells nearly meet tip to tip; tiny cells fall back to exactly half a cell.
      double half = 0.5 * cell - tol * 2.0;
      if (half <= tol)
        half = 0.5 * cell;

      double leafHalf = half;
      double flowerHalf = half;

      // Width limits scale with variationPower; at cell 12 and power 0.372 leafMaxL ≈ 2.24 and
      // leafMaxW ≈ 2.07.
      double leafMaxL = cell * P12Lerp(0.06, 0.40, variationPower);
      double leafMaxW = cell * P12Lerp(0.05, 0.38, variationPower);
      double flowerMaxL = cell * 0.22;
      double flowerMaxW = cell * 0.21;

      // Each lens half-width takes the smaller of two limits, so low Mode (high power) is capped
      // at 0.22 and 0.21 of a cell; in the example leafW ≈ 2.24 and flowerW ≈ 2.07.
      double leafW = Math.Min(leafMaxL, flowerMaxL);
      double flowerW = Math.Min(leafMaxW, flowerMaxW);

      // Inner outlines shrink less as Mode grows, from about a quarter of the outer size to nearly
      // the same size.
      double innerScale = P12Lerp(0.28, 0.995, mode01);
      double flowerInnerScale = P12Lerp(0.26, 0.995, mode01);
      // Pieces shorter or smaller than these limits are removed by P12IsTiny; at cell 12 and Mode
      // 0.5 they are about 0.93 in length and 1.21 in area.
      double minSegmentLength = cell * P12Lerp(0.025, 0.13, mode01);
      double minSegmentArea = cell * cell * P12Lerp(0.0008, 0.016, mode01);
      // The grid extends four cells plus two extra indices beyond the box on every side, so motifs
      // overlapping the boundary edge are still generated.
      double margin = cell * 4.0;

      Point3d boxCenter = bbox.Center;
      // Grid indices are counted from the box centre; for w = 100 and cell 12, gx0 = floor((-50 -
      // 48) / 12) - 2 = -11.
      int gx0 = (int)Math.Floor((bbox.Min.X - margin - boxCenter.X) / cell) - 2;
      int gx1 = (int)Math.Ceiling((bbox.Max.X + margin - boxCenter.X) / cell) + 2;
      int gy0 = (int)Math.Floor((bbox.Min.Y - margin - boxCenter.Y) / cell) - 2;
      int gy1 = (int)Math.Ceiling((bbox.Max.Y + margin - boxCenter.Y) / cell) + 2;

      List<Curve> patternL = new List<Curve>();

      for (int gy = gy0; gy <= gy1; gy++)
      {
        double y = boxCenter.Y + gy * cell;

        for (int gx = gx0; gx <= gx1; gx++)
        {
          double x = boxCenter.X + gx * cell;

          // The ±1 cell test box is larger than any motif and is used only to cull grid points far
          // from the region.
          BoundingBox leafBox = new BoundingBox(
            new Point3d(x - cell, y - cell, 0.0),
            new Point3d(x + cell, y + cell, 0.0));

          if (!P12BoxesOverlap(leafBox, bbox, tol))
            continue;

          // Leaf motif centred on the grid point, with its long axis along Y.
          List<Curve> leaf = P12BuildLeaf(
            new Point3d(x, y, 0.0),
            leafHalf,
            leafW,
            innerScale,
            tol);

          for (int i = 0; i < leaf.Count; i++)
          {
            // Each leaf loop is split into inside spans; an empty list means it lies fully outside
            // or every span failed the checks.
            List<Curve> clipped = P12TrimCurveToBoundary(leaf[i], boundariesXY, tol);

            if (clipped == null || clipped.Count == 0)
              continue;

            for (int j = 0; j < clipped.Count; j++)
            {
              Curve piece = clipped[j];

              if (P12IsTiny(piece, minSegmentLength, minSegmentArea, tol))
                continue;

              patternL.Add(piece);
            }
          }

          // Flower centres sit half a cell diagonally offset, at the middle of each square formed
          // by four leaf centres.
          Point3d shiftedCenter = new Point3d(x + 0.5 * cell, y + 0.5 * cell, 0.0);

          BoundingBox shiftedBox = new BoundingBox(
            new Point3d(shiftedCenter.X - cell, shiftedCenter.Y - cell, 0.0),
            new Point3d(shiftedCenter.X + cell, shiftedCenter.Y + cell, 0.0));

          // This continue skips only the flower, because the leaf for this grid point has already
          // been handled.
          if (!P12BoxesOverlap(shiftedBox, bbox, tol))
            continue;

          List<Curve> flower = P12BuildFlower(
            shiftedCenter,
            flowerHalf,
            flowerW,
            flowerInnerScale,
            tol);

          for (int i = 0; i < flower.Count; i++)
          {
            List<Curve> clipped = P12TrimCurveToBoundary(flower[i], boundariesXY, tol);

            if (clipped == null || clipped.Count == 0)
              continue;

            for (int j = 0; j < clipped.Count; j++)
            {
              Curve piece = clipped[j];

              if (P12IsTiny(piece, minSegmentLength, minSegmentArea, tol))
                continue;

              patternL.Add(piece);
            }
          }
        }
      }

      // Pieces that are invalid or too small are dropped again before mapping back, and a failed
      // transform skips that piece.
      for (int i = 0; i < patternL.Count; i++)
      {
        Curve c = patternL[i];

        if (c == null || !c.IsValid)
          continue;

        if (P12IsTiny(c, minSegmentLength, minSegmentArea, tol))
          continue;

        try { c.Transform(toSource); }
        catch { continue; }

        if (c == null || !c.IsValid)
          continue;

        result.Add(c);
      }

      return result;
    }

    /// <summary>
    /// Returns up to two concentric lenses on the Y axis: the outer one and, when innerScale &lt;
    /// 0.999, a copy scaled by innerScale in both length and width. A lens that P12Almond rejects
    /// is simply left out, so the list may be shorter or empty.
    /// </summary>
    private static List<Curve> P12BuildLeaf(
      Point3d center,
      double L,
      double W,
      double innerScale,
      double tol)
    {
      List<Curve> result = new List<Curve>(2);

      Curve outer = P12Almond(
        center,
        Vector3d.YAxis,
        Vector3d.XAxis,
        L,
        W,
        tol);

      if (outer != null)
        result.Add(outer);

      if (innerScale < 0.999)
      {
        double innerL = L * innerScale;
        double innerW = W * innerScale;

        Curve inner = P12Almond(
          center,
          Vector3d.YAxis,
          Vector3d.XAxis,
          innerL,
          innerW,
          tol);

        if (inner != null)
          result.Add(inner);
      }

      return result;
    }

    /// <summary>
    /// Each P12Almond call centres its lens on center with the long axis along u, so r1 and r3
    /// share the Y axis and r2 and r4 share the X axis, giving a cross of lenses. Inner copies
    /// scaled by innerScale follow when innerScale &lt; 0.999, and null results are skipped, so the
    /// list holds between zero and eight curves.
    /// </summary>
    private static List<Curve> P12BuildFlower(
      Point3d center,
      double L,
      double W,
      double innerScale,
      double tol)
    {
      List<Curve> result = new List<Curve>(8);

      Curve r1 = P12Almond(center, Vector3d.YAxis, Vector3d.XAxis, L, W, tol);
      Curve r2 = P12Almond(center, Vector3d.XAxis, -Vector3d.YAxis, L, W, tol);
      Curve r3 = P12Almond(center, -Vector3d.YAxis, Vector3d.XAxis, L, W, tol);
      Curve r4 = P12Almond(center, -Vector3d.XAxis, -Vector3d.YAxis, L, W, tol);

      if (r1 != null) result.Add(r1);
      if (r2 != null) result.Add(r2);
      if (r3 != null) result.Add(r3);
      if (r4 != null) result.Add(r4);

      if (innerScale < 0.999)
      {
        double innerL = L * innerScale;
        double innerW = W * innerScale;

        Curve r1i = P12Almond(center, Vector3d.YAxis, Vector3d.XAxis, innerL, innerW, tol);
        Curve r2i = P12Almond(center, Vector3d.XAxis, -Vector3d.YAxis, innerL, innerW, tol);
        Curve r3i = P12Almond(center, -Vector3d.YAxis, Vector3d.XAxis, innerL, innerW, tol);
        Curve r4i = P12Almond(center, -Vector3d.XAxis, -Vector3d.YAxis, innerL, innerW, tol);

        if (r1i != null) result.Add(r1i);
        if (r2i != null) result.Add(r2i);
        if (r3i != null) result.Add(r3i);
        if (r4i != null) result.Add(r4i);
      }

      return result;
    }

    /// <summary>
    /// Builds a closed lens from two three-point arcs: pL → pW → mL on one side and mL → mW → pL on
    /// the other, with tips at ±L along u and widest points at ±W along v. It returns null for
    /// sizes at or below tol, zero-length direction vectors, invalid arcs or a failed closing step.
    /// </summary>
    private static Curve P12Almond(
      Point3d center,
      Vector3d u,
      Vector3d v,
      double L,
      double W,
      double tol)
    {
      if (L <= tol || W <= tol)
        return null;

      Vector3d dirL = u;
      Vector3d dirW = v;

      if (!dirL.Unitize())
        return null;

      if (!dirW.Unitize())
        return null;

      Point3d pL = center + dirL * L;
      Point3d mL = center - dirL * L;
      Point3d pW = center + dirW * W;
      Point3d mW = center - dirW * W;

      Arc a1;
      Arc a2;

      try
      {
        a1 = new Arc(pL, pW, mL);
        a2 = new Arc(mL, mW, pL);
      }
      catch
      {
        return null;
      }

      if (!a1.IsValid || !a2.IsValid)
        return null;

      PolyCurve loop = new PolyCurve();

      try
      {
        loop.Append(new ArcCurve(a1));
        loop.Append(new ArcCurve(a2));
        // The two arcs share their tip points, so only a gap from round-off needs closing; a
        // tolerance of 10 × tol covers it.
        loop.MakeClosed(tol * 10.0);
      }
      catch
      {
        return null;
      }

      if (!loop.IsValid)
        return null;

      return loop;
    }

    /// <summary>
    /// Classifies a curve as too small by these checks in order: invalid, length under minLen, box
    /// diagonal under 0.75 × minLen, or (closed only) area under minArea. Failures while measuring
    /// length or box count as tiny, but a failed area computation is ignored, so the curve is kept.
    /// </summary>
    private static bool P12IsTiny(Curve c, double minLen, double minArea, double tol)
    {
      if (c == null || !c.IsValid)
        return true;

      double len;

      try { len = c.GetLength(); }
      catch { return true; }

      if (len < minLen)
        return true;

      BoundingBox bb;

      try { bb = c.GetBoundingBox(true); }
      catch { return true; }

      if (!bb.IsValid)
        return true;

      if (bb.Diagonal.Length < minLen * 0.75)
        return true;

      if (c.IsClosed)
      {
        try
        {
          AreaMassProperties amp = AreaMassProperties.Compute(c);

          if (amp != null && amp.Area < minArea)
            return true;
        }
        catch
        {
        }
      }

      return false;
    }

    /// <summary>
    /// Clips one curve to the even-odd region of all boundaries. Intersection parameters become
    /// split points along with both domain ends, and each span between neighbouring splits is kept
    /// only if its midpoint is inside, it trims cleanly, it is longer than 4 × tol, and
    /// P12CurveSamplesInside accepts it. Returns an empty list for invalid input or no boundaries.
    /// </summary>
    private static List<Curve> P12TrimCurveToBoundary(
      Curve c,
      List<BoundaryItem> boundariesXY,
      double tol)
    {
      List<Curve> result = new List<Curve>();

      if (c == null || !c.IsValid)
        return result;

      if (boundariesXY == null || boundariesXY.Count == 0)
        return result;

      Curve c0 = c.DuplicateCurve();
      if (c0 == null || !c0.IsValid)
        return result;

      // The seam of a closed motif is moved before splitting, so the domain ends fall away from
      // the original start point.
      if (c0.IsClosed)
        P12MoveClosedCurveSeam(c0);

      BoundingBox box = c0.GetBoundingBox(true);
      if (!box.IsValid)
        return result;

      // The inflated box lets the cheap overlap test skip boundaries that cannot touch this curve.
      box.Inflate(tol * 2.0);

      List<double> splits = new List<double>();
      splits.Add(c0.Domain.T0);
      splits.Add(c0.Domain.T1);

      for (int i = 0; i < boundariesXY.Count; i++)
      {
        BoundaryItem bi = boundariesXY[i];
        if (bi == null || bi.Curve == null || !bi.Curve.IsValid)
          continue;

        if (!P12BoxesOverlap(box, bi.Box, tol))
          continue;

        Rhino.Geometry.Intersect.CurveIntersections ccx =
          Rhino.Geometry.Intersect.Intersection.CurveCurve(c0, bi.Curve, tol, tol);

        if (ccx == null || ccx.Count == 0)
          continue;

        for (int j = 0; j < ccx.Count; j++)
        {
          Rhino.Geometry.Intersect.IntersectionEvent evj = ccx[j];
          if (evj == null)
            continue;

          // Point hits add one split; overlap hits add both ends of the overlapping parameter
          // range on this curve.
          if (evj.IsPoint)
          {
            double t = P12NormalizeParameterInsideDomain(
              c0,
              evj.ParameterA,
              tol);

            // Duplicates within 0.01 × tol in parameter space are merged, so a crossing found
            // against two touching boundaries does not create a zero-length span.
            P12AddUnique(splits, t, tol * 0.01);
          }
          else if (evj.IsOverlap)
          {
            double ta = P12NormalizeParameterInsideDomain(
              c0,
              evj.OverlapA.T0,
              tol);

            double tb = P12NormalizeParameterInsideDomain(
              c0,
              evj.OverlapA.T1,
              tol);

            P12AddUnique(splits, ta, tol * 0.01);
            P12AddUnique(splits, tb, tol * 0.01);
          }
        }
      }

      // Sorting puts the spans in parameter order; the second dedup pass then works on the sorted
      // values.
      splits.Sort();

      List<double> cleanSplits = new List<double>();

      for (int i = 0; i < splits.Count; i++)
        P12AddUnique(cleanSplits, splits[i], tol * 0.01);

      for (int i = 0; i < cleanSplits.Count - 1; i++)
      {
        double a = cleanSplits[i];
        double b = cleanSplits[i + 1];

        if (Math.Abs(b - a) <= tol * 0.01)
          continue;

        // The span midpoint decides inside or outside; because spans end at crossings, one point
        // usually stands for the whole span.
        double tm = 0.5 * (a + b);
        Point3d pm = c0.PointAt(tm);

        if (!P12InsideRegion(pm, boundariesXY, tol))
          continue;

        Curve piece = null;
        try { piece = c0.Trim(a, b); }
        catch { piece = null; }

        if (piece == null || !piece.IsValid)
          continue;

        if (piece.GetLength() <= tol * 4.0)
          continue;

        if (!P12CurveSamplesInside(piece, boundariesXY, tol))
          continue;

        result.Add(piece);
      }

      return result;
    }

    /// <summary>
    /// Pulls a parameter at or beyond either domain end inward by epsT, the larger of 0.01 × tol
    /// and 1e-7 of the domain length. For domain [0, 1] and tol 0.001, a hit at 1.0 becomes
    /// 0.99999. A null curve or a near-zero domain returns t unchanged.
    /// </summary>
    private static double P12NormalizeParameterInsideDomain(
      Curve c,
      double t,
      double tol)
    {
      if (c == null)
        return t;

      double t0 = c.Domain.T0;
      double t1 = c.Domain.T1;
      double dt = t1 - t0;

      if (dt <= RhinoMath.ZeroTolerance)
        return t;

      double epsT = Math.Max(tol * 0.01, dt * 1.0E-07);

      if (t <= t0)
        return t0 + epsT;

      if (t >= t1)
        return t1 - epsT;

      return t;
    }

    /// <summary>
    /// Samples five parameters at fractions 0.1, 0.3, 0.5, 0.7 and 0.9 of the domain and accepts
    /// the curve when at least four are inside, so one stray sample near a boundary is tolerated.
    /// </summary>
    private static bool P12CurveSamplesInside(
      Curve c,
      List<BoundaryItem> boundariesXY,
      double tol)
    {
      if (c == null || !c.IsValid)
        return false;

      double t0 = c.Domain.T0;
      double t1 = c.Domain.T1;

      int sampleN = 5;
      int insideN = 0;

      for (int i = 0; i < sampleN; i++)
      {
        double frac = (i + 0.5) / sampleN;
        double t = t0 + (t1 - t0) * frac;
        Point3d p = c.PointAt(t);

        if (P12InsideRegion(p, boundariesXY, tol))
          insideN++;
      }

      return insideN >= sampleN - 1;
    }

    /// <summary>
    /// Even-odd test: each boundary that reports the point inside flips the parity, so a point
    /// inside an outer loop and one hole counts 2 and is outside. A point on any boundary returns
    /// true at once, and boxes that cannot contain the point skip the Contains call.
    /// </summary>
    private static bool P12InsideRegion(
      Point3d p,
      List<BoundaryItem> boundariesXY,
      double tol)
    {
      int parity = 0;

      for (int i = 0; i < boundariesXY.Count; i++)
      {
        BoundaryItem b = boundariesXY[i];
        if (b == null || b.Curve == null || !b.Curve.IsValid)
          continue;

        if (b.Box.IsValid)
        {
          if (p.X < b.Box.Min.X - tol) continue;
          if (p.X > b.Box.Max.X + tol) continue;
          if (p.Y < b.Box.Min.Y - tol) continue;
          if (p.Y > b.Box.Max.Y + tol) continue;
        }

        // Containment is checked in the world XY plane because all boundaries have already been
        // moved there.
        PointContainment pc = b.Curve.Contains(p, Plane.WorldXY, tol);

        if (pc == PointContainment.Coincident)
          return true;

        if (pc == PointContainment.Inside)
          parity++;
      }

      return (parity & 1) == 1;
    }

    /// <summary>
    /// Pairs a boundary curve with its bounding box inflated by 2 × tol, computed once and used by
    /// the quick rejection tests. An invalid box is left uninflated.
    /// </summary>
    private class BoundaryItem
    {
      public Curve Curve;
      public BoundingBox Box;

      public BoundaryItem(Curve curve, double tol)
      {
        Curve = curve;
        Box = curve.GetBoundingBox(true);

        if (Box.IsValid)
          Box.Inflate(tol * 2.0);
      }
    }

    /// <summary>
    /// Recursively converts one input object into closed boundary curves. Wrappers are removed
    /// first, then the object is matched against geometry types, then Grasshopper goo casts to
    /// curve, circle, rectangle and box are tried in that order, and finally any non-string
    /// enumerable is walked item by item. Strings are excluded because they enumerate as
    /// characters.
    /// </summary>
    private static void P12CollectCurves(object x, List<Curve> curves)
    {
      if (x == null || curves == null)
        return;

      double tol = P12DocTol();

      object u = P12Unwrap(x);
      if (u == null)
        return;

      if (u is Curve)
      {
        P12AddClosedCurve((Curve)u, curves, tol);
        return;
      }

      if (u is Circle)
      {
        Circle c = (Circle)u;
        if (c.IsValid)
          P12AddClosedCurve(c.ToNurbsCurve(), curves, tol);
        return;
      }

      if (u is Rectangle3d)
      {
        Rectangle3d r = (Rectangle3d)u;
        if (r.IsValid)
          P12AddClosedCurve(r.ToNurbsCurve(), curves, tol);
        return;
      }

      // Boxes become Breps so their outline comes from the Brep boundary logic.
      if (u is Box)
      {
        Box b = (Box)u;
        if (b.IsValid)
        {
          Brep brep = b.ToBrep();
          if (brep != null)
            P12CollectBrepBoundaries(brep, curves, tol);
        }
        return;
      }

      if (u is Polyline)
      {
        Polyline pl = (Polyline)u;
        if (pl.IsValid)
          P12AddClosedCurve(new PolylineCurve(pl), curves, tol);
        return;
      }

      if (u is Line)
      {
        Line ln = (Line)u;
        if (ln.IsValid)
          P12AddClosedCurve(new LineCurve(ln), curves, tol);
        return;
      }

      if (u is Arc)
      {
        Arc a = (Arc)u;
        if (a.IsValid)
          P12AddClosedCurve(new ArcCurve(a), curves, tol);
        return;
      }

      if (u is Ellipse)
      {
        Ellipse e = (Ellipse)u;
        if (e.IsValid)
          P12AddClosedCurve(e.ToNurbsCurve(), curves, tol);
        return;
      }

      if (u is Brep)
      {
        P12CollectBrepBoundaries((Brep)u, curves, tol);
        return;
      }

      // A face is copied to its own Brep so that only that face's edges are used.
      if (u is BrepFace)
      {
        Brep b = ((BrepFace)u).DuplicateFace(false);
        if (b != null)
          P12CollectBrepBoundaries(b, curves, tol);
        return;
      }

      if (u is Surface)
      {
        Brep b = ((Surface)u).ToBrep();
        if (b != null)
          P12CollectBrepBoundaries(b, curves, tol);
        return;
      }

      if (u is Extrusion)
      {
        Brep b = ((Surface)u).ToBrep();
        if (b != null)
          P12CollectBrepBoundaries(b, curves, tol);
        return;
      }

      if (u is Mesh)
      {
        P12CollectMeshBoundaries((Mesh)u, curves, tol);
        return;
      }

      if (u is Grasshopper.Kernel.Types.GH_Circle)
      {
        Circle c = ((Grasshopper.Kernel.Types.GH_Circle)u).Value;
        if (c.IsValid)
          P12AddClosedCurve(c.ToNurbsCurve(), curves, tol);
        return;
      }

      if (u is Grasshopper.Kernel.Types.GH_Rectangle)
      {
        Rectangle3d r = ((Grasshopper.Kernel.Types.GH_Rectangle)u).Value;
        if (r.IsValid)
          P12AddClosedCurve(r.ToNurbsCurve(), curves, tol);
        return;
      }

      if (u is Grasshopper.Kernel.Types.GH_Box)
      {
        Box b = ((Grasshopper.Kernel.Types.GH_Box)u).Value;
        if (b.IsValid)
        {
          Brep brep = b.ToBrep();
          if (brep != null)
            P12CollectBrepBoundaries(brep, curves, tol);
        }
        return;
      }

      // Reached only when no direct type matched; each successful cast returns at once, so later
      // casts are not tried.
      Grasshopper.Kernel.Types.IGH_Goo goo = u as Grasshopper.Kernel.Types.IGH_Goo;

      if (goo != null)
      {
        Curve tmpCurve;
        if (goo.CastTo(out tmpCurve) && tmpCurve != null && tmpCurve.IsValid)
        {
          P12AddClosedCurve(tmpCurve, curves, tol);
          return;
        }

        Circle tmpCircle;
        if (goo.CastTo(out tmpCircle) && tmpCircle.IsValid)
        {
          P12AddClosedCurve(tmpCircle.ToNurbsCurve(), curves, tol);
          return;
        }

        Rectangle3d tmpRect;
        if (goo.CastTo(out tmpRect) && tmpRect.IsValid)
        {
          P12AddClosedCurve(tmpRect.ToNurbsCurve(), curves, tol);
          return;
        }

        Box tmpBox;
        if (goo.CastTo(out tmpBox) && tmpBox.IsValid)
        {
          Brep brep = tmpBox.ToBrep();
          if (brep != null)
            P12CollectBrepBoundaries(brep, curves, tol);
          return;
        }
      }

      IEnumerable en = u as IEnumerable;

      if (en != null && !(u is string))
      {
        foreach (object item in en)
          P12CollectCurves(item, curves);
      }
    }

    /// <summary>
    /// Adds a duplicate of the input to curves only if it is valid and closed (after one MakeClosed
    /// attempt with tol) and longer than 4 × tol. Open inputs whose ends cannot be closed are
    /// dropped.
    /// </summary>
    private static void P12AddClosedCurve(
      Curve input,
      List<Curve> curves,
      double tol)
    {
      if (input == null || !input.IsValid || curves == null)
        return;

      Curve c = input.DuplicateCurve();
      if (c == null || !c.IsValid)
        return;

      if (!c.IsClosed)
      {
        try { c.MakeClosed(tol); }
        catch { }
      }

      if (!c.IsClosed)
        return;

      if (c.GetLength() <= tol * 4.0)
        return;

      curves.Add(c);
    }

    /// <summary>
    /// Picks outlines in priority order: joined naked edges if there are any; otherwise the outer
    /// loop of the face with the largest area; otherwise all edges joined. Each candidate goes
    /// through P12AddClosedCurve, so open results are discarded.
    /// </summary>
    private static void P12CollectBrepBoundaries(
      Brep brep,
      List<Curve> curves,
      double tol)
    {
      if (brep == null || !brep.IsValid || curves == null)
        return;

      Curve[] naked = null;

      try { naked = brep.DuplicateNakedEdgeCurves(true, true); }
      catch { naked = null; }

      if (naked != null && naked.Length > 0)
      {
        P12AddJoinedCurves(naked, curves, tol);
        return;
      }

      int bestFace = -1;
      double bestArea = -1.0;

      for (int fi = 0; fi < brep.Faces.Count; fi++)
      {
        Brep fb = null;

        try { fb = brep.Faces[fi].DuplicateFace(false); }
        catch { fb = null; }

        if (fb == null || !fb.IsValid)
          continue;

        AreaMassProperties amp = null;

        try { amp = AreaMassProperties.Compute(fb); }
        catch { amp = null; }

        // Faces whose area cannot be computed are skipped; bestArea starting at -1 lets even a
        // zero-area face win when it is the only one measured.
        if (amp != null && amp.Area > bestArea)
        {
          bestArea = amp.Area;
          bestFace = fi;
        }
      }

      if (bestFace >= 0)
      {
        BrepFace face = brep.Faces[bestFace];

        for (int li = 0; li < face.Loops.Count; li++)
        {
          BrepLoop loop = face.Loops[li];
          if (loop == null)
            continue;

          if (loop.LoopType != BrepLoopType.Outer)
            continue;

          Curve cc = null;

          try { cc = loop.To3dCurve(); }
          catch { cc = null; }

          if (cc != null && cc.IsValid)
            P12AddClosedCurve(cc, curves, tol);
        }

        return;
      }

      Curve[] edges = null;

      try { edges = brep.DuplicateEdgeCurves(true); }
      catch { edges = null; }

      if (edges != null && edges.Length > 0)
        P12AddJoinedCurves(edges, curves, tol);
    }

    /// <summary>
    /// Joins the pieces with 4 × tol and adds each joined curve. If joining fails or returns
    /// nothing, each input piece is tried on its own instead.
    /// </summary>
    private static void P12AddJoinedCurves(
      Curve[] input,
      List<Curve> curves,
      double tol)
    {
      if (input == null || input.Length == 0 || curves == null)
        return;

      Curve[] joined = null;

      try { joined = Curve.JoinCurves(input, tol * 4.0); }
      catch { joined = null; }

      if (joined != null && joined.Length > 0)
      {
        for (int i = 0; i < joined.Length; i++)
          P12AddClosedCurve(joined[i], curves, tol);

        return;
      }

      for (int i = 0; i < input.Length; i++)
        P12AddClosedCurve(input[i], curves, tol);
    }

    /// <summary>
    /// Each naked-edge polyline of the mesh becomes a candidate boundary; a mesh without naked
    /// edges contributes nothing.
    /// </summary>
    private static void P12CollectMeshBoundaries(
      Mesh mesh,
      List<Curve> curves,
      double tol)
    {
      if (mesh == null || !mesh.IsValid || curves == null)
        return;

      Polyline[] naked = null;

      try { naked = mesh.GetNakedEdges(); }
      catch { naked = null; }

      if (naked == null || naked.Length == 0)
        return;

      for (int i = 0; i < naked.Length; i++)
      {
        Polyline pl = naked[i];
        if (!pl.IsValid)
          continue;

        P12AddClosedCurve(new PolylineCurve(pl), curves, tol);
      }
    }

    /// <summary>
    /// Finds the plane of a curve, first with TryGetPlane and otherwise by fitting a plane to 32
    /// points spaced evenly over the domain, both ends included. The fit is rejected when any point
    /// deviates by more than 10 × tol, and pl is Plane.Unset whenever false is returned.
    /// </summary>
    private static bool P12TryCurvePlane(
      Curve c,
      double tol,
      out Plane pl)
    {
      pl = Plane.Unset;

      if (c == null || !c.IsValid)
        return false;

      try
      {
        if (c.TryGetPlane(out pl, tol) && pl.IsValid)
          return true;
      }
      catch
      {
      }

      List<Point3d> pts = new List<Point3d>();

      int n = 32;
      double t0 = c.Domain.T0;
      double t1 = c.Domain.T1;

      for (int i = 0; i < n; i++)
      {
        double t = t0 + (t1 - t0) * ((double)i / (n - 1));
        pts.Add(c.PointAt(t));
      }

      Plane fit;
      double maxDev;

      if (Plane.FitPlaneToPoints(pts, out fit, out maxDev) != PlaneFitResult.Success)
        return false;

      if (maxDev > tol * 10.0)
        return false;

      pl = fit;
      return pl.IsValid;
    }

    /// <summary>
    /// Peels GH_ObjectWrapper layers and goo values via ScriptVariable, recursing until an object
    /// no longer unwraps. The reference check v != x stops the recursion when goo returns itself,
    /// and a throwing ScriptVariable leaves the goo as it is.
    /// </summary>
    private static object P12Unwrap(object x)
    {
      if (x == null)
        return null;

      Grasshopper.Kernel.Types.GH_ObjectWrapper w =
        x as Grasshopper.Kernel.Types.GH_ObjectWrapper;

      if (w != null)
        return P12Unwrap(w.Value);

      Grasshopper.Kernel.Types.IGH_Goo goo =
        x as Grasshopper.Kernel.Types.IGH_Goo;

      if (goo != null)
      {
        try
        {
          object v = goo.ScriptVariable();
          if (v != null && v != x)
            return P12Unwrap(v);
        }
        catch
        {
        }
      }

      return x;
    }

    /// <summary>
    /// Moves the start point of a closed curve to 13.7% of its domain. Open or invalid curves and
    /// any exception leave the curve unchanged.
    /// </summary>
    private static void P12MoveClosedCurveSeam(Curve c)
    {
      if (c == null || !c.IsValid)
        return;

      if (!c.IsClosed)
        return;

      try
      {
        double t = c.Domain.ParameterAt(0.137);
        c.ChangeClosedCurveSeam(t);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Linear scan, so building a list costs quadratic time in its length; the value is appended
    /// only when no entry lies within tolerance.
    /// </summary>
    private static void P12AddUnique(
      List<double> values,
      double value,
      double tolerance)
    {
      for (int i = 0; i < values.Count; i++)
      {
        if (Math.Abs(values[i] - value) <= tolerance)
          return;
      }

      values.Add(value);
    }

    /// <summary>
    /// Compares only X and Y with tol slack and ignores Z, which is sound here because all geometry
    /// lies on world XY. Either box being invalid counts as no overlap.
    /// </summary>
    private static bool P12BoxesOverlap(
      BoundingBox a,
      BoundingBox b,
      double tol)
    {
      if (!a.IsValid || !b.IsValid)
        return false;

      if (a.Max.X < b.Min.X - tol) return false;
      if (a.Min.X > b.Max.X + tol) return false;
      if (a.Max.Y < b.Min.Y - tol) return false;
      if (a.Min.Y > b.Max.Y + tol) return false;

      return true;
    }

    /// <summary>
    /// Uses the active document's absolute tolerance when it is positive, and 0.001 when there is
    /// no document, the tolerance is effectively zero, or access throws.
    /// </summary>
    private static double P12DocTol()
    {
      try
      {
        Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;

        if (doc != null && doc.ModelAbsoluteTolerance > RhinoMath.ZeroTolerance)
          return doc.ModelAbsoluteTolerance;
      }
      catch
      {
      }

      return 0.001;
    }

    private static double P12Clamp01(double x)
    {
      if (x < 0.0) return 0.0;
      if (x > 1.0) return 1.0;
      return x;
    }

    /// <summary>
    /// Smoothstep 3t² − 2t³ on the clamped value: 0 → 0, 0.25 → 0.15625, 0.5 → 0.5, 1 → 1.
    /// </summary>
    private static double P12SmoothStep01(double t)
    {
      t = P12Clamp01(t);
      return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// Unclamped linear interpolation; t outside 0..1 extrapolates, which is why callers clamp
    /// first.
    /// </summary>
    private static double P12Lerp(double a, double b, double t)
    {
      return a + (b - a) * t;
    }

    protected override System.Drawing.Bitmap Icon
    {
      get
      {
        return IconLoader.Load(GetType());
      }
    }

    /// <summary>
    /// Grasshopper identifies this component type in saved definitions by this GUID, so it must
    /// stay constant.
    /// </summary>
    public override Guid ComponentGuid
    {
      get { return new Guid("6B91AA9D-6E68-4B3E-9ED1-357D15F03F18"); }
    }
  }
}
