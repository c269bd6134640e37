/*
 * Scales each planar curve uniformly about a centre point by target length over current length, so
 * the result has the target length. Targets pair with curves by index, and the last target is
 * reused for any extra curves. Every input produces exactly one curve and one factor at the same
 * index. A curve that cannot be scaled is output as an unchanged copy, or as null if it is
 * invalid, with factor 1.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
  public class ScaleLength : GH_Component
  {
    public ScaleLength() : base(
      "ScaleLength",
      "SLength",
      "Scales planar curves from their center so each curve reaches the target curve length.",
      "CNC.Path",
      "Tools") { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddCurveParameter("Curves", "C", "Input planar curves to scale.", GH_ParamAccess.list);
      p.AddNumberParameter("TargetLengths", "L", "Target length for each curve. If fewer values are provided, the last value is reused.", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddCurveParameter("ScaledCurves", "C", "Scaled output curves.", GH_ParamAccess.list);
      p.AddNumberParameter("ScaleFactors", "F", "Scale factor used for each curve.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      var curves = new List<Curve>();
      var targetLengths = new List<double>();

      // Targets are optional; with none, every valid curve is copied unchanged with factor 1.
      if (!DA.GetDataList(0, curves)) return;
      DA.GetDataList(1, targetLengths);

      Solve(curves, targetLengths, out var scaled, out var factors);

      DA.SetDataList(0, scaled);
      DA.SetDataList(1, factors);
    }

    private static void Solve(
      List<Curve> curves,
      List<double> targetLengths,
      out List<Curve> scaled,
      out List<double> factors)
    {
      scaled = new List<Curve>();
      factors = new List<double>();

      if (curves == null || curves.Count == 0) return;

      bool hasTargets = targetLengths != null && targetLengths.Count > 0;
      double lastTarget = hasTargets ? targetLengths[targetLengths.Count - 1] : 0.0;

      for (int i = 0; i < curves.Count; i++)
      {
        Curve curve = curves[i];
        if (curve == null || !curve.IsValid)
        {
          // A null entry with factor 1 keeps both outputs aligned with the input by index.
          scaled.Add(null);
          factors.Add(1.0);
          continue;
        }

        double target = hasTargets
          ? (i < targetLengths.Count ? targetLengths[i] : lastTarget)
          : 0.0;

        // Zero or negative targets leave the curve unchanged.
        if (target <= RhinoMath.ZeroTolerance)
        {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        // Non-planar curves are passed through unchanged.
        if (!curve.TryGetPlane(out var _))
        {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        double currentLength;
        try {
          currentLength = curve.GetLength();
        } catch {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        if (currentLength <= RhinoMath.ZeroTolerance)
        {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        // Uniform scaling multiplies length by the factor: a curve of length 50 with target 100
        // gets factor 2.
        double factor = target / currentLength;

        if (!RhinoMath.IsValidDouble(factor) || factor <= RhinoMath.ZeroTolerance)
        {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        // Safe center computation
        Point3d center = GetPlanarCurveCenter(curve);
        if (!center.IsValid)
        {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        Curve duplicate = curve.DuplicateCurve();
        if (duplicate == null || !duplicate.IsValid)
        {
          scaled.Add(null);
          factors.Add(1.0);
          continue;
        }

        // The centre only decides where the scaled curve sits; the resulting length does not
        // depend on it.
        Transform xform = Transform.Scale(center, factor);
        if (!duplicate.Transform(xform))
        {
          scaled.Add(curve.DuplicateCurve());
          factors.Add(1.0);
          continue;
        }

        scaled.Add(duplicate);
        factors.Add(factor);
      }
    }

    // Area centroid for closed curves, otherwise the average of sampled points
    private static Point3d GetPlanarCurveCenter(Curve curve)
    {
      if (curve == null || !curve.IsValid)
        return Point3d.Unset;

      if (curve.IsClosed)
      {
        try
        {
          var amp = AreaMassProperties.Compute(curve);
          if (amp != null && amp.Centroid.IsValid)
            return amp.Centroid;
        }
        catch { /* fall through */ }
      }

      // The fallback samples 81 points evenly in parameter, not in arc length, so the average
      // leans toward densely parameterised stretches; on a closed curve the start point is counted
      // twice.
      int segments = 80;
      double t0 = curve.Domain.T0;
      double t1 = curve.Domain.T1;
      double span = t1 - t0;

      double sx = 0.0, sy = 0.0, sz = 0.0;
      int n = 0;

      for (int i = 0; i <= segments; i++)
      {
        double t = t0 + span * ((double)i / segments);
        Point3d p = curve.PointAt(t);
        sx += p.X;
        sy += p.Y;
        sz += p.Z;
        n++;
      }

      if (n < 1)
        return Point3d.Unset;

      return new Point3d(sx / n, sy / n, sz / n);
    }

    protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());
    public override Guid ComponentGuid => new Guid("7DFA68CB-0D9A-4F9F-9B06-0882137FA121");
  }
}
