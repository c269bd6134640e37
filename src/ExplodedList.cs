/*
 * Takes a list of geometry, splits it into separate parts, and pushes each part away from the
 * centre of the whole set. It outputs the moved copies, numbered text dots, dimension lines with
 * outlined size labels, a drawn part-list table and tab-separated text for a spreadsheet.
 * SolveInstance reads the inputs and hands everything to Solve. Solve first gathers parts (Unwrap,
 * CollectParts), then moves each one, dimensions it and records its sizes, and finally groups
 * equal sizes into the table and the text. All sizes come from world-axis bounding boxes, sorted
 * largest first into L, W and D.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace CncPath
{
    public class ExplodedList : GH_Component
    {
        public ExplodedList()
          : base(
              "ExplodedList",
              "EList",
              "Creates an exploded view with part numbers, dimensions, part list curves, and Excel-ready text.",
              "CNC.Path",
              "Utility")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Items are read as plain objects because Solve unwraps Grasshopper wrappers itself.
            // With the default 0 for all three distances, both the ratio move and the fallback
            // move are zero, so parts come out in place.
            p.AddGenericParameter("Geometry", "G", "Input geometry list. Supports Brep, Mesh, Curve, Surface, and Extrusion.", GH_ParamAccess.list);
            p.AddNumberParameter("XDistance", "X", "Explosion distance in X direction.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("YDistance", "Y", "Explosion distance in Y direction.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("ZDistance", "Z", "Explosion distance in Z direction.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // The order of these outputs defines indices 0 to 5, which the SetData calls at the
            // end of SolveInstance must match.
            p.AddGenericParameter("ExplodedGeometry", "E", "Moved exploded geometry parts.", GH_ParamAccess.list);
            p.AddGenericParameter("NumberDots", "N", "TextDot numbers placed at each part center.", GH_ParamAccess.list);
            p.AddCurveParameter("SizeTextCurves", "S", "Text curves for size labels.", GH_ParamAccess.list);
            p.AddCurveParameter("DimensionCurves", "A", "Dimension guide curves and tick marks.", GH_ParamAccess.list);
            p.AddCurveParameter("PartListCurves", "P", "Part list table curves.", GH_ParamAccess.list);
            p.AddTextParameter("ExcelText", "XL", "Excel-ready tab-separated part list text.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var geomInputs = new List<object>();
            double xMove = 0.0;
            double yMove = 0.0;
            double zMove = 0.0;

            // With no geometry data the method returns before any output is set. The three
            // distances keep their defaults if they are missing.
            if (!DA.GetDataList(0, geomInputs)) return;
            DA.GetData(1, ref xMove);
            DA.GetData(2, ref yMove);
            DA.GetData(3, ref zMove);

            List<object> exploded;
            List<TextDot> numbers;
            List<Curve> sizeText;
            List<Curve> dimensions;
            List<Curve> partList;
            string excelText;

            // Solve assigns every out list before any early return, so the outputs are empty
            // rather than null when nothing usable comes in.
            Solve(
                geomInputs,
                xMove,
                yMove,
                zMove,
                out exploded,
                out numbers,
                out sizeText,
                out dimensions,
                out partList,
                out excelText
            );

            DA.SetDataList(0, exploded);
            DA.SetDataList(1, numbers);
            DA.SetDataList(2, sizeText);
            DA.SetDataList(3, dimensions);
            DA.SetDataList(4, partList);
            DA.SetData(5, excelText);
        }

        private static void Solve(
            List<object> geometry,
            double xMove,
            double yMove,
            double zMove,
            out List<object> exploded,
            out List<TextDot> numbers,
            out List<Curve> sizeText,
            out List<Curve> dimensions,
            out List<Curve> partList,
            out string excelText)
        {
            exploded = new List<object>();
            numbers = new List<TextDot>();
            sizeText = new List<Curve>();
            dimensions = new List<Curve>();
            partList = new List<Curve>();
            excelText = "";

            // Holds copies or split pieces of the inputs, so the input objects are never
            // transformed.
            var parts = new List<GeometryBase>();

            if (geometry == null)
                return;

            // One input can give several parts, for example a mesh with disjoint pieces. Part
            // numbers therefore follow this list, not the input order.
            for (int i = 0; i < geometry.Count; i++)
                CollectParts(Unwrap(geometry[i]), parts);

            if (parts.Count == 0)
                return;

            // Centres are taken before any move because they decide each part's direction relative
            // to the whole set.
            var originalCenters = new List<Point3d>();
            for (int i = 0; i < parts.Count; i++)
                originalCenters.Add(GetCenter(parts[i]));

            BoundingBox originalBox = UnionBox(parts);
            Point3d originalCenter = originalBox.Center;

            double xSize = originalBox.Max.X - originalBox.Min.X;
            double ySize = originalBox.Max.Y - originalBox.Min.Y;
            double zSize = originalBox.Max.Z - originalBox.Min.Z;

            // A set that is flat along an axis, such as curves all at Z 0, has zero extent there.
            // Using 1.0 keeps the later division finite and gives a ratio of 0 on that axis.
            if (xSize <= 1e-6) xSize = 1.0;
            if (ySize <= 1e-6) ySize = 1.0;
            if (zSize <= 1e-6) zSize = 1.0;

            // The reference is half the extent, so a centre at the box edge maps to a ratio of
            // plus or minus 1. The guard below only changes extents of 2e-6 or less.
            double xRef = xSize * 0.5;
            double yRef = ySize * 0.5;
            double zRef = zSize * 0.5;

            if (xRef <= 1e-6) xRef = 1.0;
            if (yRef <= 1e-6) yRef = 1.0;
            if (zRef <= 1e-6) zRef = 1.0;

            List<PartInfo> allInfos = new List<PartInfo>();

            for (int i = 0; i < parts.Count; i++)
            {
                GeometryBase g = parts[i];
                Point3d oldCenter = originalCenters[i];

                // Example: a union box spanning X 0 to 100 has centre 50 and xRef 50. A part
                // centred at X 90 gives a ratio of 0.8, so with xMove 20 it shifts 16. One at X 10
                // shifts minus 16. The clamp keeps any shift within the given distance.
                double xRatio = Clamp((oldCenter.X - originalCenter.X) / xRef, -1.0, 1.0);
                double yRatio = Clamp((oldCenter.Y - originalCenter.Y) / yRef, -1.0, 1.0);
                double zRatio = Clamp((oldCenter.Z - originalCenter.Z) / zRef, -1.0, 1.0);

                Vector3d move = new Vector3d(xRatio * xMove, yRatio * yMove, zRatio * zMove);

                // A part whose centre sits on the set's centre, such as a single part or the
                // middle one of three, would not move. It is instead put on a circle by index:
                // with 4 parts, i 1 gives angle pi/2 and a shift of (about 0, yMove, zMove). Every
                // such part gets the full zMove.
                if (move.IsTiny())
                {
                    double angle = Math.PI * 2.0 * i / Math.Max(1, parts.Count);
                    double fallbackX = Math.Abs(xMove) > 1e-6 ? Math.Cos(angle) * xMove : 0.0;
                    double fallbackY = Math.Abs(yMove) > 1e-6 ? Math.Sin(angle) * yMove : 0.0;
                    double fallbackZ = Math.Abs(zMove) > 1e-6 ? zMove : 0.0;
                    move = new Vector3d(fallbackX, fallbackY, fallbackZ);
                }

                // A part that cannot be duplicated is skipped, but its index still counts, so the
                // dot numbers can skip a value.
                GeometryBase moved = MoveGeometry(g, move);
                if (moved == null) continue;

                Point3d center = GetCenter(moved);
                // Dot numbers are 1-based positions in parts. They are not the row numbers of the
                // part list, which follow the sorted size groups.
                string num = (i + 1).ToString();

                exploded.Add(moved);
                numbers.Add(new TextDot(num, center));

                // Dimensions are measured on the moved copy, so they draw at the exploded
                // position.
                AddDimensionsOnGeometry(moved, dimensions, sizeText);

                double l, w, d;
                PartValues(moved, out l, out w, out d);
                // Each part counts once here. GroupPartInfos later merges equal sizes and sums the
                // quantities.
                allInfos.Add(new PartInfo(l, w, d, 1));
            }

            if (exploded.Count > 0)
            {
                var movedParts = new List<GeometryBase>();

                for (int i = 0; i < exploded.Count; i++)
                {
                    GeometryBase part = exploded[i] as GeometryBase;
                    if (part != null) movedParts.Add(part);
                }

                // The box of the moved parts decides where the part list goes and how big its text
                // is.
                BoundingBox movedBox = UnionBox(movedParts);
                MakePartList(allInfos, movedBox, partList);
                excelText = MakeExcelText(allInfos);
            }
        }

        /// <summary>
        /// Gives back the RhinoCommon object held inside a Grasshopper wrapper. If ScriptVariable
        /// throws, the wrapper itself is returned; it fails every geometry cast later and is
        /// dropped.
        /// </summary>
        private static object Unwrap(object x)
        {
            if (x == null) return null;

            IGH_Goo goo = x as IGH_Goo;
            if (goo != null)
            {
                try
                {
                    return goo.ScriptVariable();
                }
                catch
                {
                }
            }

            return x;
        }

        /// <summary>
        /// Returns an independent copy of a known geometry type, or null for anything that is not
        /// geometry. A null result makes the caller skip the item.
        /// </summary>
        private static GeometryBase DuplicateGeometry(object g)
        {
            if (g == null) return null;

            Brep b = g as Brep;
            if (b != null) return b.DuplicateBrep();

            Mesh mm = g as Mesh;
            if (mm != null) return mm.DuplicateMesh();

            Curve c = g as Curve;
            if (c != null) return c.DuplicateCurve();
            Surface surf = g as Surface;
            if (surf != null) return surf.Duplicate();
            Extrusion ext = g as Extrusion;
            if (ext != null)
            {
                Brep ebrep = ext.ToBrep();
                if (ebrep != null) return ebrep;
            }

            GeometryBase gb = g as GeometryBase;
            // Catches any other geometry type, such as points, through the general Duplicate.
            if (gb != null) return gb.Duplicate();

            return null;
        }

        /// <summary>
        /// Breps and extrusions each become one part. Extrusions are turned into Breps here, before
        /// the generic copy path. Meshes are split into their disjoint pieces, and other geometry
        /// is duplicated as it is.
        /// </summary>
        private static void CollectParts(object g, List<GeometryBase> parts)
        {
            if (g == null || parts == null) return;

            Brep b = g as Brep;
            if (b != null)
            {
                Brep db = b.DuplicateBrep();
                if (db != null) parts.Add(db);
                return;
            }

            Extrusion ext = g as Extrusion;
            if (ext != null)
            {
                Brep eb = ext.ToBrep();
                if (eb != null) parts.Add(eb);
                return;
            }

            Mesh m = g as Mesh;
            if (m != null)
            {
                Mesh[] pieces = null;
                try
                {
                    pieces = m.SplitDisjointPieces();
                }
                catch
                {
                    pieces = null;
                }

                // A single piece, or a failed split, keeps the whole mesh as one part rather than
                // adding the one piece.
                if (pieces != null && pieces.Length > 1)
                {
                    for (int i = 0; i < pieces.Length; i++)
                    {
                        if (pieces[i] != null) parts.Add(pieces[i]);
                    }
                    return;
                }

                Mesh dm = m.DuplicateMesh();
                if (dm != null) parts.Add(dm);
                return;
            }

            GeometryBase gb = DuplicateGeometry(g);
            if (gb != null) parts.Add(gb);
        }

        /// <summary>
        /// Moves a fresh copy, so the collected part in parts stays at its original place.
        /// </summary>
        private static GeometryBase MoveGeometry(GeometryBase g, Vector3d v)
        {
            GeometryBase d = DuplicateGeometry(g);
            if (d == null) return null;
            d.Transform(Transform.Translation(v));
            return d;
        }

        /// <summary>
        /// Picks a centre in order of preference: the volume centroid for a solid Brep or closed
        /// mesh, then the area centroid, then the area centroid of a closed curve. Anything else
        /// falls back to the bounding-box centre. Each failed or null calculation falls through to
        /// the next option.
        /// </summary>
        private static Point3d GetCenter(GeometryBase g)
        {
            if (g == null) return Point3d.Origin;

            Brep b = g as Brep;
            if (b != null)
            {
                if (b.IsSolid)
                {
                    try
                    {
                        VolumeMassProperties mp = VolumeMassProperties.Compute(b);
                        if (mp != null) return mp.Centroid;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(b);
                    if (amp != null) return amp.Centroid;
                }
                catch
                {
                }
            }

            Mesh m = g as Mesh;
            if (m != null)
            {
                if (m.IsClosed)
                {
                    try
                    {
                        VolumeMassProperties vmp = VolumeMassProperties.Compute(m);
                        if (vmp != null) return vmp.Centroid;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(m);
                    if (amp != null) return amp.Centroid;
                }
                catch
                {
                }
            }

            Curve c = g as Curve;
            if (c != null && c.IsClosed)
            {
                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(c);
                    if (amp != null) return amp.Centroid;
                }
                catch
                {
                }
            }

            BoundingBox bb = g.GetBoundingBox(true);
            return bb.Center;
        }

        /// <summary>
        /// Returns the combined world-axis box of all non-null parts, or an empty box for a null
        /// list. Solve only calls this after checking that there are parts.
        /// </summary>
        private static BoundingBox UnionBox(List<GeometryBase> parts)
        {
            BoundingBox box = BoundingBox.Empty;

            if (parts == null) return box;

            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == null) continue;

                BoundingBox bb = parts[i].GetBoundingBox(true);
                box.Union(bb);
            }

            return box;
        }

        private static double Clamp(double v, double a, double b)
        {
            if (v < a) return a;
            if (v > b) return b;
            return v;
        }

        /// <summary>
        /// Values within 0.001 of a whole number print as integers: 12.0004 becomes 12, while 12.34
        /// becomes 12.3. ToString uses the current culture, so the decimal mark follows the system
        /// setting.
        /// </summary>
        private static string Fmt(double v)
        {
            if (Math.Abs(v - Math.Round(v)) < 0.001)
                return ((int)Math.Round(v)).ToString();

            return Math.Round(v, 1).ToString();
        }

        /// <summary>
        /// Rounds to one decimal for grouping, so 11.96 and 12.04 both key as 12 and land in one
        /// row.
        /// </summary>
        private static double SizeKey(double v)
        {
            return Math.Round(v, 1);
        }

        /// <summary>
        /// Returns up to three entries of label, axis name and length. Axes of 0.001 or less are
        /// left out, and the rest are sorted longest first and named L, W, D in that order.
        /// Example: a 30 by 200 by 18 box gives L on Y at 200, W on X at 30 and D on Z at 18.
        /// </summary>
        private static List<object[]> SortedSizeData(BoundingBox bb)
        {
            double LX = bb.Max.X - bb.Min.X;
            double WY = bb.Max.Y - bb.Min.Y;
            double DZ = bb.Max.Z - bb.Min.Z;

            List<object[]> raw = new List<object[]>();

            if (LX > 0.001) raw.Add(new object[] { "X", LX });
            if (WY > 0.001) raw.Add(new object[] { "Y", WY });
            if (DZ > 0.001) raw.Add(new object[] { "Z", DZ });

            raw.Sort(delegate(object[] a, object[] b)
            {
                double av = (double)a[1];
                double bv = (double)b[1];
                return bv.CompareTo(av);
            });

            List<object[]> result = new List<object[]>();
            string[] labels = new string[] { "L", "W", "D" };

            for (int i = 0; i < raw.Count && i < 3; i++)
            {
                result.Add(new object[] { labels[i], (string)raw[i][0], (double)raw[i][1] });
            }

            return result;
        }

        /// <summary>
        /// Sizes that SortedSizeData leaves out stay 0, so a flat curve reports D as 0.
        /// </summary>
        private static void PartValues(GeometryBase g, out double l, out double w, out double d)
        {
            l = 0.0;
            w = 0.0;
            d = 0.0;

            BoundingBox bb = g.GetBoundingBox(true);
            List<object[]> vals = SortedSizeData(bb);

            for (int i = 0; i < vals.Count; i++)
            {
                string label = (string)vals[i][0];
                double v = (double)vals[i][2];

                if (label == "L") l = v;
                if (label == "W") w = v;
                if (label == "D") d = v;
            }
        }

        /// <summary>
        /// Text height is 1.8% of the largest extent, kept between 1.2 and 5. An extent of 200
        /// gives 3.6, and 50 gives 0.9, which is raised to 1.2. A degenerate box gives 1.0.
        /// </summary>
        private static double AutoTextHeight(BoundingBox bb)
        {
            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            double dz = bb.Max.Z - bb.Min.Z;

            double maxSize = Math.Max(dx, Math.Max(dy, dz));

            if (maxSize <= 0.001)
                return 1.0;

            double h = maxSize * 0.018;

            if (h < 1.2) h = 1.2;
            if (h > 5.0) h = 5.0;

            return h;
        }

        /// <summary>
        /// Lays out text centred on point in the plane set by the two axes, then explodes it into
        /// outline curves. A zero axis, or any failure while building or exploding, returns an
        /// empty list, so the label is simply missing.
        /// </summary>
        private static List<Curve> MakeTextCurves(string text, Point3d point, Vector3d xaxis, Vector3d yaxis, double height)
        {
            List<Curve> result = new List<Curve>();

            Vector3d x = xaxis;
            Vector3d y = yaxis;

            if (x.IsTiny() || y.IsTiny())
                return result;

            x.Unitize();
            y.Unitize();

            Plane plane = new Plane(point, x, y);

            try
            {
                TextEntity te = new TextEntity();
                te.Plane = plane;
                te.PlainText = text;
                te.TextHeight = height;
                te.Justification = TextJustification.MiddleCenter;

                Curve[] cs = te.Explode();

                if (cs != null)
                {
                    for (int i = 0; i < cs.Length; i++)
                    {
                        if (cs[i] != null)
                            result.Add(cs[i]);
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        private static void AddText(List<Curve> output, string text, Point3d center, Vector3d xaxis, Vector3d yaxis, double height)
        {
            List<Curve> cs = MakeTextCurves(text, center, xaxis, yaxis, height);

            for (int i = 0; i < cs.Count; i++)
                output.Add(cs[i]);
        }

        private static void AddLine(List<Curve> output, Point3d a, Point3d b)
        {
            output.Add(new LineCurve(a, b));
        }

        /// <summary>
        /// Draws a line of length 2 times size, centred on p along tickVec. A zero direction adds
        /// nothing.
        /// </summary>
        private static void AddTick(List<Curve> output, Point3d p, Vector3d tickVec, double size)
        {
            Vector3d v = tickVec;
            if (v.IsTiny()) return;

            v.Unitize();

            Point3d a = p - v * size;
            Point3d b = p + v * size;

            AddLine(output, a, b);
        }

        /// <summary>
        /// Adds the main dimension line and its two end ticks to arrows, and the label curves to
        /// sizes. Each tick is 1.1 times h long, and the label is h high.
        /// </summary>
        private static void AddDim(
            List<Curve> arrows,
            List<Curve> sizes,
            Point3d p1,
            Point3d p2,
            Point3d labelPoint,
            string label,
            Vector3d textX,
            Vector3d textY,
            Vector3d tickDir,
            double h)
        {
            AddLine(arrows, p1, p2);
            AddTick(arrows, p1, tickDir, h * 0.55);
            AddTick(arrows, p2, tickDir, h * 0.55);
            AddText(sizes, label, labelPoint, textX, textY, h);
        }

        /// <summary>
        /// X labels read along X with ticks along Y. Y labels read along Y with their up direction
        /// toward minus X, and ticks along X. Any other name is treated as Z: text runs up Z with
        /// ticks along X.
        /// </summary>
        private static void AxisData(string name, out Vector3d textX, out Vector3d textY, out Vector3d tickDir)
        {
            if (name == "X")
            {
                textX = Vector3d.XAxis;
                textY = Vector3d.YAxis;
                tickDir = Vector3d.YAxis;
                return;
            }

            if (name == "Y")
            {
                textX = Vector3d.YAxis;
                textY = new Vector3d(-1, 0, 0);
                tickDir = Vector3d.XAxis;
                return;
            }

            textX = Vector3d.ZAxis;
            textY = Vector3d.XAxis;
            tickDir = Vector3d.XAxis;
        }

        /// <summary>
        /// The X and Y dimensions lie just above the top face, raised 0.15 times h. Because the
        /// extents are non-negative, each offset works out to 20% of the extent. Example: a box of
        /// 0 to 100 by 0 to 50 by 0 to 18 with h 1.8 puts the X dimension from (0,10,18.27) to
        /// (100,10,18.27), labelled at (50,10,18.27).
        /// </summary>
        private static void DimPoints(
            BoundingBox bb,
            string axisName,
            double h,
            out Point3d p1,
            out Point3d p2,
            out Point3d tp)
        {
            double minx = bb.Min.X;
            double maxx = bb.Max.X;
            double miny = bb.Min.Y;
            double maxy = bb.Max.Y;
            double minz = bb.Min.Z;
            double maxz = bb.Max.Z;

            double sx = maxx - minx;
            double sy = maxy - miny;

            double cx = (minx + maxx) * 0.5;
            double cy = (miny + maxy) * 0.5;
            double cz = (minz + maxz) * 0.5;

            double offsetZ = h * 0.15;
            double offsetY = Math.Min(sy * 0.20, sy * 0.38);
            double offsetX = Math.Min(sx * 0.20, sx * 0.38);

            if (axisName == "X")
            {
                double y0 = miny + offsetY;
                p1 = new Point3d(minx, y0, maxz + offsetZ);
                p2 = new Point3d(maxx, y0, maxz + offsetZ);
                tp = new Point3d(cx, y0, maxz + offsetZ);
                return;
            }

            if (axisName == "Y")
            {
                double x0 = minx + offsetX;
                p1 = new Point3d(x0, miny, maxz + offsetZ);
                p2 = new Point3d(x0, maxy, maxz + offsetZ);
                tp = new Point3d(x0, cy, maxz + offsetZ);
                return;
            }

            // The Z dimension runs up the vertical edge at maximum X and maximum Y, with no
            // offset.
            p1 = new Point3d(maxx, maxy, minz);
            p2 = new Point3d(maxx, maxy, maxz);
            tp = new Point3d(maxx, maxy, cz);
        }

        /// <summary>
        /// Only axes longer than 0.001 get a dimension. Each one draws a label such as "L 200" from
        /// that part's own text height.
        /// </summary>
        private static void AddDimensionsOnGeometry(GeometryBase g, List<Curve> arrows, List<Curve> sizes)
        {
            BoundingBox bb = g.GetBoundingBox(true);
            List<object[]> vals = SortedSizeData(bb);
            double h = AutoTextHeight(bb);

            for (int i = 0; i < vals.Count; i++)
            {
                string label = (string)vals[i][0];
                string axis = (string)vals[i][1];
                double v = (double)vals[i][2];
                string txt = label + " " + Fmt(v);

                Point3d p1, p2, tp;
                DimPoints(bb, axis, h, out p1, out p2, out tp);

                Vector3d xaxis, yaxis, tickDir;
                AxisData(axis, out xaxis, out yaxis, out tickDir);

                AddDim(arrows, sizes, p1, p2, tp, txt, xaxis, yaxis, tickDir, h);
            }
        }

        private static void AddRect(List<Curve> output, double minx, double miny, double maxx, double maxy, double z)
        {
            Point3d a = new Point3d(minx, miny, z);
            Point3d b = new Point3d(maxx, miny, z);
            Point3d c = new Point3d(maxx, maxy, z);
            Point3d d = new Point3d(minx, maxy, z);

            AddLine(output, a, b);
            AddLine(output, b, c);
            AddLine(output, c, d);
            AddLine(output, d, a);
        }

        /// <summary>
        /// A value type: a copy read from a list or dictionary must be written back for a change to
        /// stick.
        /// </summary>
        private struct PartInfo
        {
            public double L;
            public double W;
            public double D;
            public int Qty;

            public PartInfo(double l, double w, double d, int qty)
            {
                L = l;
                W = w;
                D = d;
                Qty = qty;
            }
        }

        /// <summary>
        /// Groups entries whose sizes match after rounding to one decimal. Each group keeps the
        /// exact sizes of its first entry, and the groups are sorted by L, then W, then D, largest
        /// first. Example: two parts of 200, 30, 18 and one of 150, 30, 18 give two groups: 200
        /// with quantity 2 first, then 150 with quantity 1.
        /// </summary>
        private static List<PartInfo> GroupPartInfos(List<PartInfo> raw)
        {
            Dictionary<string, PartInfo> all = new Dictionary<string, PartInfo>();

            for (int i = 0; i < raw.Count; i++)
            {
                string key = SizeKey(raw[i].L).ToString() + "_" +
                             SizeKey(raw[i].W).ToString() + "_" +
                             SizeKey(raw[i].D).ToString();

                if (!all.ContainsKey(key))
                    all[key] = new PartInfo(raw[i].L, raw[i].W, raw[i].D, 0);

                // The write-back on the next lines is needed because item is a copy of the stored
                // struct.
                PartInfo item = all[key];
                item.Qty += 1;
                all[key] = item;
            }

            List<PartInfo> infos = new List<PartInfo>(all.Values);

            infos.Sort(delegate(PartInfo a, PartInfo b)
            {
                int c1 = b.L.CompareTo(a.L);
                if (c1 != 0) return c1;

                int c2 = b.W.CompareTo(a.W);
                if (c2 != 0) return c2;

                return b.D.CompareTo(a.D);
            });

            return infos;
        }

        /// <summary>
        /// Builds a header plus one row per group, with two-digit numbers from 01. Lines are joined
        /// with newline characters and have no trailing newline.
        /// </summary>
        private static string MakeExcelText(List<PartInfo> infos)
        {
            List<PartInfo> groups = GroupPartInfos(infos);

            List<string> lines = new List<string>();
            lines.Add("NO\tL\tW\tD\tQTY");

            for (int i = 0; i < groups.Count; i++)
            {
                lines.Add(
                    (i + 1).ToString("00") + "\t" +
                    Fmt(groups[i].L) + "\t" +
                    Fmt(groups[i].W) + "\t" +
                    Fmt(groups[i].D) + "\t" +
                    groups[i].Qty.ToString()
                );
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Draws the table as curves to the right of the moved parts, with its top edge level with
        /// their maximum Y. It is always drawn at Z 0.
        /// </summary>
        private static void MakePartList(List<PartInfo> infos, BoundingBox box, List<Curve> output)
        {
            if (infos == null || infos.Count == 0)
                return;

            List<PartInfo> groups = GroupPartInfos(infos);

            if (groups.Count == 0)
                return;

            double sxx = box.Max.X - box.Min.X;
            double syy = box.Max.Y - box.Min.Y;
            double szz = box.Max.Z - box.Min.Z;

            double maxSize = Math.Max(sxx, Math.Max(syy, szz));

            // Table text is 3.5% of the largest extent, kept between 4 and 14. For example, 300
            // gives 10.5, so each row is 29.4 high and the title band 41.16.
            double textH = maxSize * 0.035;
            if (textH < 4.0) textH = 4.0;
            if (textH > 14.0) textH = 14.0;

            double rowH = textH * 2.8;
            double top = rowH * 1.4;

            double[] colW = new double[]
            {
                textH * 7.0,
                textH * 11.5,
                textH * 11.5,
                textH * 11.5,
                textH * 9.0
            };

            // The column widths add up to 50.5 times the text height, for example 530.25 at a
            // height of 10.5.
            double totalW = 0.0;

            for (int i = 0; i < colW.Length; i++)
                totalW += colW[i];

            // Besides the title band, the height has room for one header row plus one row per
            // group.
            double totalH = top + rowH * (groups.Count + 1);

            double left = box.Max.X + textH * 2.5;
            double right = left + totalW;
            double topy = box.Max.Y;
            double bottom = topy - totalH;
            double z = 0.0;

            AddRect(output, left, bottom, right, topy, z);

            Point3d title = new Point3d((left + right) * 0.5, topy - top * 0.5, z);
            AddText(output, "PART LIST", title, Vector3d.XAxis, Vector3d.YAxis, textH * 1.25);

            double y = topy - top;
            AddLine(output, new Point3d(left, y, z), new Point3d(right, y, z));

            double[] x = new double[colW.Length + 1];
            x[0] = left;

            for (int i = 0; i < colW.Length; i++)
                x[i + 1] = x[i] + colW[i];

            // Column lines start below the title band, so the title spans the full width
            // undivided.
            for (int i = 0; i < x.Length; i++)
                AddLine(output, new Point3d(x[i], y, z), new Point3d(x[i], bottom, z));

            double y3 = y - rowH;

            AddLine(output, new Point3d(left, y3, z), new Point3d(right, y3, z));

            string[] head = new string[] { "NO", "L", "W", "D", "QTY" };

            for (int i = 0; i < head.Length; i++)
            {
                double cx = (x[i] + x[i + 1]) * 0.5;
                double cy = (y + y3) * 0.5;
                AddText(output, head[i], new Point3d(cx, cy, z), Vector3d.XAxis, Vector3d.YAxis, textH * 0.95);
            }

            // Data rows stack downward from the bottom of the header row. Each row draws its lower
            // border and then centres its five values in their cells.
            double yCurrent = y3;
            for (int i = 0; i < groups.Count; i++)
            {
                double yNext = yCurrent - rowH;
                AddLine(output, new Point3d(left, yNext, z), new Point3d(right, yNext, z));

                string[] vals = new string[]
                {
                    (i + 1).ToString("00"),
                    Fmt(groups[i].L),
                    Fmt(groups[i].W),
                    Fmt(groups[i].D),
                    groups[i].Qty.ToString()
                };

                for (int j = 0; j < vals.Length; j++)
                {
                    double cx = (x[j] + x[j + 1]) * 0.5;
                    double cy = (yCurrent + yNext) * 0.5;
                    AddText(output, vals[j], new Point3d(cx, cy, z), Vector3d.XAxis, Vector3d.YAxis, textH * 0.86);
                }

                yCurrent = yNext;
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this fixed GUID, so
        /// changing it stops existing files from finding it.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("D0C89931-08A2-4D47-9D1F-EEB8815EA118"); }
        }
    }
}
