/*
 * Sorts closed curves into three outputs by shape: circles, four-sided shapes, and other polygons
 * grouped by how many sides they have. Solve drops null, invalid and open curves, then tests each
 * remaining curve for a circle within document tolerance. If that fails, it builds a polyline
 * through CurveToPolyline and normalizes it with CleanPoints. The number of points minus one is
 * the side count. Curves that give no usable polyline, or fewer than three sides, appear in no
 * output. Every tolerance comes from DocTol.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CncPath
{
    /// <summary>
    /// CNC.Path ShapeSort
    /// Sorts closed curves into Circular, Quadrilateral, and Polygon groups.
    /// Grouping is based on side count and never on bounding-box width / length.
    /// </summary>
    public class ShapeSort : GH_Component
    {
        public ShapeSort()
            : base("ShapeSort", "SSort",
                "Sorts closed curves into circular, quadrilateral, and polygon groups by side count.",
                "CNC.Path", "CnC")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // List access delivers all curves of one input list (one branch when a tree is
            // supplied) to a single SolveInstance call, so grouping happens across that whole
            // list.
            p.AddCurveParameter("Curves", "C", "Closed curves to classify by shape.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Circular", "Cir", "Closed curves detected as circles.", GH_ParamAccess.list);
            p.AddCurveParameter("Quadrilateral", "Quad", "Closed curves detected as 4-sided polygons.", GH_ParamAccess.list);
            // Branch paths are consecutive indices over the side counts that occur, not the side
            // counts themselves: with only triangles and hexagons present, {0} holds triangles and
            // {1} hexagons.
            p.AddCurveParameter("Polygon", "Poly", "Polygon curves grouped by side count. Branch 0 is the lowest side count.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> crvs = new List<Curve>();
            // With no input data the method returns before any SetData call, so all three outputs
            // stay empty.
            if (!DA.GetDataList(0, crvs))
                return;

            List<Curve> circular;
            List<Curve> quadrilateral;
            DataTree<Curve> polygon;

            Solve(crvs, out circular, out quadrilateral, out polygon);

            DA.SetDataList(0, circular);
            DA.SetDataList(1, quadrilateral);
            DA.SetDataTree(2, polygon);
        }

        /// <summary>
        /// Does all the classification and touches no component state. The out lists and the tree
        /// are always created, even when nothing is sorted into them.
        /// </summary>
        private static void Solve(List<Curve> curves,
                                  out List<Curve> circular,
                                  out List<Curve> quadrilateral,
                                  out DataTree<Curve> polygon)
        {
            circular = new List<Curve>();
            quadrilateral = new List<Curve>();
            polygon = new DataTree<Curve>();

            // Null or empty input yields three empty, non-null outputs.
            if (curves == null || curves.Count == 0)
                return;

            // One tolerance serves the circle test, polyline simplification and point merging, so
            // a coarser model tolerance merges more near-duplicate corners.
            double tol = DocTol();

            // SortedDictionary enumerates side counts in ascending order, and the branch numbering
            // below depends on that order.
            SortedDictionary<int, List<Curve>> polygonGroups = new SortedDictionary<int, List<Curve>>();

            for (int i = 0; i < curves.Count; i++)
            {
                Curve crv = curves[i];
                // Rejected curves are skipped silently and are not reported in any output.
                if (crv == null || !crv.IsValid || !crv.IsClosed)
                    continue;

                Circle circ;
                try
                {
                    // The circle test runs before polyline conversion, so a circle never reaches
                    // the polygon path. An exception thrown by the test counts as "not a circle".
                    if (crv.TryGetCircle(out circ, tol))
                    {
                        circular.Add(crv);
                        continue;
                    }
                }
                catch { }

                Polyline poly;
                // Curves with no exact polyline and fewer than three corners (such as smooth
                // closed curves) are dropped here.
                if (!CurveToPolyline(crv, tol, out poly))
                    continue;

                // Simplifying within tol before counting keeps nearly collinear segments from
                // adding sides.
                poly.ReduceSegments(tol);
                List<Point3d> pts = CleanPoints(poly, tol);

                // Needs at least 3 actual polygon sides. Since the polyline is closed,
                // points.Count - 1 is the side count.
                if (pts.Count < 4)
                    continue;

                // A closed square arrives as 5 points, 4 of them distinct, giving sides = 4.
                int sides = pts.Count - 1;

                if (sides < 3)
                    continue;

                // Only exactly four sides goes to Quadrilateral. Triangles, pentagons and higher
                // all go to the polygon groups.
                if (sides == 4)
                {
                    quadrilateral.Add(crv);
                }
                else
                {
                    if (!polygonGroups.ContainsKey(sides))
                        polygonGroups[sides] = new List<Curve>();

                    polygonGroups[sides].Add(crv);
                }
            }

            // Polygon tree output: all non-quadrilateral, non-circular polygon curves,
            // grouped by actual side count. Branch 0 = lowest side count, e.g. triangles.
            int branchIndex = 0;
            foreach (KeyValuePair<int, List<Curve>> kvp in polygonGroups)
            {
                // Uses the running index, not kvp.Key, so gaps in side counts leave no empty
                // branches.
                GH_Path path = new GH_Path(branchIndex);

                for (int i = 0; i < kvp.Value.Count; i++)
                    polygon.Add(kvp.Value[i], path);

                branchIndex++;
            }
        }

        /// <summary>
        /// Returns true only when poly holds a usable polyline. On failure poly is an empty
        /// Polyline, never null.
        /// </summary>
        private static bool CurveToPolyline(Curve crv, double tol, out Polyline poly)
        {
            poly = new Polyline();

            if (crv == null || !crv.IsValid)
                return false;

            try
            {
                Polyline exact;
                // First path: the curve is already a polyline (or is exposed as one), so its
                // vertices are used exactly.
                if (crv.TryGetPolyline(out exact))
                {
                    if (exact != null && exact.IsValid && exact.Count > 0)
                    {
                        poly = exact;
                        return true;
                    }
                }
            }
            catch { }

            // Fallback for curves that are not exposed as PolylineCurve: their corners (tangent breaks, the seam
            // among them) are the vertices, so a smooth curve has none.
            try
            {
                List<Point3d> pts = new List<Point3d>();
                double t0 = crv.Domain.T0;
                double t;
                // Each call searches after the previous hit t0 and returns the next G1 break up to
                // T1. The loop ends when none remain, collecting one point per corner.
                while (crv.GetNextDiscontinuity(Continuity.G1_locus_continuous, t0, crv.Domain.T1, out t))
                {
                    pts.Add(crv.PointAt(t));
                    t0 = t;
                }

                // Fewer than three corners cannot form a polygon.
                if (pts.Count < 3)
                    return false;

                poly = new Polyline(pts);

                if (!poly.IsClosed)
                {
                    // Appends the first point as the closing point when the corner list does not
                    // already close.
                    if (poly.Count > 0)
                        poly.Add(poly[0]);
                }

                return poly.IsValid && poly.Count > 2;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns points with consecutive near-duplicates merged and the first point repeated at
        /// the end, or an empty list for an invalid polyline or one with fewer than 2 points.
        /// </summary>
        private static List<Point3d> CleanPoints(Polyline poly, double tol)
        {
            List<Point3d> result = new List<Point3d>();

            if (!poly.IsValid || poly.Count < 2)
                return result;

            for (int i = 0; i < poly.Count; i++)
            {
                Point3d p = poly[i];

                if (result.Count == 0)
                {
                    result.Add(p);
                    continue;
                }

                // Only compares with the last kept point, so a run of points all within tol of
                // each other collapses to its first point.
                if (p.DistanceTo(result[result.Count - 1]) > tol)
                    result.Add(p);
            }

            // Normalize the closing point so Point count = side count + 1.
            if (result.Count > 1)
            {
                // A near-closing point is snapped exactly onto the first point; otherwise a
                // closing point is added. Either way Count = sides + 1.
                if (result[0].DistanceTo(result[result.Count - 1]) <= tol)
                    result[result.Count - 1] = result[0];
                else
                    result.Add(result[0]);
            }

            // A seam that lies on a straight side is no corner either.
            if (result.Count > 4 && new Line(result[result.Count - 2], result[1]).MinimumDistanceTo(result[0]) <= tol)
            {
                // Example: a rectangle whose seam sits mid-side gives seam,c1,c2,c3,c4,seam (5
                // sides). The seam lies on segment c4–c1, so it is removed and the closing point
                // reset, giving c1,c2,c3,c4,c1 (4 sides).
                result.RemoveAt(0);
                result[result.Count - 1] = result[0];
            }

            return result;
        }

        /// <summary>
        /// Uses the active document's absolute tolerance, or 0.001 when there is no document or
        /// reading it throws.
        /// </summary>
        private static double DocTol()
        {
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc != null)
                    return doc.ModelAbsoluteTolerance;
            }
            catch { }

            return 0.001;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies the component in saved definitions by this GUID, so changing
            // it stops existing files from finding the component.
            get { return new Guid("81A87C9E-5378-4BE2-A4F0-2B5CE796A119"); }
        }
    }
}
