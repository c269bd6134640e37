/*
 * Computes the width a V-shaped cutter leaves at a given depth and builds preview geometry of the
 * tool. SolveInstance reads the angle and depth, rejects non-positive depth, clamps the angle, and
 * derives the tip radius as depth times the tangent of the angle. Both the guide lines and the
 * tool Brep are built from that depth and radius, stacked upward along world Z from an apex at the
 * origin. The Brep is assembled from a cone tip and four shank pieces, joined at the tolerance
 * from DocTol, with fallbacks that append loose pieces when joining does not give one valid
 * result.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
    public class VeeMillDepth : GH_Component
    {
        public VeeMillDepth()
            : base("VeeMillDepth", "VeeMill",
                   "Calculates V-bit cutting width from tool angle and depth, and creates a lightweight 3D tool preview.",
                   "CNC.Path", "CnC")
        { }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager p)
        {
            p.AddNumberParameter("Angle", "A", "V-bit half angle in degrees. The value is clamped between 0.01 and 89 degrees.", GH_ParamAccess.item, 45.0);
            p.AddNumberParameter("Depth", "D", "Cutting depth. The output width is calculated from this depth.", GH_ParamAccess.item, 5.0);
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager p)
        {
            p.AddNumberParameter("Width", "W", "Calculated cutting width at the given depth.", GH_ParamAccess.item);
            p.AddLineParameter("GuideLines", "L", "Lightweight guide lines showing the V-bit profile and center axis.", GH_ParamAccess.list);
            p.AddBrepParameter("ToolBrep", "T", "Lightweight Brep preview of the V-bit tool.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double angleDeg = 45.0;
            double depth = 5.0;

            // If either input has no data, the method returns before setting any output.
            if (!DA.GetData(0, ref angleDeg)) return;
            if (!DA.GetData(1, ref depth)) return;

            // A zero or negative depth would give a zero or negative radius and a degenerate cone,
            // so it is rejected with an error instead of being clamped.
            if (depth <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Depth must be greater than zero.");
                return;
            }

            // Clamping keeps the tangent finite: it grows without bound near 90 degrees, while at
            // 89 degrees it is about 57.3.
            if (angleDeg <= 0.01) angleDeg = 0.01;
            if (angleDeg >= 89.0) angleDeg = 89.0;

            double angleRad = angleDeg * Math.PI / 180.0;
            // The angle is measured from the axis, so for 45 degrees and depth 5 the tangent is 1,
            // the radius 5 and the width 10.
            double cutRadius = depth * Math.Tan(angleRad);
            double width = cutRadius * 2.0;

            List<Line> guideLines = BuildGuideLines(depth, cutRadius);
            Brep toolBrep = BuildToolBrep(depth, cutRadius);

            // The face split and compaction run only on a valid Brep; a null result is still
            // passed to the output.
            if (toolBrep != null && toolBrep.IsValid)
            {
                toolBrep.Faces.SplitKinkyFaces(Math.PI / 180.0, true);
                toolBrep.Compact();
            }

            DA.SetData(0, width);
            DA.SetDataList(1, guideLines);
            DA.SetData(2, toolBrep);
        }

        private static Brep BuildToolBrep(double depth, double cutRadius)
        {
            double tol = DocTol();

            // These height ratios must match those in BuildGuideLines, or the axis line will not
            // end at the top of the shank.
            double shankTaperH = depth * 0.16;
            double shankNeckH = depth * 0.10;
            double shankExtH = depth * 0.18;
            double shankBodyH = depth * 1.15;

            double shankNeckR = cutRadius * 0.52;
            double shankBodyR = cutRadius * 0.34;
            // The floor keeps a visible shank when the angle is tiny: at 0.01 degrees and depth 5
            // the radius is about 0.00087, so the body radius becomes 0.2 and the neck 0.224.
            if (shankBodyR < depth * 0.04) shankBodyR = depth * 0.04;
            // The neck is kept at least 12 percent wider than the body, so the transition frustum
            // always narrows going up.
            if (shankNeckR < shankBodyR * 1.12) shankNeckR = shankBodyR * 1.12;

            double cutH = depth;
            double taperTopZ = cutH + shankTaperH;
            double neckTopZ = taperTopZ + shankNeckH;
            double extTopZ = neckTopZ + shankExtH;

            List<Brep> parts = new List<Brep>();

            // A cone on the world XY plane has its apex at the origin and its base circle at
            // height cutH with radius cutRadius, matching the guide lines; the base is capped.
            Cone cone = new Cone(Plane.WorldXY, cutH, cutRadius);
            Brep coneBrep = cone.ToBrep(true);
            if (coneBrep != null && coneBrep.IsValid) parts.Add(coneBrep);

            Brep taper = BuildFrustumSolid(cutH, taperTopZ, cutRadius, shankNeckR, tol);
            if (taper != null && taper.IsValid) parts.Add(taper);

            Brep neck = BuildCylinderSolid(taperTopZ, shankNeckH, shankNeckR);
            if (neck != null && neck.IsValid) parts.Add(neck);

            Brep transition = BuildFrustumSolid(neckTopZ, extTopZ, shankNeckR, shankBodyR, tol);
            if (transition != null && transition.IsValid) parts.Add(transition);

            Brep shankBody = BuildCylinderSolid(extTopZ, shankBodyH, shankBodyR);
            if (shankBody != null && shankBody.IsValid) parts.Add(shankBody);

            // One valid joined Brep is returned as is; several joined pieces are appended into one
            // multi-piece Brep instead.
            Brep[] union = Brep.JoinBreps(parts, tol);
            if (union != null && union.Length == 1 && union[0] != null && union[0].IsValid)
                return union[0];

            if (union != null && union.Length > 1)
            {
                Brep merged = new Brep();
                for (int i = 0; i < union.Length; i++)
                {
                    if (union[i] != null) merged.Append(union[i]);
                }
                merged.Compact();
                if (merged.IsValid) return merged;
            }

            // Reached when joining returns nothing usable or the merged result is invalid; the raw
            // parts are appended unjoined.
            Brep fallback = new Brep();
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] != null) fallback.Append(parts[i]);
            }
            fallback.Compact();
            if (fallback.IsValid) return fallback;

            return null;
        }

        private static Brep BuildCylinderSolid(double zStart, double height, double radius)
        {
            // The cylinder extends upward from zStart by height, and both ends are capped so the
            // piece is closed.
            Circle bottom = new Circle(new Plane(new Point3d(0.0, 0.0, zStart), Vector3d.ZAxis), radius);
            Cylinder cyl = new Cylinder(bottom, height);
            Brep b = cyl.ToBrep(true, true);
            if (b == null || !b.IsValid) return null;
            return b;
        }

        private static Brep BuildFrustumSolid(double z0, double z1, double r0, double r1, double tol)
        {
            Circle bottom = new Circle(new Plane(new Point3d(0.0, 0.0, z0), Vector3d.ZAxis), r0);
            Circle top = new Circle(new Plane(new Point3d(0.0, 0.0, z1), Vector3d.ZAxis), r1);

            Curve cBottom = bottom.ToNurbsCurve();
            Curve cTop = top.ToNurbsCurve();

            Curve[] curves = new Curve[] { cBottom, cTop };
            // Lofting the two circles gives only the open side surface; the caps are added below
            // to close it.
            Brep[] loft = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            if (loft == null || loft.Length == 0) return null;

            Brep side = loft[0];
            if (side == null || !side.IsValid) return null;

            Brep[] capBottom = Brep.CreatePlanarBreps(cBottom, tol);
            Brep[] capTop = Brep.CreatePlanarBreps(cTop, tol);

            List<Brep> closed = new List<Brep>();
            closed.Add(side);
            if (capBottom != null && capBottom.Length > 0 && capBottom[0] != null) closed.Add(capBottom[0]);
            if (capTop != null && capTop.Length > 0 && capTop[0] != null) closed.Add(capTop[0]);

            Brep[] joined = Brep.JoinBreps(closed, tol);
            if (joined != null && joined.Length > 0 && joined[0] != null && joined[0].IsValid)
                return joined[0];

            // If joining fails, the side and caps are returned as loose faces in one Brep rather
            // than discarded.
            Brep merged = new Brep();
            for (int i = 0; i < closed.Count; i++)
            {
                if (closed[i] != null) merged.Append(closed[i]);
            }
            merged.Compact();
            if (merged.IsValid) return merged;
            return null;
        }

        private static List<Line> BuildGuideLines(double depth, double cutRadius)
        {
            List<Line> lines = new List<Line>();

            double shankTaperH = depth * 0.16;
            double shankNeckH = depth * 0.10;
            double shankExtH = depth * 0.18;
            double shankBodyH = depth * 1.15;

            // The top is depth times 2.59, so depth 5 gives 12.95.
            double zTop = depth + shankTaperH + shankNeckH + shankExtH + shankBodyH;

            Point3d apex = new Point3d(0, 0, 0);
            // Four lines run from the apex to the base circle at plus and minus X and Y, forming
            // the profile cross; the fifth is the center axis.
            lines.Add(new Line(apex, new Point3d(cutRadius, 0, depth)));
            lines.Add(new Line(apex, new Point3d(-cutRadius, 0, depth)));
            lines.Add(new Line(apex, new Point3d(0, cutRadius, depth)));
            lines.Add(new Line(apex, new Point3d(0, -cutRadius, depth)));
            lines.Add(new Line(apex, new Point3d(0, 0, zTop)));

            return lines;
        }

        /// <summary>
        /// Falls back to 0.01 when there is no active document or reading it throws.
        /// </summary>
        private static double DocTol()
        {
            try
            {
                RhinoDoc d = RhinoDoc.ActiveDoc;
                if (d != null) return d.ModelAbsoluteTolerance;
            }
            catch { }
            return 0.01;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());
        /// <summary>
        /// Grasshopper identifies the component by this value, so changing it makes saved
        /// definitions treat it as a different component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9C70E463-5D67-4C94-98BA-3BE6C3A7A101");
    }
}
