/*
 * A Grasshopper component that turns input geometry into one Brep, picks the largest closed loop
 * among its boundary edges, and builds one planar four-sided flap along each segment of that loop.
 * SolveInstance reads the inputs and passes them to Solve. Solve converts the geometry through
 * PrepareBrep, EnsureBrep and Unwrap, fits a reference plane, finds the loop and then works per
 * segment. A first pass fills a SegmentData record with offset corners, shortened where the offset
 * runs back into the loop. ApplyMiterJoints then moves shared corners of neighbouring records, and
 * a final pass tapers the outer edges and builds the faces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;

namespace CncPath
{
    public class Flap : GH_Component
    {
        public Flap() : base(
            "Flap",
            "Flap",
            "Creates planar flap Breps around the outer naked-edge loop of input geometry.",
            "CNC.Path",
            "Tools"
        ) {}

        /// <summary>
        /// Only Geometry has no default; width and taper fall back to 10 and 1 when not supplied.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Geometry", "G", "Input geometry. Supports Brep, Surface, BrepFace, or convertible GeometryBase.", GH_ParamAccess.item);
            p.AddNumberParameter("FlapWidth", "W", "Width of generated flaps.", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("FlapTaper", "T", "Taper factor for the outer flap edge. Value is clamped between 0 and 1.", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Flaps", "F", "Generated planar flap Breps.", GH_ParamAccess.list);
            p.AddCurveParameter("Connectors", "C", "Connector curves from the original edge to the flap edge.", GH_ParamAccess.list);
            p.AddCurveParameter("OuterLoop", "O", "Detected outer naked-edge loop.", GH_ParamAccess.item);
            p.AddTextParameter("Report", "R", "Generation report.", GH_ParamAccess.item);
        }

        protected override System.Drawing.Bitmap Icon { get { return IconLoader.Load(GetType()); } }
        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so changing it detaches
        /// existing definitions from this component.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("C4F07E3E-2F50-4BA8-9B68-99BD22D8716B"); } }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object geometry = null;
            double flapWidth = 10.0;
            double flapTaper = 1.0;

            // Without geometry the component stops here and sets no outputs; missing width or
            // taper keep the local defaults above.
            if (!DA.GetData(0, ref geometry)) return;
            DA.GetData(1, ref flapWidth);
            DA.GetData(2, ref flapTaper);

            List<Brep> flaps;
            List<Curve> connectors;
            Curve outerLoop;
            string report;
            Solve(geometry, flapWidth, flapTaper, out flaps, out connectors, out outerLoop, out report);

            DA.SetDataList(0, flaps);
            DA.SetDataList(1, connectors);
            DA.SetData(2, outerLoop);
            DA.SetData(3, report);
        }

        /// <summary>
        /// Every output is initialised first, so each early return still hands back empty lists, a
        /// null loop and a report string explaining where processing stopped.
        /// </summary>
        private static void Solve(object geometry, double flapWidth, double flapTaper, out List<Brep> flaps, out List<Curve> connectors, out Curve outerLoop, out string report)
        {
            flaps = new List<Brep>();
            connectors = new List<Curve>();
            outerLoop = null;
            report = "";

            if (geometry == null) { report = "Geometry is null."; return; }

            double tol = ModelTol();
            double requestedWidth = flapWidth;
            // The sign of FlapWidth only selects the side the flaps go to; its magnitude must
            // exceed the model tolerance.
            if (Math.Abs(requestedWidth) <= tol) { report = "FlapWidth too small."; return; }
            double absWidth = Math.Abs(requestedWidth);
            // Taper ends up in [0.1, 1], so an outer edge keeps at least a tenth of its length.
            double taper = Clamp01(flapTaper);
            if (taper < 0.1) taper = 0.1;

            Brep brep = PrepareBrep(geometry, tol);
            if (brep == null || !brep.IsValid) { report = "Failed to convert to brep."; return; }

            Plane plane = FitPlane(brep, tol);
            // A degenerate fitted plane falls back to world XY so the orientation test and normal
            // below always have a plane to use.
            if (!plane.IsValid) plane = Plane.WorldXY;

            Curve loop = OuterLoopFromNakedEdges(brep, tol);
            if (loop == null || !loop.IsValid || !loop.IsClosed) { report = "No closed naked-edge loop found."; return; }

            outerLoop = loop;
            // Orientation is measured against the fitted plane; it decides which cross product
            // points away from the loop interior.
            bool ccw = (loop.ClosedCurveOrientation(plane) == CurveOrientation.CounterClockwise);
            Curve[] segs = loop.DuplicateSegments();
            if (segs == null || segs.Length == 0) { report = "No segments."; return; }

            int segCount = segs.Length;
            SegmentData[] data = new SegmentData[segCount];
            
            // Pass 1: compute initial flap corners with gap checking
            int limitedCount = 0;
            for (int i = 0; i < segCount; i++)
            {
                // A record is created before any skip, so every slot is non-null and skipped
                // segments simply stay with Valid false for the later passes.
                data[i] = new SegmentData();
                Curve seg = segs[i];
                if (seg == null || !seg.IsValid) continue;
                
                double len = seg.GetLength();
                if (len <= tol) continue;

                Point3d a = seg.PointAtStart;
                Point3d b = seg.PointAtEnd;

                double mid = seg.Domain.ParameterAt(0.5);
                Vector3d tangent = seg.TangentAt(mid);
                if (tangent.IsTiny(1e-12)) continue;
                tangent.Unitize();

                Vector3d normal = plane.Normal;
                if (normal.IsTiny(1e-12)) normal = Vector3d.ZAxis;
                normal.Unitize();

                // With normal +Z and a counter-clockwise loop, a segment heading +X gives tangent
                // x normal = -Y, the side away from the interior; a clockwise loop swaps the
                // operands to reach the same side.
                Vector3d dir = ccw ? Vector3d.CrossProduct(tangent, normal) : Vector3d.CrossProduct(normal, tangent);
                if (dir.IsTiny(1e-12)) continue;
                dir.Unitize();
                // A negative FlapWidth flips the direction, so flaps are built toward the loop
                // interior.
                if (requestedWidth < 0) dir.Reverse();

                // Test points sit just inside each end; for a 100-long segment and width 10 that
                // is min(20, 3.5) = 3.5 from each end.
                Point3d testPtA = SamplePointByLength(seg, Math.Min(len * 0.2, absWidth * 0.35), true);
                Point3d testPtB = SamplePointByLength(seg, Math.Min(len * 0.2, absWidth * 0.35), false);

                double gapA, gapB;
                bool gappedA = TryFindOppositeLoopDistance(testPtA, dir, loop, absWidth, tol, out gapA);
                bool gappedB = TryFindOppositeLoopDistance(testPtB, dir, loop, absWidth, tol, out gapB);

                double widthA = absWidth;
                double widthB = absWidth;
                // When the offset ray meets the loop again, the flap is cut to half the gap so two
                // facing flaps meet near the middle. With a gap of 12, the width becomes 6, never
                // less than ten times the tolerance. When only one end detects a gap, both ends
                // take that width so the outer edge stays parallel.
                if (gappedA && gappedB)
                {
                    widthA = Math.Max(tol * 10.0, gapA * 0.5);
                    widthB = Math.Max(tol * 10.0, gapB * 0.5);
                    limitedCount++;
                }
                else if (gappedA)
                {
                    widthA = Math.Max(tol * 10.0, gapA * 0.5);
                    widthB = widthA;
                    limitedCount++;
                }
                else if (gappedB)
                {
                    widthB = Math.Max(tol * 10.0, gapB * 0.5);
                    widthA = widthB;
                    limitedCount++;
                }
                // Widths never exceed the requested magnitude.
                if (widthA > absWidth) widthA = absWidth;
                if (widthB > absWidth) widthB = absWidth;

                Point3d qa = a + dir * widthA;
                Point3d qb = b + dir * widthB;

                data[i].Valid = true;
                data[i].Segment = seg;
                data[i].A = a;
                data[i].B = b;
                data[i].QA = qa;
                data[i].QB = qb;
                data[i].Tangent = tangent;
                data[i].Direction = dir;
                data[i].OffsetA = widthA;
                data[i].OffsetB = widthB;
                data[i].GapLimitedA = gappedA;
                data[i].GapLimitedB = gappedB;
            }

            // Pass 2: miter-join adjacent flap corners
            ApplyMiterJoints(data, absWidth, tol);

            // Create flaps
            int createdCount = 0;
            for (int i = 0; i < segCount; i++)
            {
                SegmentData seg = data[i];
                if (seg == null || !seg.Valid) continue;

                Point3d a = seg.A;
                Point3d b = seg.B;
                Point3d outerA = seg.QA;
                Point3d outerB = seg.QB;

                // Midpoint of the outer edge; scaling both outer corners toward it by the taper
                // shortens that edge symmetrically, so a 20-long edge with taper 0.5 becomes 10
                // long and stays centred.
                Point3d centroid = new Point3d(0.5 * (outerA.X + outerB.X), 0.5 * (outerA.Y + outerB.Y), 0.5 * (outerA.Z + outerB.Z));
                Point3d innerA = centroid + (outerA - centroid) * taper;
                Point3d innerB = centroid + (outerB - centroid) * taper;

                Brep face = null;
                // Corner order a, b, innerB, innerA walks around the quad without crossing; any
                // exception is treated like a failed build.
                try { face = Brep.CreateFromCornerPoints(a, b, innerB, innerA, tol); }
                catch { face = null; }
                
                if (face == null || !face.IsValid)
                {
                    // Fallback: the same four corners as a closed polyline, trimmed into a planar
                    // Brep, with only the first result kept.
                    Polyline pl = new Polyline(new Point3d[] { a, b, innerB, innerA, a });
                    Curve plCurve = new PolylineCurve(pl);
                    Brep[] faces = null;
                    try { faces = Brep.CreatePlanarBreps(plCurve, tol); }
                    catch { faces = null; }
                    if (faces != null && faces.Length > 0 && faces[0] != null && faces[0].IsValid)
                        face = faces[0];
                }

                // Flaps that fail both builds are dropped silently; the count difference against
                // Segments in the report shows how many.
                if (face != null && face.IsValid)
                {
                    flaps.Add(face);
                    // Two connectors per flap, from each loop endpoint to its tapered outer
                    // corner, so Connectors holds twice as many curves as Flaps.
                    connectors.Add(new LineCurve(a, innerA));
                    connectors.Add(new LineCurve(b, innerB));
                    createdCount++;
                }
            }

            // GapCentered counts segments whose width was reduced by the gap test, not individual
            // ends.
            report = "Flaps: " + createdCount + "\nSegments: " + segCount + "\nGapCentered: " + limitedCount + "\nLoopOrientation: " + (ccw ? "CCW" : "CW");
        }

        /// <summary>
        /// Runs over consecutive pairs, wrapping from the last record to the first, and sets the
        /// end corner of one flap and the start corner of the next to one shared point. Lines are
        /// built from the current corners, so later pairs see earlier changes; the wrap-around pair
        /// uses record 0 after its end corner has already moved.
        /// </summary>
        private static void ApplyMiterJoints(SegmentData[] data, double requestedWidth, double tol)
        {
            if (data == null || data.Length == 0) return;
            int n = data.Length;

            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                SegmentData a = data[i];
                SegmentData b = data[j];
                if (a == null || b == null || !a.Valid || !b.Valid) continue;

                // Pairs whose loop endpoints are not coincident are left alone; with width 10 and
                // tolerance 0.01 they must lie within max(0.5, 0.5) = 0.5.
                if (a.B.DistanceTo(b.A) > Math.Max(tol * 50.0, requestedWidth * 0.05)) continue;

                Line la = new Line(a.QA, a.QB);
                Line lb = new Line(b.QA, b.QB);
                if (!la.IsValid || !lb.IsValid) continue;

                double ta, tb;
                bool ok = false;
                Point3d ip = Point3d.Unset;
                try
                {
                    // The last argument treats both outer edges as infinite lines, so the joint
                    // lands where the extended edges cross, such as the true corner of a
                    // right-angle turn.
                    ok = Rhino.Geometry.Intersect.Intersection.LineLine(la, lb, out ta, out tb, tol, false);
                    if (ok) ip = la.PointAt(ta);
                }
                catch { ok = false; }

                // The allowed shift is the largest offset of the two flaps times six or twice the
                // width, whichever is more; with offsets of 10 and width 10 that is 60. Parallel
                // edges, failed intersections or very sharp angles fall back to the midpoint of
                // the two original corners.
                double maxShift = Math.Max(Math.Max(Math.Max(a.OffsetA, a.OffsetB), Math.Max(b.OffsetA, b.OffsetB)) * 6.0, requestedWidth * 2.0);
                if (!ok || !ip.IsValid || ip.DistanceTo(a.B) > maxShift || double.IsNaN(ip.X) || double.IsNaN(ip.Y) || double.IsNaN(ip.Z))
                {
                    Point3d ptA = a.QB;
                    Point3d ptB = b.QA;
                    ip = new Point3d(0.5 * (ptA.X + ptB.X), 0.5 * (ptA.Y + ptB.Y), 0.5 * (ptA.Z + ptB.Z));
                }

                a.QB = ip;
                b.QA = ip;
            }
        }

        /// <summary>
        /// Reports a gap only when the loop is hit straight ahead, between a small start distance
        /// and just over twice the width, and the nearest such hit is closer than twice the width.
        /// With width 10 and tolerance 0.01, the search runs from 1 to 21.5, hits may stray 0.2
        /// sideways, and only distances under 19.99 count.
        /// </summary>
        private static bool TryFindOppositeLoopDistance(Point3d point, Vector3d direction, Curve loop, double requestedWidth, double tol, out double distance)
        {
            distance = double.MaxValue;
            if (loop == null || !loop.IsValid) return false;
            if (direction.IsTiny(1e-12)) return false;

            // The vector parameter is a local copy, so unitizing does not affect the caller's
            // direction.
            direction.Unitize();

            double minSearch = Math.Max(tol * 100.0, requestedWidth * 0.01);
            double maxSearch = requestedWidth * 2.05 + (tol * 100.0);
            if (maxSearch <= minSearch) return false;

            // Starting the ray a little off the loop keeps it from reporting the segment it starts
            // on.
            Line ray = new Line(point + direction * minSearch, point + direction * maxSearch);

            CurveIntersections intersections = null;
            try
            {
                intersections = Rhino.Geometry.Intersect.Intersection.CurveLine(loop, ray, tol, tol);
            }
            catch { return false; }

            if (intersections == null || intersections.Count == 0) return false;

            for (int i = 0; i < intersections.Count; i++)
            {
                IntersectionEvent e = intersections[i];
                if (e == null || !e.IsPoint) continue;

                Vector3d delta = e.PointA - point;
                double projected = delta * direction;
                // Hits are re-measured along the ray so only points ahead of the start and within
                // range count.
                if (projected <= minSearch || projected > maxSearch) continue;

                Vector3d normalPart = delta - (direction * projected);
                // Drops hits that lie noticeably off the ray line.
                if (normalPart.Length > Math.Max(tol * 20.0, requestedWidth * 0.005)) continue;

                if (projected < distance) distance = projected;
            }

            if (distance == double.MaxValue) return false;
            if (distance < requestedWidth * 2.0 - tol) return true;

            return false;
        }

        /// <summary>
        /// Returns the point a given arc length in from the chosen end, capped at 45% of the curve
        /// length so the start and end samples never cross. A non-positive length or a failed
        /// length lookup falls back to the endpoint itself; an invalid curve gives Point3d.Unset.
        /// </summary>
        private static Point3d SamplePointByLength(Curve curve, double distance, bool fromStart)
        {
            if (curve == null || !curve.IsValid) return Point3d.Unset;

            double len = curve.GetLength();
            if (len <= 0.0) return fromStart ? curve.PointAtStart : curve.PointAtEnd;

            double target = distance;
            if (target < 0.0) target = 0.0;
            if (target > len * 0.45) target = len * 0.45;
            // Measuring from the end is done by converting to the equivalent distance from the
            // start.
            if (!fromStart) target = len - target;

            try
            {
                double t;
                if (curve.LengthParameter(target, out t))
                    return curve.PointAt(t);
            }
            catch { }

            return fromStart ? curve.PointAtStart : curve.PointAtEnd;
        }

        private static double Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// Uses the active Rhino document's absolute tolerance when one exists, otherwise 0.01.
        /// </summary>
        private static double ModelTol()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null) return doc.ModelAbsoluteTolerance;
            }
            catch { }
            return 0.01;
        }

        /// <summary>
        /// Strips a Grasshopper object wrapper or goo to the underlying value. Anything else, or
        /// goo whose script value is null or throws, comes back unchanged.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value == null) return null;

            Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper = value as Grasshopper.Kernel.Types.GH_ObjectWrapper;
            if (wrapper != null) return wrapper.Value;

            Grasshopper.Kernel.Types.IGH_Goo goo = value as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                try
                {
                    object v = goo.ScriptVariable();
                    if (v != null) return v;
                }
                catch { }
            }

            return value;
        }

        /// <summary>
        /// Collections are converted item by item, with strings excluded from being treated as
        /// collections, while a single object is converted directly. Several valid parts are joined
        /// and only the first joined Brep is used; if joining returns nothing, the first part is
        /// used alone.
        /// </summary>
        private static Brep PrepareBrep(object geometry, double tol)
        {
            List<Brep> parts = new List<Brep>();
            object g = Unwrap(geometry);

            if (g is System.Collections.IEnumerable && !(g is string) && !(g is Brep) && !(g is Surface) && !(g is BrepFace) && !(g is GeometryBase))
            {
                System.Collections.IList list = g as System.Collections.IList;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        Brep b = EnsureBrep(list[i]);
                        if (b != null && b.IsValid) parts.Add(b);
                    }
                }
                else
                {
                    foreach (object item in (IEnumerable)g)
                    {
                        Brep b = EnsureBrep(item);
                        if (b != null && b.IsValid) parts.Add(b);
                    }
                }
            }
            else
            {
                Brep b = EnsureBrep(g);
                if (b != null && b.IsValid) parts.Add(b);
            }

            if (parts.Count == 0) return null;
            if (parts.Count == 1) return parts[0];

            Brep[] joined = Brep.JoinBreps(parts, tol);
            if (joined != null && joined.Length > 0 && joined[0] != null)
                return joined[0];

            return parts[0];
        }

        /// <summary>
        /// Brep inputs are duplicated, surfaces wrapped in a new Brep and faces duplicated as their
        /// own Brep. Other geometry goes through Brep.TryConvertBrep, and anything else yields
        /// null.
        /// </summary>
        private static Brep EnsureBrep(object geometry)
        {
            if (geometry == null) return null;
            object g = Unwrap(geometry);

            Brep b = g as Brep;
            if (b != null) return b.DuplicateBrep();

            Surface s = g as Surface;
            if (s != null) return Brep.CreateFromSurface(s);

            BrepFace f = g as BrepFace;
            if (f != null) return f.DuplicateFace(true);

            GeometryBase gb = g as GeometryBase;
            if (gb != null)
            {
                Brep converted = Brep.TryConvertBrep(gb);
                if (converted != null) return converted;
            }

            return null;
        }

        /// <summary>
        /// Uses the plane of the first face when that face is planar within tolerance. Otherwise it
        /// fits a plane through all vertices, which needs at least three, and the last resort is
        /// world XY.
        /// </summary>
        private static Plane FitPlane(Brep brep, double tol)
        {
            Plane p;
            if (brep != null && brep.Faces.Count > 0 && brep.Faces[0].TryGetPlane(out p, tol))
                return p;

            List<Point3d> pts = new List<Point3d>();
            if (brep != null && brep.Vertices != null && brep.Vertices.Count > 2)
            {
                for (int i = 0; i < brep.Vertices.Count; i++)
                    pts.Add(brep.Vertices[i].Location);
            }

            Plane fit;
            if (pts.Count >= 3 && Plane.FitPlaneToPoints(pts, out fit) == PlaneFitResult.Success)
                return fit;

            return Plane.WorldXY;
        }

        /// <summary>
        /// Both outer and inner boundary edges are collected; if there are none, as on a closed
        /// solid, all edges are used instead. The pieces are joined and the closed result with the
        /// largest absolute area is chosen, so for a plate with holes the outer boundary wins. Open
        /// joined curves are ignored, and a closed curve whose area cannot be computed still counts
        /// with area 0.
        /// </summary>
        private static Curve OuterLoopFromNakedEdges(Brep brep, double tol)
        {
            Curve[] naked = null;
            try { naked = brep.DuplicateNakedEdgeCurves(true, true); }
            catch { naked = null; }

            if (naked == null || naked.Length == 0)
            {
                try { naked = brep.DuplicateEdgeCurves(true); }
                catch { naked = null; }
            }

            if (naked == null || naked.Length == 0) return null;

            Curve[] joined = null;
            try { joined = Curve.JoinCurves(naked, tol); }
            catch { joined = null; }

            if (joined == null || joined.Length == 0) return null;

            Curve bestCurve = null;
            double bestArea = -1.0;
            for (int i = 0; i < joined.Length; i++)
            {
                Curve c = joined[i];
                if (c == null || !c.IsValid || !c.IsClosed) continue;

                double area = 0.0;
                try
                {
                    var amp = AreaMassProperties.Compute(c);
                    if (amp != null) area = Math.Abs(amp.Area);
                }
                catch { area = 0.0; }

                if (area > bestArea)
                {
                    bestArea = area;
                    bestCurve = c;
                }
            }

            return bestCurve;
        }

        /// <summary>
        /// Per-segment state passed from the first pass through the miter step to face creation. A
        /// and B are the loop endpoints and QA and QB the outer corners, which the miter step may
        /// move. OffsetA and OffsetB are the widths used at each end and are read by the miter step
        /// to bound how far a joint may move.
        /// </summary>
        private class SegmentData
        {
            public bool Valid;
            public Curve Segment;
            public Point3d A;
            public Point3d B;
            public Point3d QA;
            public Point3d QB;
            public Vector3d Tangent;
            public Vector3d Direction;
            public double OffsetA;
            public double OffsetB;
            public bool GapLimitedA;
            public bool GapLimitedB;
        }
    }
}
