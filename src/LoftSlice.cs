/*
 * A Grasshopper component that lofts a base curve across to its mirror image through three shifted
 * copies of a guide curve, then cuts the first loft face into closed bands. SolveInstance reads
 * the inputs and hands them to the static Solve. Solve leaves a null Brep and an empty list
 * whenever a check fails. After building the loft, it handles each spacing step in parallel: it
 * takes an iso curve near a point on the world Y axis, offsets that curve in the world ZX plane,
 * and closes the gap with two lines. Each loop is stored at its step index and gathered in order
 * at the end.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CncPath
{
    public class LoftSlice : GH_Component
    {
        public LoftSlice()
          : base(
                "LoftSlice",
                "LSlice",
                "Creates a loft between base and guide curves, then extracts offset iso-section loops from the loft face.",
                "CNC.Path",
                "Tools")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("BaseCurve", "B", "Base curve used as the first side of the loft.", GH_ParamAccess.item);
            p.AddCurveParameter("GuideCurve", "G", "Guide curve used to generate the middle and mirrored loft curves.", GH_ParamAccess.item);

            p.AddIntegerParameter("RebuildPointCount", "N", "Number of points used to rebuild both input curves before lofting.", GH_ParamAccess.item, 20);
            p.AddNumberParameter("TotalWidth", "W", "Total width used for mirroring and placing the guide curve.", GH_ParamAccess.item, 100.0);
            p.AddNumberParameter("SitOffset", "S", "Offset distance applied to the guide curve up and down before lofting.", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("IsoSpacing", "I", "Spacing between extracted iso-section loops.", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("OffsetDistance", "O", "Offset distance used to create closed section loops from each iso curve.", GH_ParamAccess.item, 5.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddBrepParameter("LoftBrep", "L", "Generated loft Brep.", GH_ParamAccess.item);
            p.AddCurveParameter("OffsetLoops", "C", "Closed offset loops created from loft iso curves.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve baseCurve = null;
            Curve guideCurve = null;
            // These locals repeat the registered input defaults.
            int rebuildPointCount = 20;
            double totalWidth = 100.0;
            double sitOffset = 10.0;
            double isoSpacing = 10.0;
            double offsetDistance = 5.0;

            // A missing base or guide curve ends the solve without setting either output.
            if (!DA.GetData(0, ref baseCurve))
                return;

            if (!DA.GetData(1, ref guideCurve))
                return;

            DA.GetData(2, ref rebuildPointCount);
            DA.GetData(3, ref totalWidth);
            DA.GetData(4, ref sitOffset);
            DA.GetData(5, ref isoSpacing);
            DA.GetData(6, ref offsetDistance);

            Solve(
                baseCurve,
                guideCurve,
                rebuildPointCount,
                totalWidth,
                sitOffset,
                isoSpacing,
                offsetDistance,
                out Brep loftBrep,
                out List<Curve> offsetLoops);

            DA.SetData(0, loftBrep);
            DA.SetDataList(1, offsetLoops);
        }

        private static void Solve(
            Curve baseCurve,
            Curve guideCurve,
            int rebuildPointCount,
            double totalWidth,
            double sitOffset,
            double isoSpacing,
            double offsetDistance,
            out Brep loftBrep,
            out List<Curve> offsetLoops)
        {
            loftBrep = null;
            offsetLoops = new List<Curve>();

            if (baseCurve == null || guideCurve == null)
                return;

            if (!baseCurve.IsValid || !guideCurve.IsValid)
                return;

            // Fewer than two rebuild points is rejected before Rebuild is called.
            if (rebuildPointCount < 2)
                return;

            // The spacing is the divisor of the loop count. Zero would give an infinite count, and
            // a negative value would give a negative count.
            if (isoSpacing <= 0.0)
                return;

            // Both curves are rebuilt to degree 3 with the requested point count, and end tangents
            // are preserved.
            Curve rebuiltBase = baseCurve.Rebuild(rebuildPointCount, 3, true);
            Curve rebuiltGuide = guideCurve.Rebuild(rebuildPointCount, 3, true);

            if (rebuiltBase == null || rebuiltGuide == null)
                return;

            if (!rebuiltBase.IsValid || !rebuiltGuide.IsValid)
                return;

            // These copies are moved, so the rebuilt curves themselves stay in place as loft
            // sections.
            Curve baseForLoft = rebuiltBase.DuplicateCurve();
            Curve guideForLoft = rebuiltGuide.DuplicateCurve();

            if (baseForLoft == null || guideForLoft == null)
                return;

            // The mirror plane passes through y = W/2 with a Y normal, so y maps to W - y. For
            // example, with W = 100, a base curve at y = 0 lands at y = 100.
            Plane mirrorPlane = new Plane(
                new Point3d(0.0, totalWidth * 0.5, 0.0),
                Rhino.Geometry.Vector3d.YAxis);

            baseForLoft.Transform(Transform.Mirror(mirrorPlane));
            // The guide is shifted by W/2 rather than mirrored. A guide drawn at y = 0 moves to
            // the middle, y = 50.
            guideForLoft.Transform(Transform.Translation(0.0, totalWidth * 0.5, 0.0));

            Curve guideUp = guideForLoft.DuplicateCurve();
            Curve guideDown = guideForLoft.DuplicateCurve();

            if (guideUp == null || guideDown == null)
                return;

            // With W = 100 and S = 10, the up and down copies sit at y = 60 and y = 40.
            guideUp.Transform(Transform.Translation(0.0, sitOffset, 0.0));
            guideDown.Transform(Transform.Translation(0.0, -sitOffset, 0.0));

            // The loft runs through these sections in this order. In the example above that is y =
            // 0, 40, 50, 60, 100.
            Curve[] loftCurves = new Curve[]
            {
                rebuiltBase,
                guideDown,
                guideForLoft,
                guideUp,
                baseForLoft
            };

            // This is a normal, open loft with no start or end points.
            Brep[] loftResult = Brep.CreateFromLoft(
                loftCurves,
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Normal,
                false);

            if (loftResult == null || loftResult.Length == 0)
                return;

            Brep loft = loftResult[0];

            if (loft == null || !loft.IsValid)
                return;

            if (loft.Faces == null || loft.Faces.Count == 0)
                return;

            loftBrep = loft;
            // Only the first face is sampled for sections.
            BrepFace face = loft.Faces[0];

            // The count includes both ends and truncates. W = 100, I = 10 gives 11 loops at y = 0
            // to 100, while W = 95 gives 10.5, truncated to 10. A zero or negative width drops the
            // count below 1, and it is then raised to 1.
            int loopCount = (int)(totalWidth / isoSpacing + 1.0);

            if (loopCount < 1)
                loopCount = 1;

            // Each parallel step writes only its own slot, so output order does not depend on
            // thread timing.
            Curve[] loopsArray = new Curve[loopCount];
            ParallelOptions parallelOptions = new ParallelOptions();
            // One processor is left free, but at least one thread is always used.
            parallelOptions.MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1);

            Rhino.Geometry.Vector3d measureDirection = Rhino.Geometry.Vector3d.XAxis;
            Plane offsetPlane = Plane.WorldZX;

            Parallel.For(0, loopCount, parallelOptions, (i) =>
            {
                // Sample points lie on the world Y axis at x = z = 0 and are projected onto the
                // face to find u and v.
                Point3d testPoint = new Point3d(0.0, i * isoSpacing, 0.0);

                if (!face.ClosestPoint(testPoint, out double u, out double v))
                {
                    loopsArray[i] = null;
                    return;
                }

                if (!face.FrameAt(u, v, out Plane isoFrame))
                {
                    loopsArray[i] = null;
                    return;
                }

                // The face frame axis more aligned with world X decides the section. IsoCurve(0,
                // v) follows the u direction at fixed v, and IsoCurve(1, u) follows v at fixed u.
                // Ties go to the u direction.
                double xAlignment = Math.Abs(Rhino.Geometry.Vector3d.Multiply(isoFrame.XAxis, measureDirection));
                double yAlignment = Math.Abs(Rhino.Geometry.Vector3d.Multiply(isoFrame.YAxis, measureDirection));

                Curve crossSectionCurve = xAlignment >= yAlignment
                    ? face.IsoCurve(0, v)
                    : face.IsoCurve(1, u);

                if (crossSectionCurve == null || !crossSectionCurve.IsValid)
                {
                    loopsArray[i] = null;
                    return;
                }

                Curve[] offsetCurves = null;

                // Any exception from Offset is treated the same as an empty result.
                try
                {
                    // The offset uses the world ZX plane, a tolerance of 0.1 and sharp corners.
                    // Only the first returned piece is used.
                    offsetCurves = crossSectionCurve.Offset(
                        offsetPlane,
                        offsetDistance,
                        0.1,
                        CurveOffsetCornerStyle.Sharp);
                }
                catch
                {
                    offsetCurves = null;
                }

                if (offsetCurves == null || offsetCurves.Length == 0 || offsetCurves[0] == null || !offsetCurves[0].IsValid)
                {
                    loopsArray[i] = null;
                    return;
                }

                Curve offsetCurve = offsetCurves[0];

                // If the offset's end is nearer the section's start, the offset runs backwards.
                // Reversing it lets each closing line join matching ends.
                double startDistance = crossSectionCurve.PointAtStart.DistanceTo(offsetCurve.PointAtStart);
                double endDistance = crossSectionCurve.PointAtStart.DistanceTo(offsetCurve.PointAtEnd);

                if (endDistance < startDistance)
                    offsetCurve.Reverse();

                Curve closeStart = new LineCurve(
                    crossSectionCurve.PointAtStart,
                    offsetCurve.PointAtStart);

                Curve closeEnd = new LineCurve(
                    crossSectionCurve.PointAtEnd,
                    offsetCurve.PointAtEnd);

                // Joining section, end line, offset and start line in this order forms a loop.
                // Only the first joined piece is kept.
                Curve[] joined = Curve.JoinCurves(
                    new Curve[] { crossSectionCurve, closeEnd, offsetCurve, closeStart },
                    0.1);

                Curve closedCurve = joined != null && joined.Length > 0
                    ? joined[0]
                    : null;

                // A join that leaves a small gap is closed with the same 0.1 tolerance.
                if (closedCurve != null && closedCurve.IsValid && !closedCurve.IsClosed)
                    closedCurve.MakeClosed(0.1);

                loopsArray[i] = closedCurve;
            });

            // Null or invalid slots are skipped, so the output may hold fewer loops than
            // loopCount.
            for (int i = 0; i < loopsArray.Length; i++)
            {
                Curve c = loopsArray[i];

                if (c != null && c.IsValid)
                    offsetLoops.Add(c);
            }
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// This GUID identifies the component in saved Grasshopper files, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("5F82A15B-A667-4F95-96D2-C54868B3A704");
    }
}
