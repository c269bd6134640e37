/*
 * Packs groups of Rhino geometry onto sheets as axis-aligned rectangles, then outputs moved copies
 * and a text report. Each input branch becomes one group. Its footprint is the combined bounding
 * box, optionally rotated by a set of angles. Each sheet is shrunk by the sheet gap to a usable
 * region. The group list is packed six times in different sort orders, each time placing groups
 * one by one at the lowest-growth candidate corner that clears earlier footprints by the item gap.
 * The best of the six runs is applied by rotating and translating duplicated geometry into a tree
 * keyed by sheet and placement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
    /// <summary>
    /// The only instance state is _tol and _eps, which Execute recomputes at the start of every
    /// solve, before any comparison uses _eps.
    /// </summary>
    public class RectNesting : GH_Component
    {
        /// <summary>
        /// Usable area of one sheet after insetting its bounding box by the sheet gap; Geometry and
        /// Box keep the unshrunk sheet for output.
        /// </summary>
        private class SheetData
        {
            public GeometryBase Geometry;
            public BoundingBox Box;
            /// <summary>
            /// MinX to MaxY bound the inset region in world XY; for example a 0..100 by 0..50 sheet
            /// with gap 5 gives 5..95 by 5..45.
            /// </summary>
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
            /// <summary>
            /// Width and Height are the inset spans, 90 and 40 in that example.
            /// </summary>
            public double Width;
            public double Height;
        }

        /// <summary>
        /// One input branch treated as a single rigid rectangle: all its geometry moves together
        /// under one rotation and one translation.
        /// </summary>
        private class GroupData
        {
            public List<GeometryBase> Geometry;
            /// <summary>
            /// Union of the members' bounding boxes; its center is the pivot both for the option
            /// boxes and for the final transform in Execute.
            /// </summary>
            public BoundingBox Box;
            /// <summary>
            /// Position of the branch among all tree paths, counting branches that were skipped, so
            /// values can have gaps.
            /// </summary>
            public int SourceIndex;
            public string SourcePath;

            /// <summary>
            /// Allowed rotations, sorted by SortOptions so smaller footprints come first.
            /// </summary>
            public List<AngleOption> Options;

            /// <summary>
            /// Width0 and Height0 are the unrotated extents; LongSide, ShortSide, Area and Aspect
            /// derive from the box and only feed the sort orders.
            /// </summary>
            public double Width0;
            public double Height0;
            public double LongSide;
            public double ShortSide;
            public double Area;
            public double Aspect;
        }

        /// <summary>
        /// Footprint of a group at one angle: the axis-aligned box around the rotated corners of
        /// the group box, so at angles other than multiples of 90 it is larger than the unrotated
        /// box.
        /// </summary>
        private class AngleOption
        {
            public double Angle;
            public BoundingBox RotatedBox;
            public double Width;
            public double Height;
            public double Area;
        }

        /// <summary>
        /// A named permutation of group indices that PackOrder walks in sequence.
        /// </summary>
        private class OrderData
        {
            public string Name;
            public List<int> Indices;
        }

        /// <summary>
        /// Per-sheet packing progress within one PackOrder run.
        /// </summary>
        private class SheetState
        {
            /// <summary>
            /// UsedRight and UsedTop are the farthest right and top edges placed so far; they start
            /// at the inset MinX and MinY so used extent is measured from the margin.
            /// </summary>
            public double UsedRight;
            public double UsedTop;
            public double UsedArea;
            /// <summary>
            /// Holds placed footprints without the gap; the gap is added at every overlap test
            /// instead.
            /// </summary>
            public List<PackedRect> Rects = new List<PackedRect>();
        }

        private class PackedRect
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
            public int GroupIndex;
        }

        /// <summary>
        /// Final position of one group: X and Y are where the lower-left corner of RotatedBox ends
        /// up.
        /// </summary>
        private class Placement
        {
            public int GroupIndex;
            public int SheetIndex;
            /// <summary>
            /// Counts placements per sheet starting at 1, which keeps output path index 0 free for
            /// the sheet geometry.
            /// </summary>
            public int LocalIndex;
            public double Angle;
            public BoundingBox RotatedBox;
            public double X;
            public double Y;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// Totals for one packing order; Failed lists group indices that fit on no sheet.
        /// </summary>
        private class PackResult
        {
            public int UsedSheets;
            /// <summary>
            /// Used height and width are summed over used sheets only, each measured from the inset
            /// minimum.
            /// </summary>
            public double TotalUsedHeight;
            public double TotalUsedWidth;
            public double UsedArea;
            public double Score;
            public List<Placement> Placements = new List<Placement>();
            public List<int> Failed = new List<int>();
        }

        /// <summary>
        /// Candidate position for a group; SheetUsageTop and SheetUsageRight are the sheet's
        /// extents if this trial were accepted, and these drive ranking.
        /// </summary>
        private class Trial
        {
            public bool Valid;
            public int SheetIndex;
            public int GroupIndex;
            public double Angle;
            public BoundingBox RotatedBox;
            public double X;
            public double Y;
            public double Width;
            public double Height;
            public double Right;
            public double Top;
            public double SheetUsageTop;
            public double SheetUsageRight;
            /// <summary>
            /// AnglePriority of the angle, so 0 is preferred, then 90, then other angles.
            /// </summary>
            public double AngleCost;
        }

        /// <summary>
        /// Both are overwritten in Execute; _eps is the comparison slack used by every geometric
        /// test.
        /// </summary>
        private double _tol = 0.001;
        private double _eps = 0.000000001;

        public RectNesting()
            : base(
                "RectNesting",
                "RectNest",
                "Rectangular nesting for grouped parts on sheets.",
                "CNC.Path",
                "Nest"
            )
        {
        }

        /// <summary>
        /// Parts come as a tree so each branch can become one group; sheets are a flat list of any
        /// geometry-like items.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "Parts as tree. Each branch is nested as one group.", GH_ParamAccess.tree);
            p.AddGenericParameter("Sheets", "S", "Sheet geometries.", GH_ParamAccess.list);
            p.AddGenericParameter("Rot", "R", "Rotation step or domain. 0 disables rotation, 1 enables 90 degrees.", GH_ParamAccess.item);
            p.AddNumberParameter("ItemGap", "IG", "Exact gap between nested groups.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("SheetGap", "SG", "Margin from sheet border.", GH_ParamAccess.item, 0.0);

            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Nested", "N", "Nested sheets and placed parts.", GH_ParamAccess.tree);
            p.AddTextParameter("Info", "I", "Nesting report.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Part and Sheets are required: if either cannot be read, the solve stops with no output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> partTree = null;
            List<object> sheets = new List<object>();
            // Defaults stay when the optional inputs are empty; a rot of 90 makes BuildAngles
            // produce the angles 0 and 90.
            object rot = 90.0;
            double itemGap = 0.0;
            double sheetGap = 0.0;

            if (!DA.GetDataTree(0, out partTree)) return;
            if (!DA.GetDataList(1, sheets)) return;

            DA.GetData(2, ref rot);
            DA.GetData(3, ref itemGap);
            DA.GetData(4, ref sheetGap);

            DataTree<GeometryBase> tree;
            string info;

            Execute(partTree, sheets, rot, itemGap, sheetGap, out tree, out info);

            DA.SetDataTree(0, tree);
            DA.SetData(1, info);
        }

        /// <summary>
        /// Runs the whole pipeline in order: _eps must be set before sheets, groups and options are
        /// built, because every test in them uses it.
        /// </summary>
        private void Execute(
            GH_Structure<IGH_Goo> Part,
            IList Sheets,
            object Rot,
            double ItemGap,
            double SheetGap,
            out DataTree<GeometryBase> Nested,
            out string Info
        )
        {
            _tol = 0.001;

            // The active document's model absolute tolerance replaces the 0.001 default; _eps is a
            // thousandth of it but never below 1e-9, so a tolerance of 0.01 gives _eps 0.00001.
            if (RhinoDoc.ActiveDoc != null)
                _tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            _eps = Math.Max(_tol * 0.001, 0.000000001);

            // Negative gaps are clamped to zero.
            double itemGap = Math.Max(0.0, ItemGap);
            double sheetGap = Math.Max(0.0, SheetGap);

            DataTree<GeometryBase> outTree = new DataTree<GeometryBase>();
            List<string> lines = new List<string>();

            List<double> angles = BuildAngles(Rot);

            List<SheetData> sheetDataList = BuildSheets(Sheets, sheetGap);
            List<GroupData> groups = BuildGroups(Part);

            // Derived metrics must be filled before BuildOrders, which sorts by them.
            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].Options = BuildOptions(groups[i].Box, angles);
                groups[i].Area = BoxArea(groups[i].Box);
                groups[i].Width0 = groups[i].Box.Max.X - groups[i].Box.Min.X;
                groups[i].Height0 = groups[i].Box.Max.Y - groups[i].Box.Min.Y;
                groups[i].LongSide = Math.Max(groups[i].Width0, groups[i].Height0);
                groups[i].ShortSide = Math.Min(groups[i].Width0, groups[i].Height0);
                // Long side over short side, so a 10 by 4 box gives 2.5; a flat group whose short
                // side is within _eps gets 0 instead of a division by a near-zero value.
                groups[i].Aspect = groups[i].ShortSide > _eps ? groups[i].LongSide / groups[i].ShortSide : 0.0;
            }

            List<OrderData> orders = BuildOrders(groups);

            PackResult best = null;
            string bestOrder = "";

            // Each order is packed from scratch; a later order replaces the current best only when
            // IsBetterResult says it is strictly better, so the earlier order wins ties.
            for (int o = 0; o < orders.Count; o++)
            {
                PackResult r = PackOrder(orders[o], groups, sheetDataList, itemGap);

                if (best == null || IsBetterResult(r, best))
                {
                    best = r;
                    bestOrder = orders[o].Name;
                }
            }

            // Every accepted sheet is output at path {s;0}, used or not; s is the index among
            // accepted sheets, matching SheetIndex in the placements.
            for (int s = 0; s < sheetDataList.Count; s++)
            {
                GeometryBase sheetGeo = DuplicateGeometry(sheetDataList[s].Geometry);

                if (sheetGeo != null)
                {
                    outTree.Add(sheetGeo, new GH_Path(s, 0));
                }
            }

            if (best != null)
            {
                for (int p = 0; p < best.Placements.Count; p++)
                {
                    Placement pl = best.Placements[p];
                    GroupData g = groups[pl.GroupIndex];

                    // Each placed group gets its own branch {sheet;local}.
                    GH_Path outputPath = new GH_Path(pl.SheetIndex, pl.LocalIndex);

                    // Rotates about the group box center, the same pivot RotateBoundingBox used,
                    // so the rotated geometry lies inside pl.RotatedBox; the move then brings that
                    // box's min corner to X,Y. Rotating after moving would use the wrong pivot.
                    Transform rot = Transform.Rotation(
                        RhinoMath.ToRadians(pl.Angle),
                        Vector3d.ZAxis,
                        g.Box.Center
                    );

                    Transform move = Transform.Translation(
                        pl.X - pl.RotatedBox.Min.X,
                        pl.Y - pl.RotatedBox.Min.Y,
                        0.0
                    );

                    // Members are duplicated before transforming, leaving the group's stored
                    // copies unchanged; members whose duplicate is null are skipped.
                    for (int gm = 0; gm < g.Geometry.Count; gm++)
                    {
                        GeometryBase gg = DuplicateGeometry(g.Geometry[gm]);

                        if (gg == null)
                            continue;

                        gg.Transform(rot);
                        gg.Transform(move);

                        outTree.Add(gg, outputPath);
                    }
                }
            }

            // When best is null, every group counts as failed and no sheet counts as used.
            int totalPlaced = best != null ? best.Placements.Count : 0;
            int totalFailed = best != null ? best.Failed.Count : groups.Count;
            int usedSheets = best != null ? best.UsedSheets : 0;

            lines.Add("Rectangular Nesting");
            lines.Add("Sheets: " + sheetDataList.Count.ToString());
            lines.Add("Branches: " + groups.Count.ToString());
            lines.Add("Placed: " + totalPlaced.ToString());
            lines.Add("Failed: " + totalFailed.ToString());
            lines.Add("Used Sheets: " + usedSheets.ToString());
            // Numbers here are formatted with the current culture.
            lines.Add("ItemGap: " + itemGap.ToString());
            lines.Add("SheetGap: " + sheetGap.ToString());
            lines.Add("Rotation Angles: " + AngleText(angles));
            lines.Add("Best Sort: " + bestOrder);

            // Failed branches are listed by their tree path text, such as {0;2}.
            if (best != null && best.Failed.Count > 0)
            {
                lines.Add("Failed Branches:");

                for (int f = 0; f < best.Failed.Count; f++)
                {
                    int gi = best.Failed[f];
                    lines.Add(groups[gi].SourcePath);
                }
            }

            Nested = outTree;
            Info = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Sheets are dropped silently when their geometry cannot be read, their bounding box is
        /// invalid, or the inset region is not wider and taller than _eps, so sheet indices count
        /// only accepted sheets. For example, a sheet 10 wide with gap 5 collapses to zero width
        /// and is skipped.
        /// </summary>
        private List<SheetData> BuildSheets(IList rawSheets, double gap)
        {
            List<SheetData> list = new List<SheetData>();

            if (rawSheets == null)
                return list;

            for (int i = 0; i < rawSheets.Count; i++)
            {
                GeometryBase g = ReadGeometry(rawSheets[i]);

                if (g == null)
                    continue;

                // Only the X and Y of this box are used, so sheets are treated as lying in the XY
                // plane.
                BoundingBox bb = g.GetBoundingBox(true);

                if (!bb.IsValid)
                    continue;

                double minX = bb.Min.X + gap;
                double minY = bb.Min.Y + gap;
                double maxX = bb.Max.X - gap;
                double maxY = bb.Max.Y - gap;

                if (maxX <= minX + _eps)
                    continue;

                if (maxY <= minY + _eps)
                    continue;

                SheetData sd = new SheetData();
                sd.Geometry = g;
                sd.Box = bb;
                sd.MinX = minX;
                sd.MinY = minY;
                sd.MaxX = maxX;
                sd.MaxY = maxY;
                sd.Width = maxX - minX;
                sd.Height = maxY - minY;

                list.Add(sd);
            }

            return list;
        }

        /// <summary>
        /// Each branch yields at most one group. Items that do not convert to geometry or have
        /// invalid boxes are left out. A branch with nothing left produces no group, and the report
        /// does not list it as failed.
        /// </summary>
        private List<GroupData> BuildGroups(GH_Structure<IGH_Goo> tree)
        {
            List<GroupData> list = new List<GroupData>();

            if (tree == null)
                return list;

            for (int bi = 0; bi < tree.PathCount; bi++)
            {
                GH_Path path = tree.get_Path(bi);
                IList branch = tree.get_Branch(path);

                if (branch == null)
                    continue;

                List<GeometryBase> geos = new List<GeometryBase>();
                BoundingBox bb = BoundingBox.Empty;

                for (int i = 0; i < branch.Count; i++)
                {
                    GeometryBase g = ReadGeometry(branch[i]);

                    if (g == null)
                        continue;

                    BoundingBox gbb = g.GetBoundingBox(true);

                    if (!gbb.IsValid)
                        continue;

                    geos.Add(g);

                    // BoundingBox.Empty is invalid, so the first valid member box seeds the union.
                    if (!bb.IsValid)
                    {
                        bb = gbb;
                    }
                    else
                    {
                        bb.Union(gbb);
                    }
                }

                if (geos.Count == 0 || !bb.IsValid)
                    continue;

                GroupData data = new GroupData();
                data.Geometry = geos;
                data.Box = bb;
                data.SourceIndex = bi;
                data.SourcePath = path.ToString();

                list.Add(data);
            }

            return list;
        }

        /// <summary>
        /// Builds one footprint per angle from the group box. Degenerate footprints and repeats are
        /// dropped before the list is sorted.
        /// </summary>
        private List<AngleOption> BuildOptions(BoundingBox box, List<double> angleList)
        {
            List<AngleOption> list = new List<AngleOption>();

            for (int i = 0; i < angleList.Count; i++)
            {
                double ang = angleList[i];

                BoundingBox rb = RotateBoundingBox(box, ang);

                double w = rb.Max.X - rb.Min.X;
                double h = rb.Max.Y - rb.Min.Y;

                // A footprint with zero width or height is rejected. A group flat along X or Y can
                // therefore lose every option when only 0 and 90 are allowed, and it then fails on
                // every sheet.
                if (w <= _eps || h <= _eps)
                    continue;

                // An entry is a duplicate only when width, height and angle all match, so a square
                // keeps both 0 and 90.
                bool duplicate = false;

                for (int k = 0; k < list.Count; k++)
                {
                    if (Math.Abs(list[k].Width - w) < _eps &&
                        Math.Abs(list[k].Height - h) < _eps &&
                        Math.Abs(list[k].Angle - ang) < _eps)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (duplicate)
                    continue;

                AngleOption o = new AngleOption();
                o.Angle = ang;
                o.RotatedBox = rb;
                o.Width = w;
                o.Height = h;
                o.Area = w * h;

                list.Add(o);
            }

            SortOptions(list);

            return list;
        }

        /// <summary>
        /// Exchange sort by ascending area, then shorter long side, then AnglePriority. A 10 by 4
        /// box gives area 40 at both 0 and 90 with long side 10, so 0 comes first. At 45 its
        /// footprint is about 9.9 by 9.9, area about 98, and sorts last. Earlier options win fully
        /// tied trials.
        /// </summary>
        private void SortOptions(List<AngleOption> options)
        {
            for (int i = 0; i < options.Count - 1; i++)
            {
                for (int j = i + 1; j < options.Count; j++)
                {
                    bool swap = false;

                    if (options[j].Area < options[i].Area - _eps)
                    {
                        swap = true;
                    }
                    else if (Math.Abs(options[j].Area - options[i].Area) <= _eps)
                    {
                        double longJ = Math.Max(options[j].Width, options[j].Height);
                        double longI = Math.Max(options[i].Width, options[i].Height);

                        if (longJ < longI - _eps)
                        {
                            swap = true;
                        }
                        else if (Math.Abs(longJ - longI) <= _eps)
                        {
                            if (AnglePriority(options[j].Angle) < AnglePriority(options[i].Angle))
                            {
                                swap = true;
                            }
                        }
                    }

                    if (swap)
                    {
                        AngleOption tmp = options[i];
                        options[i] = options[j];
                        options[j] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// Ranks 0 first and 90 second; other angles get 2 plus a/180, so 30 gives about 2.167 and
        /// 150 about 2.833. Normalizing first makes -90 count as 90.
        /// </summary>
        private double AnglePriority(double angle)
        {
            double a = NormalizeAngle(angle);

            if (Math.Abs(a) < 0.0001)
                return 0.0;

            if (Math.Abs(a - 90.0) < 0.0001)
                return 1.0;

            return 2.0 + a / 180.0;
        }

        /// <summary>
        /// Six orders are always produced, even for zero groups. Modes 0 to 4 sort descending by
        /// the named metric, and mode 5 keeps input order.
        /// </summary>
        private List<OrderData> BuildOrders(List<GroupData> groups)
        {
            List<OrderData> orders = new List<OrderData>();

            orders.Add(MakeOrder(groups, "LongSide", 0));
            orders.Add(MakeOrder(groups, "Width", 1));
            orders.Add(MakeOrder(groups, "Height", 2));
            orders.Add(MakeOrder(groups, "Area", 3));
            orders.Add(MakeOrder(groups, "Aspect", 4));
            orders.Add(MakeOrder(groups, "Original", 5));

            return orders;
        }

        /// <summary>
        /// Starts from the identity order and runs an exchange sort in which ShouldSwapGroups
        /// decides whether the later index should come first; LongSide values 3, 8, 5 end as 8, 5,
        /// 3.
        /// </summary>
        private OrderData MakeOrder(List<GroupData> groups, string name, int mode)
        {
            OrderData o = new OrderData();
            o.Name = name;
            o.Indices = new List<int>();

            for (int i = 0; i < groups.Count; i++)
            {
                o.Indices.Add(i);
            }

            for (int i = 0; i < o.Indices.Count - 1; i++)
            {
                for (int j = i + 1; j < o.Indices.Count; j++)
                {
                    int a = o.Indices[i];
                    int b = o.Indices[j];

                    if (ShouldSwapGroups(groups[a], groups[b], mode))
                    {
                        int tmp = o.Indices[i];
                        o.Indices[i] = o.Indices[j];
                        o.Indices[j] = tmp;
                    }
                }
            }

            return o;
        }

        /// <summary>
        /// True when b should precede a: a larger sort value, or, within _eps, a larger area, or
        /// then a larger long side. Mode 5 never swaps, so the Original order is the branch order.
        /// </summary>
        private bool ShouldSwapGroups(GroupData a, GroupData b, int mode)
        {
            if (mode == 5)
                return false;

            double aa = GroupSortValue(a, mode);
            double bb = GroupSortValue(b, mode);

            if (bb > aa + _eps)
                return true;

            if (Math.Abs(bb - aa) <= _eps)
            {
                if (b.Area > a.Area + _eps)
                    return true;

                if (Math.Abs(b.Area - a.Area) <= _eps)
                {
                    if (b.LongSide > a.LongSide + _eps)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a mode number to the metric that ShouldSwapGroups compares.
        /// </summary>
        private double GroupSortValue(GroupData g, int mode)
        {
            if (mode == 0)
                return g.LongSide;

            if (mode == 1)
                return g.Width0;

            if (mode == 2)
                return g.Height0;

            if (mode == 3)
                return g.Area;

            if (mode == 4)
                return g.Aspect;

            return -g.SourceIndex;
        }

        /// <summary>
        /// Greedy single pass: each group in order is placed at the best trial over all sheets and
        /// is never moved again. Groups that fit nowhere are recorded as failed, and the run
        /// continues with the next group.
        /// </summary>
        private PackResult PackOrder(OrderData order, List<GroupData> groups, List<SheetData> sheets, double gap)
        {
            PackResult result = new PackResult();

            List<SheetState> states = new List<SheetState>();

            for (int s = 0; s < sheets.Count; s++)
            {
                SheetState st = new SheetState();
                st.UsedRight = sheets[s].MinX;
                st.UsedTop = sheets[s].MinY;
                st.UsedArea = 0.0;

                states.Add(st);
            }

            // Per-sheet counters supply LocalIndex.
            int[] localCounters = new int[sheets.Count];

            for (int oi = 0; oi < order.Indices.Count; oi++)
            {
                int gi = order.Indices[oi];
                GroupData g = groups[gi];

                Trial best = null;

                // Every sheet is searched, but IsBetterTrial ranks a lower sheet index first, so
                // the group lands on the first sheet where it fits at all.
                for (int s = 0; s < sheets.Count; s++)
                {
                    Trial tr = FindBestTrialInSheet(gi, g, sheets[s], states[s], s, gap);

                    if (tr == null)
                        continue;

                    if (!tr.Valid)
                        continue;

                    if (best == null || IsBetterTrial(tr, best))
                    {
                        best = tr;
                    }
                }

                if (best == null)
                {
                    result.Failed.Add(gi);
                    continue;
                }

                // Incremented before use, so the first part on a sheet gets LocalIndex 1.
                localCounters[best.SheetIndex]++;

                Placement pl = new Placement();
                pl.GroupIndex = gi;
                pl.SheetIndex = best.SheetIndex;
                pl.LocalIndex = localCounters[best.SheetIndex];
                pl.Angle = best.Angle;
                pl.RotatedBox = best.RotatedBox;
                pl.X = best.X;
                pl.Y = best.Y;
                pl.Width = best.Width;
                pl.Height = best.Height;

                result.Placements.Add(pl);

                // The stored footprint is the exact option box without gap; later IsFree checks
                // add the gap around it.
                PackedRect pr = new PackedRect();
                pr.MinX = pl.X;
                pr.MinY = pl.Y;
                pr.MaxX = pl.X + pl.Width;
                pr.MaxY = pl.Y + pl.Height;
                pr.GroupIndex = gi;

                SheetState st = states[pl.SheetIndex];
                st.Rects.Add(pr);

                if (pr.MaxX > st.UsedRight)
                    st.UsedRight = pr.MaxX;

                if (pr.MaxY > st.UsedTop)
                    st.UsedTop = pr.MaxY;

                // Sums footprint areas, not true part areas.
                st.UsedArea += pl.Width * pl.Height;
            }

            int usedSheets = 0;
            double usedHeight = 0.0;
            double usedWidth = 0.0;
            double usedArea = 0.0;

            // Only sheets with at least one placement contribute; two used sheets whose tops sit
            // 40 and 15 above their MinY give a TotalUsedHeight of 55.
            for (int s = 0; s < states.Count; s++)
            {
                if (states[s].Rects.Count > 0)
                {
                    usedSheets++;
                    usedHeight += states[s].UsedTop - sheets[s].MinY;
                    usedWidth += states[s].UsedRight - sheets[s].MinX;
                    usedArea += states[s].UsedArea;
                }
            }

            result.UsedSheets = usedSheets;
            result.TotalUsedHeight = usedHeight;
            result.TotalUsedWidth = usedWidth;
            result.UsedArea = usedArea;

            result.Score =
                result.Failed.Count * 1000000000000.0 +
                usedSheets * 1000000000.0 +
                usedHeight * 1000000.0 +
                usedWidth * 1000.0 -
                usedArea;

            return result;
        }

        /// <summary>
        /// Searches a discrete set of candidate corners: the sheet's lower-left, each placed rect's
        /// left and bottom edges, each rect's right and top edges plus the gap, and positions flush
        /// with the sheet's right and top edges for each option size. Every fitting option is tried
        /// at every in-bounds pair that IsFree accepts, and IsBetterTrialInSameSheet keeps the
        /// best; null means nothing fits. Cost grows with options times xs times ys times placed
        /// rects.
        /// </summary>
        private Trial FindBestTrialInSheet(
            int groupIndex,
            GroupData group,
            SheetData sheet,
            SheetState state,
            int sheetIndex,
            double gap
        )
        {
            Trial best = null;

            List<double> xs = new List<double>();
            List<double> ys = new List<double>();

            AddUnique(xs, sheet.MinX);
            AddUnique(ys, sheet.MinY);

            // A rect 0..30 by 0..20 with gap 2 adds x values 0 and 32 and y values 0 and 22, so
            // the next part can sit right of it or above it at exactly the gap.
            for (int r = 0; r < state.Rects.Count; r++)
            {
                AddUnique(xs, state.Rects[r].MinX);
                AddUnique(xs, state.Rects[r].MaxX + gap);

                AddUnique(ys, state.Rects[r].MinY);
                AddUnique(ys, state.Rects[r].MaxY + gap);
            }

            for (int oi = 0; oi < group.Options.Count; oi++)
            {
                AngleOption o = group.Options[oi];

                // Options larger than the inset region are skipped, both here and in the search
                // below.
                if (o.Width > sheet.Width + _eps)
                    continue;

                if (o.Height > sheet.Height + _eps)
                    continue;

                // Flush candidates let a part sit against the right or top margin.
                AddUnique(xs, sheet.MaxX - o.Width);
                AddUnique(ys, sheet.MaxY - o.Height);
            }

            SortDoubleList(xs);
            SortDoubleList(ys);

            for (int oi = 0; oi < group.Options.Count; oi++)
            {
                AngleOption o = group.Options[oi];

                if (o.Width > sheet.Width + _eps)
                    continue;

                if (o.Height > sheet.Height + _eps)
                    continue;

                for (int xi = 0; xi < xs.Count; xi++)
                {
                    double x = xs[xi];

                    // Bounds checks allow an overshoot of _eps, so sizes equal up to rounding
                    // still fit.
                    if (x < sheet.MinX - _eps)
                        continue;

                    if (x + o.Width > sheet.MaxX + _eps)
                        continue;

                    for (int yi = 0; yi < ys.Count; yi++)
                    {
                        double y = ys[yi];

                        if (y < sheet.MinY - _eps)
                            continue;

                        if (y + o.Height > sheet.MaxY + _eps)
                            continue;

                        if (!IsFree(x, y, o.Width, o.Height, state.Rects, gap))
                            continue;

                        Trial tr = new Trial();
                        tr.Valid = true;
                        tr.SheetIndex = sheetIndex;
                        tr.GroupIndex = groupIndex;
                        tr.Angle = o.Angle;
                        tr.RotatedBox = o.RotatedBox;
                        tr.X = x;
                        tr.Y = y;
                        tr.Width = o.Width;
                        tr.Height = o.Height;
                        tr.Right = x + o.Width;
                        tr.Top = y + o.Height;
                        // Extents the sheet would have after this placement; a trial inside the
                        // current used area adds nothing.
                        tr.SheetUsageRight = Math.Max(state.UsedRight, tr.Right);
                        tr.SheetUsageTop = Math.Max(state.UsedTop, tr.Top);
                        tr.AngleCost = AnglePriority(o.Angle);

                        if (best == null || IsBetterTrialInSameSheet(tr, best))
                        {
                            best = tr;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Axis-aligned separation test against each placed rect, with the gap added on the
        /// candidate side. The spot is free when, for every rect, the candidate is at least gap
        /// away along X or along Y. With a rect MaxX of 30 and gap 2, x 32 passes and x 31.9 fails
        /// unless the two are separated in Y.
        /// </summary>
        private bool IsFree(double x, double y, double w, double h, List<PackedRect> rects, double gap)
        {
            double aMinX = x;
            double aMinY = y;
            double aMaxX = x + w;
            double aMaxY = y + h;

            for (int i = 0; i < rects.Count; i++)
            {
                PackedRect r = rects[i];

                bool separatedX =
                    aMaxX + gap <= r.MinX + _eps ||
                    aMinX >= r.MaxX + gap - _eps;

                bool separatedY =
                    aMaxY + gap <= r.MinY + _eps ||
                    aMinY >= r.MaxY + gap - _eps;

                if (!separatedX && !separatedY)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A lower sheet index always wins, so sheets fill in input order; within one sheet the
        /// same-sheet ranking decides.
        /// </summary>
        private bool IsBetterTrial(Trial a, Trial b)
        {
            if (a.SheetIndex < b.SheetIndex)
                return true;

            if (a.SheetIndex > b.SheetIndex)
                return false;

            return IsBetterTrialInSameSheet(a, b);
        }

        /// <summary>
        /// Lexicographic comparison with _eps slack. It prefers, in turn, the smaller resulting
        /// sheet top, smaller resulting right extent, lower Y, lower X, lower angle cost, lower own
        /// top and lower own right. Keeping the used top low first makes packing grow upward from
        /// the bottom. A full tie returns false, so the earlier trial stays.
        /// </summary>
        private bool IsBetterTrialInSameSheet(Trial a, Trial b)
        {
            if (a.SheetUsageTop < b.SheetUsageTop - _eps)
                return true;

            if (a.SheetUsageTop > b.SheetUsageTop + _eps)
                return false;

            if (a.SheetUsageRight < b.SheetUsageRight - _eps)
                return true;

            if (a.SheetUsageRight > b.SheetUsageRight + _eps)
                return false;

            if (a.Y < b.Y - _eps)
                return true;

            if (a.Y > b.Y + _eps)
                return false;

            if (a.X < b.X - _eps)
                return true;

            if (a.X > b.X + _eps)
                return false;

            if (a.AngleCost < b.AngleCost - _eps)
                return true;

            if (a.AngleCost > b.AngleCost + _eps)
                return false;

            if (a.Top < b.Top - _eps)
                return true;

            if (a.Top > b.Top + _eps)
                return false;

            if (a.Right < b.Right - _eps)
                return true;

            return false;
        }

        /// <summary>
        /// Compares whole packing runs: fewer failed groups, then fewer sheets, then smaller summed
        /// used height, then smaller summed used width, and finally larger placed footprint area.
        /// Counts compare exactly and lengths with _eps.
        /// </summary>
        private bool IsBetterResult(PackResult a, PackResult b)
        {
            if (a.Failed.Count < b.Failed.Count)
                return true;

            if (a.Failed.Count > b.Failed.Count)
                return false;

            if (a.UsedSheets < b.UsedSheets)
                return true;

            if (a.UsedSheets > b.UsedSheets)
                return false;

            if (a.TotalUsedHeight < b.TotalUsedHeight - _eps)
                return true;

            if (a.TotalUsedHeight > b.TotalUsedHeight + _eps)
                return false;

            if (a.TotalUsedWidth < b.TotalUsedWidth - _eps)
                return true;

            if (a.TotalUsedWidth > b.TotalUsedWidth + _eps)
                return false;

            if (a.UsedArea > b.UsedArea + _eps)
                return true;

            return false;
        }

        /// <summary>
        /// Linear scan that keeps the first of any values within _eps of each other, so near-equal
        /// candidates do not multiply the search.
        /// </summary>
        private void AddUnique(List<double> values, double v)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - v) <= _eps)
                    return;
            }

            values.Add(v);
        }

        /// <summary>
        /// Ascending exchange sort, quadratic in list size.
        /// </summary>
        private void SortDoubleList(List<double> values)
        {
            for (int i = 0; i < values.Count - 1; i++)
            {
                for (int j = i + 1; j < values.Count; j++)
                {
                    if (values[j] < values[i])
                    {
                        double tmp = values[i];
                        values[i] = values[j];
                        values[j] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// XY area of the box: 0 for an invalid box, with negative spans clamped to 0.
        /// </summary>
        private double BoxArea(BoundingBox box)
        {
            if (!box.IsValid)
                return 0.0;

            double w = box.Max.X - box.Min.X;
            double h = box.Max.Y - box.Min.Y;

            if (w < 0.0)
                w = 0.0;

            if (h < 0.0)
                h = 0.0;

            return w * h;
        }

        /// <summary>
        /// Rotates the eight corners about the box center in XY and returns the axis-aligned box
        /// around them; an angle near 0 returns the input unchanged. A 10 by 4 box centered at the
        /// origin turned 90 gives about 4 by 10, still centered at the origin.
        /// </summary>
        private BoundingBox RotateBoundingBox(BoundingBox box, double angle)
        {
            if (Math.Abs(angle) < 0.0000001)
                return box;

            Point3d[] corners = box.GetCorners();

            Transform rot = Transform.Rotation(
                RhinoMath.ToRadians(angle),
                Vector3d.ZAxis,
                box.Center
            );

            for (int i = 0; i < corners.Length; i++)
            {
                corners[i].Transform(rot);
            }

            return new BoundingBox(corners);
        }

        /// <summary>
        /// Turns the Rot input into angles in [0,180), always starting with 0. A value near 0 gives
        /// only 0; a value up to 1.5, or of at least 180, gives 0 and 90. Otherwise the value is a
        /// step: 30 gives 0, 30, 60, 90, 120, 150, and 100 gives 0 and 100.
        /// </summary>
        private List<double> BuildAngles(object raw)
        {
            List<double> list = new List<double>();
            list.Add(0.0);

            object val = Unwrap(raw);

            // Unreadable input falls back to 0, which disables rotation.
            double domainMax = ReadNumber(val, 0.0);

            // An interval acts through its larger absolute end, so 0 to 45 behaves as a step of 45
            // and 0 to 1 enables 90.
            if (val is Interval iv)
            {
                double a = Math.Abs(iv.T0);
                double b = Math.Abs(iv.T1);
                domainMax = Math.Max(a, b);

                if (domainMax <= 1.5)
                {
                    AddAngle(list, 90.0);
                    return list;
                }
            }

            domainMax = Math.Abs(domainMax);

            if (domainMax <= 0.0000001)
                return list;

            if (domainMax <= 1.5)
            {
                AddAngle(list, 90.0);
                return list;
            }

            if (domainMax >= 180.0)
            {
                AddAngle(list, 90.0);
                return list;
            }

            double step = domainMax;

            if (step < 1.0)
                step = 1.0;

            // The loop stops before 180 and is capped at 360 iterations.
            double a0 = step;
            int guard = 0;

            while (a0 < 179.9999999 && guard < 360)
            {
                AddAngle(list, NormalizeAngle(a0));
                a0 += step;
                guard++;
            }

            return list;
        }

        /// <summary>
        /// Takes the absolute value and subtracts 180 until below 180, since a rectangle's
        /// footprint repeats every 180 degrees; 270 becomes 90 and -45 becomes 45.
        /// </summary>
        private double NormalizeAngle(double angle)
        {
            double a = Math.Abs(angle);

            while (a >= 180.0)
                a -= 180.0;

            if (Math.Abs(a - 180.0) < 0.0000001)
                a = 0.0;

            return a;
        }

        /// <summary>
        /// Skips 0, which BuildAngles already inserts, and any angle within 1e-7 of one already
        /// listed.
        /// </summary>
        private void AddAngle(List<double> list, double angle)
        {
            double a = NormalizeAngle(angle);

            if (Math.Abs(a) < 0.0000001)
                return;

            for (int i = 0; i < list.Count; i++)
            {
                if (Math.Abs(list[i] - a) < 0.0000001)
                    return;
            }

            list.Add(a);
        }

        /// <summary>
        /// Rounded to three decimals for the report.
        /// </summary>
        private string AngleText(List<double> list)
        {
            List<string> texts = new List<string>();

            for (int i = 0; i < list.Count; i++)
            {
                texts.Add(Math.Round(list[i], 3).ToString());
            }

            return string.Join(", ", texts);
        }

        /// <summary>
        /// Accepts common numeric types, an interval (its larger absolute end), or any value whose
        /// text parses as a double in the current culture; null or anything else yields fallback.
        /// </summary>
        private double ReadNumber(object raw, double fallback)
        {
            object val = Unwrap(raw);

            if (val == null)
                return fallback;

            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is decimal dm) return (double)dm;

            if (val is Interval iv)
            {
                double a = Math.Abs(iv.T0);
                double b = Math.Abs(iv.T1);
                return Math.Max(a, b);
            }

            double parsed;
            if (double.TryParse(val.ToString(), out parsed))
                return parsed;

            return fallback;
        }

        /// <summary>
        /// Strips a GH_ObjectWrapper, then asks a goo for its script value; if that value is null,
        /// the goo itself is returned.
        /// </summary>
        private object Unwrap(object raw)
        {
            if (raw == null)
                return null;

            object val = raw;

            if (val is GH_ObjectWrapper ow)
                val = ow.Value;

            if (val is IGH_Goo goo)
            {
                object sv = goo.ScriptVariable();

                if (sv != null)
                    return sv;
            }

            return val;
        }

        private GeometryBase ReadGeometry(object raw) { return ReadGeometryDepth(raw, 0); }

        /// <summary>
        /// Converts one input item into a new GeometryBase. Geometry is duplicated, a Guid is
        /// looked up in the active document, and rectangles, boxes, lines, polylines, arcs,
        /// circles, ellipses, points and brep faces become curves, breps or points. Invalid
        /// rectangles and boxes give null.
        /// </summary>
        private GeometryBase ReadGeometryDepth(object raw, int depth)
        {
            if (raw == null) return null;
            // The depth cap bounds the recursion below.
            if (depth > 8) return null;
            object val = Unwrap(raw);
            if (val == null) return null;

            if (val is GeometryBase gb) return DuplicateGeometry(gb);

            if (val is Guid id && RhinoDoc.ActiveDoc != null)
            {
                var ro = RhinoDoc.ActiveDoc.Objects.FindId(id);
                if (ro != null && ro.Geometry != null) return DuplicateGeometry(ro.Geometry);
            }

            if (val is Rectangle3d rect)
            {
                if (!rect.IsValid) return null;
                return rect.ToNurbsCurve();
            }

            if (val is Box box)
            {
                if (!box.IsValid) return null;
                return box.ToBrep();
            }

            if (val is Line line)
                return new LineCurve(line);

            if (val is Polyline poly)
                return new PolylineCurve(poly);

            if (val is Arc arc)
                return new ArcCurve(arc);

            if (val is Circle circle)
                return new ArcCurve(circle);

            if (val is Ellipse ellipse)
                return ellipse.ToNurbsCurve();

            if (val is Point3d pt)
                return new Rhino.Geometry.Point(pt);

            if (val is BrepFace face)
                return face.DuplicateFace(false);

            // If unwrapping changed the object, the unwrapped value is tried again; otherwise the
            // item is unsupported and null is returned.
            if (!ReferenceEquals(val, raw))
                return ReadGeometryDepth(val, depth + 1);

            return null;
        }

        /// <summary>
        /// Null-tolerant copy, so callers can transform the result without touching the input.
        /// </summary>
        private GeometryBase DuplicateGeometry(GeometryBase g)
        {
            if (g == null)
                return null;

            return g.Duplicate();
        }

        protected override Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("D3F76C39-7E01-45D5-BC40-85AB811EC6F0"); }
        }
    }
}
