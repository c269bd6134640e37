/*
 * Cuts each input solid into two families of planar section curves and notches every section with
 * half-lap slots so that crossing ribs can slot together. SolveInstance reads the inputs and
 * passes them to RunWaffle, which moves each geometry into the frame of the base plane, fills in
 * automatic steps and thickness, and runs either the grid path or the radial path. Each path
 * builds its section planes and processes every section the same way: intersect, join, flatten to
 * XY, build slots, subtract them, and map back to the plane. Sections are computed in parallel
 * into arrays indexed by position. AddResultsToTree then maps them to world space and writes them,
 * on one thread, into the output trees under paths of geometry, family and section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component with no instance fields, so nothing carries over from one solve to the
    /// next; all state lives in locals passed between the private helpers.
    /// </summary>
    public class Waffle : GH_Component
    {
        /// <summary>
        /// Registers the component under the "CNC.Path" tab in the "Tools" panel.
        /// </summary>
        public Waffle()
            : base("Waffle", "Waffle", "Creates grid or radial waffle ribs with half-lap joints.", "CNC.Path", "Tools")
        {
        }

        /// <summary>
        /// Input indices 0 to 8 must stay in the same order as the GetData calls in SolveInstance,
        /// since both sides address the inputs only by position.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // A generic parameter, not a Brep parameter, so CollectGeometry can accept wrapped
            // values, goo, or whole lists and pull supported geometry out of them.
            p.AddGenericParameter("Geo", "G", "Input solid geometry. Supports Brep, Mesh, Surface and Extrusion.", GH_ParamAccess.item);
            // Generic parameter; TryGetPlane unwraps it, and anything that does not resolve to a
            // valid plane falls back to world XY.
            p.AddGenericParameter("BasePlane", "P", "Base plane for waffle direction.", GH_ParamAccess.item);
            p.AddGenericParameter("GridCenter", "C", "Optional grid center point.", GH_ParamAccess.item);
            // The default of 0 means automatic: RunWaffle replaces any step at or below tolerance
            // with one tenth of the bounding box extent.
            p.AddNumberParameter("StepX", "X", "Grid X step or radial angular spacing control.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("StepY", "Y", "Grid Y step or radial Z step.", GH_ParamAccess.item, 0.0);
            // Values at or below tolerance are replaced in RunWaffle with 12% of the smaller step.
            p.AddNumberParameter("Thickness", "T", "Rib thickness.", GH_ParamAccess.item, 1.0);
            // RunWaffle clamps this to the range 0.001 to 0.999, so the lap never lands exactly on
            // either end of a rib.
            p.AddNumberParameter("LapPos", "L", "Half-lap position from 0 to 1.", GH_ParamAccess.item, 0.5);
            p.AddBooleanParameter("FlipJoint", "F", "Flip male/female joint direction.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("RadialMode", "R", "Use radial waffle mode.", GH_ParamAccess.item, false);

            // Only the plane and the center may be missing. Geo is required, and the numeric and
            // boolean inputs have defaults, so they always have a value.
            p[1].Optional = true;
            p[2].Optional = true;
        }

        /// <summary>
        /// Both outputs are trees whose paths are {geometry index, family, section index}. Family
        /// is 0 in RibsX and 1 in RibsY.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("RibsX", "X", "First waffle rib family.", GH_ParamAccess.tree);
            p.AddCurveParameter("RibsY", "Y", "Second waffle rib family.", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Returns without setting any output when Geo is missing. Otherwise it always writes both
        /// trees, which may be empty.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object geo = null;
            object basePlaneObj = null;
            object gridCenterObj = null;
            double stepX = 0.0;
            double stepY = 0.0;
            double thickness = 1.0;
            double lapPos = 0.5;
            bool flipJoint = false;
            bool radialMode = false;

            if (!DA.GetData(0, ref geo))
                return;

            // The return values are ignored on purpose: a read that fails leaves the default set
            // above in place, and an empty plane or center object is handled later by the TryGet
            // helpers.
            DA.GetData(1, ref basePlaneObj);
            DA.GetData(2, ref gridCenterObj);
            DA.GetData(3, ref stepX);
            DA.GetData(4, ref stepY);
            DA.GetData(5, ref thickness);
            DA.GetData(6, ref lapPos);
            DA.GetData(7, ref flipJoint);
            DA.GetData(8, ref radialMode);

            DataTree<Curve> ribsX;
            DataTree<Curve> ribsY;

            // RunWaffle always assigns both out trees, even when no geometry survives the checks.
            RunWaffle(
                geo,
                basePlaneObj,
                gridCenterObj,
                stepX,
                stepY,
                thickness,
                lapPos,
                flipJoint,
                radialMode,
                out ribsX,
                out ribsY
            );

            DA.SetDataTree(0, ribsX);
            DA.SetDataTree(1, ribsY);
        }

        /// <summary>
        /// Drives the whole solve. It resolves the tolerance, plane and lap fraction once, then
        /// handles each collected geometry in turn in the plane's local frame. Grid or radial
        /// sections are appended to the two shared trees, with the geometry index as the first path
        /// element.
        /// </summary>
        private void RunWaffle(
            object geoRaw,
            object basePlaneRaw,
            object gridCenterRaw,
            double stepInX,
            double stepInY,
            double thickness,
            double lapPos,
            bool flipJoint,
            bool radialMode,
            out DataTree<Curve> ribsX,
            out DataTree<Curve> ribsY)
        {
            // Starts at 0.001 when no document is open. The model tolerance replaces it only when
            // a document exists, and a tolerance at or below RhinoMath.ZeroTolerance is forced
            // back to 0.001, so every later tolerance test has a positive threshold.
            double tol = 0.001;
            if (RhinoDoc.ActiveDoc != null)
                tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            if (tol <= RhinoMath.ZeroTolerance)
                tol = 0.001;

            Plane basePlane;
            if (!TryGetPlane(basePlaneRaw, out basePlane))
                basePlane = Plane.WorldXY;

            if (!basePlane.IsValid)
                basePlane = Plane.WorldXY;

            // Builds the plane again from its origin and its X and Y directions, so RhinoCommon
            // derives an orthonormal frame and Z axis before the two transforms are computed from
            // it.
            basePlane = new Plane(basePlane.Origin, basePlane.XAxis, basePlane.YAxis);

            // toLocal maps the base plane onto world XY, so all slicing below works with
            // axis-aligned planes. toWorld is its inverse and is applied only in AddResultsToTree.
            Transform toLocal = Transform.PlaneToPlane(basePlane, Plane.WorldXY);
            Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, basePlane);

            // Example: a LapPos of 1.2 clamps to 1.0 and then to 0.999, and -0.3 ends up as 0.001.
            double lapFrac = Clamp01(lapPos);
            if (lapFrac < 0.001)
                lapFrac = 0.001;
            if (lapFrac > 0.999)
                lapFrac = 0.999;

            // One pair of trees collects every geometry. Sections from different inputs stay apart
            // only through the gi path element.
            DataTree<Curve> xTree = new DataTree<Curve>();
            DataTree<Curve> yTree = new DataTree<Curve>();

            List<GeometryBase> geometries = new List<GeometryBase>();
            CollectGeometry(geoRaw, geometries);

            // Leaves one core free for the host. Math.Max keeps the value at least 1 on a
            // single-core machine, where ProcessorCount - 1 would be 0.
            var opts = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };

            // The manual center is moved into the local frame once, before the loop, because every
            // geometry shares it. It is clamped to each geometry's box later.
            Point3d center = Point3d.Unset;
            bool hasManualCenter = TryGetPoint(gridCenterRaw, out center);
            if (hasManualCenter)
                center.Transform(toLocal);

            // Geometries are processed one after another; parallelism exists only inside each
            // geometry. gi counts every collected item, including skipped ones, so the first path
            // element can have gaps.
            for (int gi = 0; gi < geometries.Count; gi++)
            {
                // Surfaces and extrusions become Breps here. A null means a type IntersectGeometry
                // cannot slice.
                GeometryBase geo = PrepareGeometry(geometries[gi]);
                if (geo == null)
                    continue;

                // The transform is applied to a duplicate, so the caller's input geometry is never
                // moved.
                GeometryBase localGeo = DuplicateAndTransform(geo, toLocal);
                if (localGeo == null)
                    continue;

                BoundingBox bb = localGeo.GetBoundingBox(true);
                if (!bb.IsValid)
                    continue;

                double dx = bb.Max.X - bb.Min.X;
                double dy = bb.Max.Y - bb.Min.Y;
                double dz = bb.Max.Z - bb.Min.Z;

                // Skips geometry that is flat along any local axis. For example, a planar surface
                // lying in the base plane has dz equal to 0.
                if (dx <= tol || dy <= tol || dz <= tol)
                    continue;

                double stepX = stepInX;
                double stepY = stepInY;

                // Automatic steps: a box 200 wide gives stepX = 20. In radial mode stepY spaces
                // the horizontal ring ribs, so it falls back to a tenth of the height, dz, instead
                // of dy.
                if (stepX <= tol)
                    stepX = dx / 10.0;
                if (stepY <= tol)
                {
                    if (radialMode)
                        stepY = dz / 10.0;
                    else
                        stepY = dy / 10.0;
                }

                // Checked again after the fallbacks, because dx / 10 can still be at or below
                // tolerance when dx is only slightly above it.
                if (stepX <= tol || stepY <= tol)
                    continue;

                // Example: with steps of 20 and 30, an automatic thickness becomes 20 * 0.12 =
                // 2.4.
                double finalThickness = thickness;
                if (finalThickness <= tol)
                    finalThickness = Math.Min(stepX, stepY) * 0.12;

                // The box center is the default. A manual center is clamped to the box on each
                // axis separately, so a point outside the part still yields sections inside it.
                Point3d useCenter = bb.Center;
                if (hasManualCenter)
                {
                    useCenter.X = Clamp(center.X, bb.Min.X, bb.Max.X);
                    useCenter.Y = Clamp(center.Y, bb.Min.Y, bb.Max.Y);
                    useCenter.Z = Clamp(center.Z, bb.Min.Z, bb.Max.Z);
                }

                // Both modes write their first family to xTree as family 0 and their second family
                // to yTree as family 1.
                if (radialMode)
                {
                    ProcessRadialMode(
                        localGeo,
                        gi,
                        bb,
                        useCenter,
                        stepX,
                        stepY,
                        finalThickness,
                        lapFrac,
                        flipJoint,
                        toWorld,
                        tol,
                        opts,
                        xTree,
                        yTree
                    );
                }
                else
                {
                    ProcessGridMode(
                        localGeo,
                        gi,
                        bb,
                        useCenter,
                        stepX,
                        stepY,
                        finalThickness,
                        lapFrac,
                        flipJoint,
                        toWorld,
                        tol,
                        opts,
                        xTree,
                        yTree
                    );
                }
            }

            ribsX = xTree;
            ribsY = yTree;
        }

        /// <summary>
        /// Grid mode: X sections are planes of constant local X placed at xPositions, and each is
        /// slotted where a Y section crosses it. Y sections are the reverse. Both families share
        /// one set of positions, so every crossing has a slot on each rib.
        /// </summary>
        private void ProcessGridMode(
            GeometryBase geo,
            int gi,
            BoundingBox bb,
            Point3d center,
            double sx,
            double sy,
            double thickness,
            double lap,
            bool flipJoint,
            Transform toWorld,
            double tol,
            ParallelOptions options,
            DataTree<Curve> xTree,
            DataTree<Curve> yTree)
        {
            // Positions spread out from the center by the step and stay strictly inside the box,
            // so no plane lies on a face.
            List<double> xPositions = BuildCenteredPositions(bb.Min.X, bb.Max.X, sx, center.X, tol);
            List<double> yPositions = BuildCenteredPositions(bb.Min.Y, bb.Max.Y, sy, center.Y, tol);

            // One array slot per plane, so each parallel iteration writes only its own index and
            // results keep the order of the positions.
            SectionResult[] xResults = new SectionResult[xPositions.Count];
            SectionResult[] yResults = new SectionResult[yPositions.Count];

            // Parallel.For is used only for more than two sections. One or two sections run
            // inline, where thread startup would cost more than the work.
            if (xPositions.Count > 2)
            {
                Parallel.For(0, xPositions.Count, options, delegate(int i)
                {
                    xResults[i] = ProcessGridSection(
                        geo,
                        MakeGridPlane(xPositions[i], true, bb),
                        true,
                        yPositions,
                        bb,
                        thickness,
                        lap,
                        flipJoint,
                        tol
                    );
                });
            }
            else
            {
                for (int i = 0; i < xPositions.Count; i++)
                {
                    xResults[i] = ProcessGridSection(
                        geo,
                        MakeGridPlane(xPositions[i], true, bb),
                        true,
                        yPositions,
                        bb,
                        thickness,
                        lap,
                        flipJoint,
                        tol
                    );
                }
            }

            if (yPositions.Count > 2)
            {
                Parallel.For(0, yPositions.Count, options, delegate(int i)
                {
                    yResults[i] = ProcessGridSection(
                        geo,
                        MakeGridPlane(yPositions[i], false, bb),
                        false,
                        xPositions,
                        bb,
                        thickness,
                        lap,
                        flipJoint,
                        tol
                    );
                });
            }
            else
            {
                for (int i = 0; i < yPositions.Count; i++)
                {
                    yResults[i] = ProcessGridSection(
                        geo,
                        MakeGridPlane(yPositions[i], false, bb),
                        false,
                        xPositions,
                        bb,
                        thickness,
                        lap,
                        flipJoint,
                        tol
                    );
                }
            }

            // Runs only after both loops have finished, so the trees are filled by a single
            // thread.
            AddResultsToTree(xResults, gi, 0, toWorld, xTree);
            AddResultsToTree(yResults, gi, 1, toWorld, yTree);
        }

        /// <summary>
        /// Radial mode: vertical planes through the center at angles spread over a half turn give
        /// the radial ribs, and horizontal planes at zPositions give the ring ribs. sx sets the
        /// spacing along the outer circumference, which fixes the plane count; sy is the vertical
        /// spacing of the rings.
        /// </summary>
        private void ProcessRadialMode(
            GeometryBase geo,
            int gi,
            BoundingBox bb,
            Point3d center,
            double sx,
            double sy,
            double thickness,
            double lap,
            bool flipJoint,
            Transform toWorld,
            double tol,
            ParallelOptions options,
            DataTree<Curve> xTree,
            DataTree<Curve> yTree)
        {
            // The radius is the largest reach from the center to a box side along X or Y, not to a
            // corner. For example, with X from 0 to 100 and center X at 30, maxXRadius is 70.
            double maxXRadius = Math.Max(Math.Abs(bb.Max.X - center.X), Math.Abs(center.X - bb.Min.X));
            double maxYRadius = Math.Max(Math.Abs(bb.Max.Y - center.Y), Math.Abs(center.Y - bb.Min.Y));
            double outerRadius = Math.Max(maxXRadius, maxYRadius);

            int planeCount = AutoRadialPlaneCount(outerRadius, sx, tol);
            List<double> angles = BuildAngles(planeCount);
            // Ring heights use the same centered spacing as grid positions, applied along local Z.
            List<double> zPositions = BuildCenteredPositions(bb.Min.Z, bb.Max.Z, sy, center.Z, tol);

            SectionResult[] radialResults = new SectionResult[angles.Count];
            SectionResult[] ringResults = new SectionResult[zPositions.Count];

            // Radial ribs and ring ribs are always notched from opposite ends. With FlipJoint off,
            // radial ribs are cut from their outer end and rings from the inner side; turning it
            // on swaps both, so the pair still interlocks.
            bool radialCutFromOuter = !flipJoint;
            bool ringCutFromOuter = flipJoint;

            if (angles.Count > 2)
            {
                Parallel.For(0, angles.Count, options, delegate(int i)
                {
                    // Each iteration builds its own plane, so nothing is shared between threads
                    // apart from read-only inputs.
                    Plane p = MakeRadialPlane(center, bb, angles[i]);
                    radialResults[i] = ProcessRadialRibSection(
                        geo,
                        p,
                        zPositions,
                        bb,
                        thickness,
                        lap,
                        radialCutFromOuter,
                        tol
                    );
                });
            }
            else
            {
                for (int i = 0; i < angles.Count; i++)
                {
                    Plane p = MakeRadialPlane(center, bb, angles[i]);
                    radialResults[i] = ProcessRadialRibSection(
                        geo,
                        p,
                        zPositions,
                        bb,
                        thickness,
                        lap,
                        radialCutFromOuter,
                        tol
                    );
                }
            }

            if (zPositions.Count > 2)
            {
                Parallel.For(0, zPositions.Count, options, delegate(int i)
                {
                    // The ring plane's origin sits at the center's XY, so the flattened ring is
                    // centered on the origin. BuildRingRibSlots depends on this because it casts
                    // its lines through the origin.
                    Plane p = new Plane(
                        new Point3d(center.X, center.Y, zPositions[i]),
                        Vector3d.XAxis,
                        Vector3d.YAxis
                    );

                    ringResults[i] = ProcessRingRibSection(
                        geo,
                        p,
                        angles,
                        thickness,
                        lap,
                        ringCutFromOuter,
                        tol
                    );
                });
            }
            else
            {
                for (int i = 0; i < zPositions.Count; i++)
                {
                    Plane p = new Plane(
                        new Point3d(center.X, center.Y, zPositions[i]),
                        Vector3d.XAxis,
                        Vector3d.YAxis
                    );

                    ringResults[i] = ProcessRingRibSection(
                        geo,
                        p,
                        angles,
                        thickness,
                        lap,
                        ringCutFromOuter,
                        tol
                    );
                }
            }

            // Radial ribs go to family 0 and rings to family 1.
            AddResultsToTree(radialResults, gi, 0, toWorld, xTree);
            AddResultsToTree(ringResults, gi, 1, toWorld, yTree);
        }

        /// <summary>
        /// Each plane through the center gives two opposite rib arms, so the count is circumference
        /// / (2 * step). For example, radius 50 and step 10 give 314.16 / 20 = 15.7, rounded to 16
        /// planes. The result is always between 2 and 180, and a radius at or below tolerance gives
        /// 2.
        /// </summary>
        private int AutoRadialPlaneCount(double radius, double step, double tol)
        {
            if (radius <= tol)
                return 2;

            if (step <= tol)
                step = radius * 0.25;

            double circumference = 2.0 * Math.PI * radius;
            int count = (int)Math.Round(circumference / (2.0 * step));

            if (count < 2)
                count = 2;

            if (count > 180)
                count = 180;

            return count;
        }

        /// <summary>
        /// Spreads the angles evenly over 0 to π, never reaching π, because a plane at angle a is
        /// the same plane as at a + π. For example, a count of 4 gives 0°, 45°, 90° and 135°.
        /// Counts below 2 are raised to 2.
        /// </summary>
        private List<double> BuildAngles(int count)
        {
            List<double> angles = new List<double>();
            if (count < 2)
                count = 2;

            for (int i = 0; i < count; i++)
                angles.Add(Math.PI * i / count);

            return angles;
        }

        /// <summary>
        /// The plane is vertical and its origin is the center at the bottom of the box, with its X
        /// axis along the radial direction and its Y axis along world Z. After flattening, local x
        /// is the signed distance from the center and local y is the height above bb.Min.Z.
        /// </summary>
        private Plane MakeRadialPlane(Point3d center, BoundingBox bb, double angle)
        {
            Vector3d radialAxis = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
            if (!radialAxis.Unitize())
                radialAxis = Vector3d.XAxis;

            return new Plane(
                new Point3d(center.X, center.Y, bb.Min.Z),
                radialAxis,
                Vector3d.ZAxis
            );
        }

        /// <summary>
        /// Builds one radial rib: intersect, join, flatten to the plane's 2D frame, notch a slot at
        /// each ring height on each side of the center, subtract, then map the result back onto the
        /// section plane in local coordinates.
        /// </summary>
        private SectionResult ProcessRadialRibSection(
            GeometryBase geo,
            Plane plane,
            List<double> zPositions,
            BoundingBox bb,
            double thickness,
            double lap,
            bool cutFromOuter,
            double tol)
        {
            SectionResult r = new SectionResult();
            r.IsValid = false;
            r.Curves = new List<Curve>();

            List<Curve> raw = new List<Curve>();

            // Any exception from slicing becomes an empty list, so one failing section returns an
            // invalid result instead of stopping the parallel loop.
            try
            {
                raw = IntersectGeometry(geo, plane, tol);
            }
            catch
            {
                raw = new List<Curve>();
            }

            List<Curve> intersections = CleanCurves(raw, tol);
            if (intersections.Count == 0)
                return r;

            // Here profiles are in 2D, with x measured along the radial direction from the center
            // and y measured up from the bottom of the box.
            List<Curve> profiles = FlattenToXY(intersections, plane, tol);
            if (profiles.Count == 0)
                return r;

            // Ring heights are converted to this section's local y by subtracting bb.Min.Z, which
            // is where the plane's origin sits. For example, with bb.Min.Z = 10 and ring heights
            // 15 and 25, the levels are 5 and 15. Levels within tolerance of the bottom are
            // dropped.
            List<double> yLevels = new List<double>();

            for (int i = 0; i < zPositions.Count; i++)
            {
                double localY = zPositions[i] - bb.Min.Z;
                if (localY > tol)
                    yLevels.Add(localY);
            }

            List<Curve> slots = BuildRadialRibSlots(
                profiles,
                yLevels,
                thickness,
                lap,
                cutFromOuter,
                tol
            );

            // If subtraction leaves nothing, the unslotted profiles are returned instead, so a
            // section that intersected the part still yields a rib.
            List<Curve> result = SubtractSlots(profiles, slots, tol);
            if (result.Count == 0)
                result = profiles;

            // Maps back onto the section plane, which is still in the local frame;
            // AddResultsToTree applies the base-plane transform later.
            Transform toWorldSection = Transform.PlaneToPlane(Plane.WorldXY, plane);

            for (int i = 0; i < result.Count; i++)
            {
                Curve c = result[i];
                if (c == null)
                    continue;

                Curve dup = c.DuplicateCurve();
                if (dup == null)
                    continue;

                dup.Transform(toWorldSection);

                // Drops curves that are invalid after the transform or are no longer than 10 times
                // the tolerance.
                if (dup.IsValid && dup.GetLength() > tol * 10.0)
                    r.Curves.Add(dup);
            }

            // A result counts as valid only when it holds curves. Invalid results are skipped in
            // AddResultsToTree and do not use up a section index.
            if (r.Curves.Count > 0)
                r.IsValid = true;

            return r;
        }

        /// <summary>
        /// Uses the same pipeline as the radial rib. No height conversion is needed, because the
        /// flattened ring is already centered on the origin and the slots are placed by angle.
        /// </summary>
        private SectionResult ProcessRingRibSection(
            GeometryBase geo,
            Plane plane,
            List<double> angles,
            double thickness,
            double lap,
            bool cutFromOuter,
            double tol)
        {
            SectionResult r = new SectionResult();
            r.IsValid = false;
            r.Curves = new List<Curve>();

            List<Curve> raw = new List<Curve>();

            try
            {
                raw = IntersectGeometry(geo, plane, tol);
            }
            catch
            {
                raw = new List<Curve>();
            }

            List<Curve> intersections = CleanCurves(raw, tol);
            if (intersections.Count == 0)
                return r;

            List<Curve> profiles = FlattenToXY(intersections, plane, tol);
            if (profiles.Count == 0)
                return r;

            List<Curve> slots = BuildRingRibSlots(
                profiles,
                angles,
                thickness,
                lap,
                cutFromOuter,
                tol
            );

            List<Curve> result = SubtractSlots(profiles, slots, tol);
            if (result.Count == 0)
                result = profiles;

            Transform toWorldSection = Transform.PlaneToPlane(Plane.WorldXY, plane);

            for (int i = 0; i < result.Count; i++)
            {
                Curve c = result[i];
                if (c == null)
                    continue;

                Curve dup = c.DuplicateCurve();
                if (dup == null)
                    continue;

                dup.Transform(toWorldSection);

                if (dup.IsValid && dup.GetLength() > tol * 10.0)
                    r.Curves.Add(dup);
            }

            if (r.Curves.Count > 0)
                r.IsValid = true;

            return r;
        }

        /// <summary>
        /// For each ring height inside the profile, finds where a horizontal line at that height
        /// crosses the profile. It makes one slot, thickness tall and centered on that height, for
        /// each inside span on each side of the center axis.
        /// </summary>
        private List<Curve> BuildRadialRibSlots(
            List<Curve> profiles,
            List<double> yLevels,
            double thickness,
            double lap,
            bool cutFromOuter,
            double tol)
        {
            List<Curve> slots = new List<Curve>();

            if (profiles == null || profiles.Count == 0)
                return slots;

            if (yLevels == null || yLevels.Count == 0)
                return slots;

            if (thickness <= tol)
                return slots;

            // Union of the flattened profile boxes, used to skip levels that miss the profile
            // entirely and to size the probe lines.
            BoundingBox pbb = BoundingBox.Empty;
            for (int i = 0; i < profiles.Count; i++)
                pbb.Union(profiles[i].GetBoundingBox(true));

            if (!pbb.IsValid)
                return slots;

            double half = thickness * 0.5;

            for (int yi = 0; yi < yLevels.Count; yi++)
            {
                double y = yLevels[yi];

                // Skips a level whose whole slot band, from y - half to y + half, lies beyond the
                // profile's y range by more than the tolerance.
                if (y + half < pbb.Min.Y - tol || y - half > pbb.Max.Y + tol)
                    continue;

                // Spans are already split at x = 0, the center axis, so each side of the center
                // gets its own slot.
                List<Waffle.Span> spans = GetXSpansAtY(profiles, pbb, y, tol);

                for (int si = 0; si < spans.Count; si++)
                {
                    Waffle.Span span = spans[si];
                    if (span.B - span.A <= tol)
                        continue;

                    Curve slot = MakeSpanSlotX(
                        span,
                        y - half,
                        y + half,
                        lap,
                        cutFromOuter,
                        tol
                    );

                    // Only valid closed slots are kept, because SubtractSlots works only with
                    // closed curves.
                    if (slot != null && slot.IsValid && slot.IsClosed)
                        slots.Add(slot);
                }
            }

            return slots;
        }

        /// <summary>
        /// For each radial angle, casts a line through the ring's center. It makes one oriented
        /// slot, thickness wide, for each inside span along that line; spans are split at the
        /// center, so each radial arm gets its own notch.
        /// </summary>
        private List<Curve> BuildRingRibSlots(
            List<Curve> profiles,
            List<double> angles,
            double thickness,
            double lap,
            bool cutFromOuter,
            double tol)
        {
            List<Curve> slots = new List<Curve>();

            if (profiles == null || profiles.Count == 0)
                return slots;

            if (angles == null || angles.Count == 0)
                return slots;

            if (thickness <= tol)
                return slots;

            BoundingBox pbb = BoundingBox.Empty;
            for (int i = 0; i < profiles.Count; i++)
                pbb.Union(profiles[i].GetBoundingBox(true));

            if (!pbb.IsValid)
                return slots;

            for (int ai = 0; ai < angles.Count; ai++)
            {
                double angle = angles[ai];

                List<Waffle.Span> spans = GetRadialSpansAtAngle(profiles, pbb, angle, tol);

                for (int si = 0; si < spans.Count; si++)
                {
                    Waffle.Span span = spans[si];
                    if (span.B - span.A <= tol)
                        continue;

                    Curve slot = MakeOrientedRadialSlot(
                        span,
                        angle,
                        thickness,
                        lap,
                        cutFromOuter,
                        tol
                    );

                    if (slot != null && slot.IsValid && slot.IsClosed)
                        slots.Add(slot);
                }
            }

            return slots;
        }

        /// <summary>
        /// Treats the span end farther from x = 0 as outer and the nearer one as inner, then builds
        /// an axis-aligned rectangle from the lap point out past one end. Example: span 10 to 50,
        /// lap 0.5, y from 19 to 21, cut from outer: overhang = max(2 * 3, 40 * 0.08) = 6, cut =
        /// 30, so the rectangle runs from x = 30 to 56.
        /// </summary>
        private Curve MakeSpanSlotX(
            Waffle.Span span,
            double y0,
            double y1,
            double lap,
            bool cutFromOuter,
            double tol)
        {
            double v0 = span.A;
            double v1 = span.B;

            double outer;
            double inner;

            if (Math.Abs(v0) >= Math.Abs(v1))
            {
                outer = v0;
                inner = v1;
            }
            else
            {
                outer = v1;
                inner = v0;
            }

            double span0 = outer - inner;
            if (Math.Abs(span0) <= tol)
                return null;

            // dir points from inner to outer. For a span on the negative side, such as -50 to -10,
            // dir is -1, so the overhang still extends outward to -56.
            double dir = span0 > 0.0 ? 1.0 : -1.0;

            // The overhang carries the slot past the rib's edge so the Boolean difference opens
            // the notch through the boundary instead of leaving a sliver. It is at least 100 times
            // the tolerance.
            double overhang = Math.Max(
                Math.Abs(y1 - y0) * 3.0,
                Math.Abs(outer - inner) * 0.08
            );

            if (overhang < tol * 100.0)
                overhang = tol * 100.0;

            // The lap fraction is measured from the inner end of the span toward the outer end.
            double cut = inner + (outer - inner) * lap;
            double xStart;
            double xEnd;

            if (cutFromOuter)
            {
                xStart = outer + dir * overhang;
                xEnd = cut;
            }
            else
            {
                xStart = inner - dir * overhang;
                xEnd = cut;
            }

            if (Math.Abs(xEnd - xStart) <= tol)
                return null;

            return Rectangle2D(
                Math.Min(xStart, xEnd),
                y0,
                Math.Max(xStart, xEnd),
                y1,
                tol
            );
        }

        /// <summary>
        /// Same choice of outer and inner end as MakeSpanSlotX, but the 1D interval lies along the
        /// direction at this angle. The overhang uses three times the thickness, and the rectangle
        /// is swept sideways by half the thickness perpendicular to that direction.
        /// </summary>
        private Curve MakeOrientedRadialSlot(
            Waffle.Span span,
            double angle,
            double thickness,
            double lap,
            bool cutFromOuter,
            double tol)
        {
            double v0 = span.A;
            double v1 = span.B;

            double outer;
            double inner;

            if (Math.Abs(v0) >= Math.Abs(v1))
            {
                outer = v0;
                inner = v1;
            }
            else
            {
                outer = v1;
                inner = v0;
            }

            double span0 = outer - inner;
            if (Math.Abs(span0) <= tol)
                return null;

            double dir = span0 > 0.0 ? 1.0 : -1.0;

            double overhang = Math.Max(
                thickness * 3.0,
                Math.Abs(outer - inner) * 0.08
            );

            if (overhang < tol * 100.0)
                overhang = tol * 100.0;

            double cut = inner + (outer - inner) * lap;
            double start;
            double end;

            if (cutFromOuter)
            {
                start = outer + dir * overhang;
                end = cut;
            }
            else
            {
                start = inner - dir * overhang;
                end = cut;
            }

            if (Math.Abs(end - start) <= tol)
                return null;

            double half = thickness * 0.5;

            // u is the unit direction along the radial plane's trace in the ring, and v is u
            // rotated 90° counterclockwise. The slot spans start to end along u and -half to +half
            // along v.
            Vector3d u = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
            Vector3d v = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0.0);

            if (!u.Unitize())
                u = Vector3d.XAxis;

            if (!v.Unitize())
                v = Vector3d.YAxis;

            Point3d p0 = new Point3d(
                u.X * start + v.X * half,
                u.Y * start + v.Y * half,
                0.0
            );

            Point3d p1 = new Point3d(
                u.X * end + v.X * half,
                u.Y * end + v.Y * half,
                0.0
            );

            Point3d p2 = new Point3d(
                u.X * end - v.X * half,
                u.Y * end - v.Y * half,
                0.0
            );

            Point3d p3 = new Point3d(
                u.X * start - v.X * half,
                u.Y * start - v.Y * half,
                0.0
            );

            // The corners run start+v, end+v, end-v, start-v, and repeating p0 closes the
            // polyline, so the slot passes the IsClosed check in the builders.
            Polyline pl = new Polyline();
            pl.Add(p0);
            pl.Add(p1);
            pl.Add(p2);
            pl.Add(p3);
            pl.Add(p0);

            return new PolylineCurve(pl);
        }

        /// <summary>
        /// Casts a horizontal line at height y, extended beyond the profile box by 20% of its width
        /// (at least 100 times the tolerance) on each side. It collects the crossing x values of
        /// every profile, merges values within tolerance, and pairs them into inside spans.
        /// </summary>
        private List<Waffle.Span> GetXSpansAtY(List<Curve> profiles, BoundingBox pbb, double y, double tol)
        {
            List<double> xs = new List<double>();

            double bigX = Math.Max((pbb.Max.X - pbb.Min.X) * 0.2, tol * 100.0);

            LineCurve line = new LineCurve(
                new Point3d(pbb.Min.X - bigX, y, 0.0),
                new Point3d(pbb.Max.X + bigX, y, 0.0)
            );

            for (int pi = 0; pi < profiles.Count; pi++)
            {
                Curve pc = profiles[pi];
                if (pc == null)
                    continue;

                // PointA lies on the profile, which is the first curve argument. Overlap events
                // are skipped, so a line running along an edge adds no crossings.
                CurveIntersections ci = Intersection.CurveCurve(pc, line, tol, tol);
                if (ci == null)
                    continue;

                for (int i = 0; i < ci.Count; i++)
                {
                    if (!ci[i].IsPoint)
                        continue;

                    AddUnique(xs, ci[i].PointA.X, tol);
                }
            }

            xs.Sort();

            return BuildSpansFromValues(xs, tol);
        }

        /// <summary>
        /// Same as GetXSpansAtY, but the line passes through the origin at the given angle. pr is
        /// the largest absolute box coordinate, so a line from -R to R along dir reaches past the
        /// whole profile.
        /// </summary>
        private List<Waffle.Span> GetRadialSpansAtAngle(List<Curve> profiles, BoundingBox pbb, double angle, double tol)
        {
            List<double> vals = new List<double>();

            double pr = Math.Max(
                Math.Abs(pbb.Min.X),
                Math.Max(
                    Math.Abs(pbb.Max.X),
                    Math.Max(
                        Math.Abs(pbb.Min.Y),
                        Math.Abs(pbb.Max.Y)
                    )
                )
            );

            double big = Math.Max(pr * 0.2, tol * 100.0);
            double R = pr + big;

            Vector3d dir = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
            if (!dir.Unitize())
                dir = Vector3d.XAxis;

            Point3d a = new Point3d(-dir.X * R, -dir.Y * R, 0.0);
            Point3d b = new Point3d(dir.X * R, dir.Y * R, 0.0);

            LineCurve line = new LineCurve(a, b);

            for (int pi = 0; pi < profiles.Count; pi++)
            {
                Curve pc = profiles[pi];
                if (pc == null)
                    continue;

                CurveIntersections ci = Intersection.CurveCurve(pc, line, tol, tol);
                if (ci == null)
                    continue;

                for (int i = 0; i < ci.Count; i++)
                {
                    if (!ci[i].IsPoint)
                        continue;

                    Point3d p = ci[i].PointA;
                    // Projects the crossing onto dir, giving its signed distance from the origin
                    // along the line.
                    double t = p.X * dir.X + p.Y * dir.Y;
                    AddUnique(vals, t, tol);
                }
            }

            vals.Sort();

            return BuildSpansFromValues(vals, tol);
        }

        /// <summary>
        /// Pairs the sorted crossings as (0,1), (2,3) and so on, treating each pair as inside
        /// material; this holds when each crossing enters or leaves a closed profile, and an
        /// unpaired last value is dropped. A pair that straddles 0 is split there. For example,
        /// [-40, -10, 10, 40] gives [-40,-10] and [10,40], while [-40, 40] gives [-40,0] and
        /// [0,40].
        /// </summary>
        private List<Waffle.Span> BuildSpansFromValues(List<double> values, double tol)
        {
            List<Waffle.Span> spans = new List<Waffle.Span>();

            if (values == null || values.Count < 2)
                return spans;

            values.Sort();

            for (int i = 0; i + 1 < values.Count; i += 2)
            {
                double a = values[i];
                double b = values[i + 1];

                // Skips pairs no wider than the tolerance, such as a tangent touch that produced
                // two nearly equal crossings.
                if (b - a <= tol)
                    continue;

                if (a < -tol && b > tol)
                {
                    if (-a > tol)
                        spans.Add(new Waffle.Span(a, 0.0));
                    if (b > tol)
                        spans.Add(new Waffle.Span(0.0, b));
                }
                else
                {
                    spans.Add(new Waffle.Span(a, b));
                }
            }

            return spans;
        }

        /// <summary>
        /// Builds one grid rib with the same pipeline as the radial rib. After flattening, an X
        /// section has local x = Y - bb.Min.Y and local y = Z - bb.Min.Z, and a Y section uses X -
        /// bb.Min.X for local x; slot placement depends on these offsets.
        /// </summary>
        private SectionResult ProcessGridSection(
            GeometryBase geo,
            Plane plane,
            bool isX,
            List<double> otherPos,
            BoundingBox bb,
            double thickness,
            double lap,
            bool flipJoint,
            double tol)
        {
            SectionResult r = new SectionResult();
            r.IsValid = false;
            r.Curves = new List<Curve>();

            List<Curve> raw = new List<Curve>();

            try
            {
                raw = IntersectGeometry(geo, plane, tol);
            }
            catch
            {
                raw = new List<Curve>();
            }

            List<Curve> intersections = CleanCurves(raw, tol);
            if (intersections.Count == 0)
                return r;

            List<Curve> profiles = FlattenToXY(intersections, plane, tol);
            if (profiles.Count == 0)
                return r;

            List<Curve> slots = BuildGridHalfLapSlots(
                profiles,
                isX,
                otherPos,
                bb,
                thickness,
                lap,
                flipJoint,
                tol
            );

            List<Curve> result = SubtractSlots(profiles, slots, tol);
            if (result.Count == 0)
                result = profiles;

            Transform toWorldSection = Transform.PlaneToPlane(Plane.WorldXY, plane);

            for (int i = 0; i < result.Count; i++)
            {
                Curve c = result[i];
                if (c == null)
                    continue;

                Curve dup = c.DuplicateCurve();
                if (dup == null)
                    continue;

                dup.Transform(toWorldSection);

                if (dup.IsValid && dup.GetLength() > tol * 10.0)
                    r.Curves.Add(dup);
            }

            if (r.Curves.Count > 0)
                r.IsValid = true;

            return r;
        }

        /// <summary>
        /// For each crossing rib of the other family, makes a vertical rectangle thickness wide,
        /// centered on the crossing in section x. It runs from the lap height either up past the
        /// top of the profile or down past the bottom, so crossing ribs are notched from opposite
        /// sides.
        /// </summary>
        private List<Curve> BuildGridHalfLapSlots(
            List<Curve> profiles,
            bool isX,
            List<double> otherPos,
            BoundingBox sourceBB,
            double thickness,
            double lap,
            bool flipJoint,
            double tol)
        {
            List<Curve> slots = new List<Curve>();

            if (profiles == null || profiles.Count == 0)
                return slots;

            if (otherPos == null || otherPos.Count == 0)
                return slots;

            if (thickness <= tol)
                return slots;

            BoundingBox pbb = BoundingBox.Empty;
            for (int i = 0; i < profiles.Count; i++)
                pbb.Union(profiles[i].GetBoundingBox(true));

            if (!pbb.IsValid)
                return slots;

            double half = thickness * 0.5;

            // Converts world positions of the other family into this section's x: X sections
            // measure along Y from sourceBB.Min.Y, and Y sections measure along X. For example,
            // with bb.Min.Y = 5, a Y position of 25 becomes local x = 20.
            double worldMin = isX ? sourceBB.Min.Y : sourceBB.Min.X;
            // The overhang is based on the section's vertical extent: max(2 * thickness, 8% of the
            // height), and at least 50 times the tolerance.
            double span = pbb.Max.Y - pbb.Min.Y;
            double overhang = Math.Max(thickness * 2.0, span * 0.08);

            if (overhang < tol * 50.0)
                overhang = tol * 50.0;

            for (int i = 0; i < otherPos.Count; i++)
            {
                double localPos = otherPos[i] - worldMin;

                // Skips crossings whose slot width would fall completely beside the profile.
                if (localPos + half < pbb.Min.X - tol)
                    continue;

                if (localPos - half > pbb.Max.X + tol)
                    continue;

                double yMin;
                double yMax;

                // Uses the lowest and highest crossing at this x, the profile's overall height
                // there, not its inner spans, so holes do not change where the lap sits.
                if (!TryGetLocalYRangeAtX(profiles, pbb, localPos, tol, out yMin, out yMax))
                    continue;

                // Example: yMin 0, yMax 40 and lap 0.5 give cut = 20. An upward slot then covers
                // 20 to 40 plus the overhang, and a downward slot covers 0 minus the overhang to
                // 20.
                double cut = yMin + (yMax - yMin) * lap;

                // A cut within tolerance of either end would leave no lap, so that crossing gets
                // no slot.
                if (cut <= yMin + tol)
                    continue;

                if (cut >= yMax - tol)
                    continue;

                // X ribs are notched from the top and Y ribs from the bottom, and FlipJoint swaps
                // both, so the two notches at a crossing always face each other.
                bool joinUp = isX;
                if (flipJoint)
                    joinUp = !joinUp;

                double y0;
                double y1;

                if (joinUp)
                {
                    y0 = cut;
                    y1 = yMax + overhang;
                }
                else
                {
                    y0 = yMin - overhang;
                    y1 = cut;
                }

                Curve slot = Rectangle2D(
                    localPos - half,
                    y0,
                    localPos + half,
                    y1,
                    tol
                );

                if (slot != null && slot.IsValid && slot.IsClosed)
                    slots.Add(slot);
            }

            return slots;
        }

        /// <summary>
        /// Casts a vertical line at x, extended 20% beyond the profile height, and reports the
        /// lowest and highest distinct crossing y values. It returns false for fewer than two
        /// crossings or when the range is no more than 10 times the tolerance.
        /// </summary>
        private bool TryGetLocalYRangeAtX(
            List<Curve> profiles,
            BoundingBox pbb,
            double x,
            double tol,
            out double yMin,
            out double yMax)
        {
            yMin = 0.0;
            yMax = 0.0;

            double bigY = Math.Max((pbb.Max.Y - pbb.Min.Y) * 0.2, tol * 100.0);

            LineCurve line = new LineCurve(
                new Point3d(x, pbb.Min.Y - bigY, 0.0),
                new Point3d(x, pbb.Max.Y + bigY, 0.0)
            );

            List<double> values = new List<double>();

            for (int pi = 0; pi < profiles.Count; pi++)
            {
                Curve pc = profiles[pi];
                if (pc == null)
                    continue;

                CurveIntersections ci = Intersection.CurveCurve(pc, line, tol, tol);
                if (ci == null)
                    continue;

                for (int i = 0; i < ci.Count; i++)
                {
                    if (!ci[i].IsPoint)
                        continue;

                    AddUnique(values, ci[i].PointA.Y, tol);
                }
            }

            if (values.Count < 2)
                return false;

            values.Sort();

            yMin = values[0];
            yMax = values[values.Count - 1];

            if (yMax - yMin <= tol * 10.0)
                return false;

            return true;
        }

        /// <summary>
        /// An X section is the plane at X = position with axes world Y and Z, so its normal is X; a
        /// Y section uses axes X and Z. Putting the origin at the box minimum on the other axes is
        /// what makes the flattened coordinates start at bb.Min, which BuildGridHalfLapSlots relies
        /// on.
        /// </summary>
        private Plane MakeGridPlane(double position, bool isX, BoundingBox bb)
        {
            if (isX)
            {
                return new Plane(
                    new Point3d(position, bb.Min.Y, bb.Min.Z),
                    Vector3d.YAxis,
                    Vector3d.ZAxis
                );
            }

            return new Plane(
                new Point3d(bb.Min.X, position, bb.Min.Z),
                Vector3d.XAxis,
                Vector3d.ZAxis
            );
        }

        /// <summary>
        /// Copies each valid section's curves to world space under {gi, family, sectionIndex}. The
        /// index counts only valid sections, so paths within a family run without gaps even when
        /// some planes miss the part, and the index then differs from the plane's position index.
        /// </summary>
        private void AddResultsToTree(
            SectionResult[] results,
            int gi,
            int family,
            Transform toWorld,
            DataTree<Curve> tree)
        {
            int sectionIndex = 0;

            for (int i = 0; i < results.Length; i++)
            {
                SectionResult r = results[i];
                if (r == null || !r.IsValid)
                    continue;

                GH_Path path = new GH_Path(gi, family, sectionIndex);

                for (int ci = 0; ci < r.Curves.Count; ci++)
                {
                    Curve c = r.Curves[ci];
                    if (c == null)
                        continue;

                    // Transforms a duplicate, so the section results stay in the local frame.
                    Curve dup = c.DuplicateCurve();
                    if (dup == null)
                        continue;

                    dup.Transform(toWorld);

                    if (dup.IsValid)
                        tree.Add(dup, path);
                }

                sectionIndex++;
            }
        }

        /// <summary>
        /// Recursively unwraps the input: an object wrapper yields its value, goo yields its script
        /// value, supported geometry is added, and any non-string enumerable is walked item by
        /// item. Other objects are ignored silently.
        /// </summary>
        private void CollectGeometry(object obj, List<GeometryBase> result)
        {
            if (obj == null)
                return;

            GH_ObjectWrapper wrapper = obj as GH_ObjectWrapper;
            if (wrapper != null)
            {
                CollectGeometry(wrapper.Value, result);
                return;
            }

            IGH_Goo gooVal = obj as IGH_Goo;
            if (gooVal != null)
            {
                object inner = gooVal.ScriptVariable();
                // The inner != obj check stops infinite recursion when a goo returns itself as its
                // script value.
                if (inner != null && inner != obj)
                {
                    CollectGeometry(inner, result);
                    return;
                }
            }

            GeometryBase geo = obj as GeometryBase;
            if (geo != null)
            {
                if (IsSupportedGeometry(geo))
                    result.Add(geo);
                return;
            }

            System.Collections.IEnumerable en = obj as System.Collections.IEnumerable;
            if (en != null && !(obj is string))
            {
                foreach (object item in en)
                    CollectGeometry(item, result);
            }
        }

        /// <summary>
        /// Accepts Brep, Mesh, Surface and Extrusion; anything else, such as curves or points, is
        /// dropped during collection.
        /// </summary>
        private bool IsSupportedGeometry(GeometryBase geometry)
        {
            if (geometry == null)
                return false;

            if (geometry is Brep)
                return true;
            if (geometry is Mesh)
                return true;
            if (geometry is Surface)
                return true;
            if (geometry is Extrusion)
                return true;

            return false;
        }

        /// <summary>
        /// Reduces the supported types to the two IntersectGeometry can slice. Surfaces and
        /// extrusions are converted to Breps, while Breps and meshes are returned as they are; the
        /// copy is made in DuplicateAndTransform.
        /// </summary>
        private GeometryBase PrepareGeometry(GeometryBase geometry)
        {
            if (geometry == null)
                return null;

            Brep brep = geometry as Brep;
            if (brep != null)
                return brep;

            Mesh mesh = geometry as Mesh;
            if (mesh != null)
                return mesh;

            Surface surface = geometry as Surface;
            if (surface != null)
                return surface.ToBrep();

            Extrusion extrusion = geometry as Extrusion;
            if (extrusion != null)
                return extrusion.ToBrep();

            return null;
        }

        /// <summary>
        /// Uses the typed duplicate for Breps and meshes and the generic Duplicate for anything
        /// else, then transforms only the copy.
        /// </summary>
        private GeometryBase DuplicateAndTransform(GeometryBase geometry, Transform transform)
        {
            if (geometry == null)
                return null;

            GeometryBase dup = null;

            Brep brep = geometry as Brep;
            if (brep != null)
                dup = brep.DuplicateBrep();

            Mesh mesh = geometry as Mesh;
            if (mesh != null)
                dup = mesh.DuplicateMesh();

            if (dup == null)
                dup = geometry.Duplicate();

            if (dup == null)
                return null;

            dup.Transform(transform);
            return dup;
        }

        /// <summary>
        /// Resolves a point through wrappers and goo. It returns false, with the point left Unset,
        /// for anything that is not a point, and false for an invalid point.
        /// </summary>
        private bool TryGetPoint(object obj, out Point3d point)
        {
            point = Point3d.Unset;

            if (obj == null)
                return false;

            GH_ObjectWrapper wrapper = obj as GH_ObjectWrapper;
            if (wrapper != null)
                return TryGetPoint(wrapper.Value, out point);

            if (obj is Point3d)
            {
                point = (Point3d)obj;
                return point.IsValid;
            }

            IGH_Goo gooVal = obj as IGH_Goo;
            if (gooVal != null)
            {
                object inner = gooVal.ScriptVariable();
                if (inner != null && inner != obj)
                    return TryGetPoint(inner, out point);
            }

            return false;
        }

        /// <summary>
        /// Same unwrapping as TryGetPoint. On failure the out value stays world XY, which RunWaffle
        /// uses as its default.
        /// </summary>
        private bool TryGetPlane(object obj, out Plane plane)
        {
            plane = Plane.WorldXY;

            if (obj == null)
                return false;

            GH_ObjectWrapper wrapper = obj as GH_ObjectWrapper;
            if (wrapper != null)
                return TryGetPlane(wrapper.Value, out plane);

            if (obj is Plane)
            {
                plane = (Plane)obj;
                return plane.IsValid;
            }

            IGH_Goo gooVal = obj as IGH_Goo;
            if (gooVal != null)
            {
                object inner = gooVal.ScriptVariable();
                if (inner != null && inner != obj)
                    return TryGetPlane(inner, out plane);
            }

            return false;
        }

        /// <summary>
        /// Limits a value to the range min to max; it is used for center coordinates against a box.
        /// </summary>
        private double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        private double Clamp01(double value)
        {
            if (value < 0.0)
                return 0.0;
            if (value > 1.0)
                return 1.0;
            return value;
        }

        /// <summary>
        /// Places positions at center ± k * step and keeps only those strictly inside the range by
        /// more than the tolerance, so no plane sits on a face. Example: 0 to 100, step 30, center
        /// 50 gives 50, then 20 and 80; -10 and 110 fall outside and stop the loop, giving [20, 50,
        /// 80].
        /// </summary>
        private List<double> BuildCenteredPositions(double min, double max, double step, double center, double tol)
        {
            List<double> positions = new List<double>();

            if (step <= tol)
                return positions;

            double range = max - min;
            if (range <= tol)
                return positions;

            center = Clamp(center, min, max);

            // A center within tolerance of either end is left out, but its offsets still set the
            // spacing of the other positions.
            if (center > min + tol && center < max - tol)
                AddUnique(positions, center, tol);

            // The extra four iterations guarantee the loop passes both ends even with rounding;
            // the break usually ends it sooner.
            int steps = (int)Math.Ceiling(range / step) + 4;

            for (int i = 1; i <= steps; i++)
            {
                double left = center - i * step;
                double right = center + i * step;

                if (left > min + tol)
                    AddUnique(positions, left, tol);

                if (right < max - tol)
                    AddUnique(positions, right, tol);

                if (left <= min + tol && right >= max - tol)
                    break;
            }

            positions.Sort();

            // Guarantees at least one plane. For example, range 0 to 10 with step 20 and center 0
            // adds nothing, so the result is [5].
            if (positions.Count == 0)
                positions.Add((min + max) * 0.5);

            return positions;
        }

        /// <summary>
        /// Linear scan: a value within the tolerance of one already stored is dropped, so the first
        /// value found in a cluster is the one kept.
        /// </summary>
        private void AddUnique(List<double> values, double v, double tol)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - v) <= tol)
                    return;
            }

            values.Add(v);
        }

        /// <summary>
        /// Meshes are sliced into polylines and Breps into curves. Any other type yields an empty
        /// list, which is why PrepareGeometry converts surfaces and extrusions first.
        /// </summary>
        private List<Curve> IntersectGeometry(GeometryBase geometry, Plane plane, double tol)
        {
            List<Curve> intersections = new List<Curve>();

            Mesh mesh = geometry as Mesh;
            if (mesh != null)
            {
                Polyline[] polylines = Intersection.MeshPlane(mesh, plane);
                if (polylines != null)
                {
                    for (int i = 0; i < polylines.Length; i++)
                    {
                        // A polyline with fewer than two points cannot form a curve.
                        if (polylines[i].Count < 2)
                            continue;

                        PolylineCurve pc = new PolylineCurve(polylines[i]);
                        if (pc != null && pc.IsValid)
                            intersections.Add(pc);
                    }
                }

                return intersections;
            }

            Brep brep = geometry as Brep;
            if (brep != null)
            {
                Curve[] curves;
                Point3d[] points;

                if (Intersection.BrepPlane(brep, plane, tol, out curves, out points))
                {
                    if (curves != null)
                    {
                        for (int i = 0; i < curves.Length; i++)
                        {
                            Curve c = curves[i];
                            if (c != null && c.IsValid)
                                intersections.Add(c);
                        }
                    }
                }
            }

            return intersections;
        }

        /// <summary>
        /// Drops curves that are invalid or no longer than 10 times the tolerance, then joins the
        /// copies at 4 times the tolerance. This turns fragments from separate faces into closed
        /// loops, and SubtractSlots cuts only closed profiles. If joining returns nothing, the
        /// unjoined copies are used.
        /// </summary>
        private List<Curve> CleanCurves(List<Curve> curves, double tol)
        {
            List<Curve> result = new List<Curve>();

            if (curves == null || curves.Count == 0)
                return result;

            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                if (c == null || !c.IsValid)
                    continue;
                if (c.GetLength() <= tol * 10.0)
                    continue;

                Curve dup = c.DuplicateCurve();
                if (dup != null && dup.IsValid)
                    result.Add(dup);
            }

            if (result.Count == 0)
                return result;

            Curve[] joined = Curve.JoinCurves(result, tol * 4.0);

            List<Curve> cleaned = new List<Curve>();

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    Curve c = joined[i];
                    if (c == null || !c.IsValid)
                        continue;
                    if (c.GetLength() <= tol * 10.0)
                        continue;

                    cleaned.Add(c);
                }
            }
            else
            {
                cleaned.AddRange(result);
            }

            return cleaned;
        }

        /// <summary>
        /// Maps section curves from their plane onto world XY, so slot building works in 2D with z
        /// = 0. Curves that are invalid or too short after the transform are dropped.
        /// </summary>
        private List<Curve> FlattenToXY(List<Curve> curves, Plane plane, double tol)
        {
            List<Curve> result = new List<Curve>();
            Transform xform = Transform.PlaneToPlane(plane, Plane.WorldXY);

            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                if (c == null)
                    continue;

                Curve dup = c.DuplicateCurve();
                if (dup == null)
                    continue;

                dup.Transform(xform);

                if (!dup.IsValid)
                    continue;
                if (dup.GetLength() <= tol * 10.0)
                    continue;

                result.Add(dup);
            }

            return result;
        }

        /// <summary>
        /// Orders the corners so either diagonal works, and returns null when either side is no
        /// longer than the tolerance. The polyline repeats its first corner, so the result is
        /// closed.
        /// </summary>
        private Curve Rectangle2D(double x0, double y0, double x1, double y1, double tol)
        {
            if (x1 < x0)
            {
                double t = x0;
                x0 = x1;
                x1 = t;
            }

            if (y1 < y0)
            {
                double t = y0;
                y0 = y1;
                y1 = t;
            }

            if (x1 - x0 <= tol)
                return null;
            if (y1 - y0 <= tol)
                return null;

            Polyline pl = new Polyline();

            pl.Add(new Point3d(x0, y0, 0.0));
            pl.Add(new Point3d(x1, y0, 0.0));
            pl.Add(new Point3d(x1, y1, 0.0));
            pl.Add(new Point3d(x0, y1, 0.0));
            pl.Add(new Point3d(x0, y0, 0.0));

            return new PolylineCurve(pl);
        }

        /// <summary>
        /// Open profiles pass through unchanged. For each closed profile, it keeps only the slots
        /// whose boxes overlap it, then subtracts them one at a time. Each difference may split a
        /// piece into several, and every piece goes on to the next slot. When a difference fails,
        /// throws or returns nothing, the piece is kept uncut.
        /// </summary>
        private List<Curve> SubtractSlots(List<Curve> profiles, List<Curve> slots, double tol)
        {
            List<Curve> result = new List<Curve>();

            if (profiles == null || profiles.Count == 0)
                return result;

            if (slots == null || slots.Count == 0)
            {
                for (int i = 0; i < profiles.Count; i++)
                {
                    Curve c = profiles[i];
                    if (c != null && c.IsValid)
                        result.Add(c);
                }

                return result;
            }

            for (int i = 0; i < profiles.Count; i++)
            {
                Curve profile = profiles[i];
                if (profile == null || !profile.IsValid)
                    continue;

                if (!profile.IsClosed)
                {
                    result.Add(profile);
                    continue;
                }

                BoundingBox pb = profile.GetBoundingBox(true);

                List<Curve> relevantSlots = new List<Curve>();
                for (int s = 0; s < slots.Count; s++)
                {
                    Curve slot = slots[s];
                    if (slot == null || !slot.IsValid)
                        continue;
                    if (!slot.IsClosed)
                        continue;

                    BoundingBox sb = slot.GetBoundingBox(true);
                    if (!sb.IsValid)
                        continue;

                    // A quick box test in XY before the costly Boolean; most slots from other
                    // parts of the rib are dropped here.
                    if (!BoxesOverlap(pb, sb, tol))
                        continue;

                    relevantSlots.Add(slot);
                }

                if (relevantSlots.Count == 0)
                {
                    result.Add(profile);
                    continue;
                }

                List<Curve> current = new List<Curve>();
                current.Add(profile);

                for (int s = 0; s < relevantSlots.Count; s++)
                {
                    Curve slot = relevantSlots[s];

                    List<Curve> next = new List<Curve>();

                    for (int c = 0; c < current.Count; c++)
                    {
                        Curve cur = current[c];
                        if (cur == null || !cur.IsValid)
                            continue;

                        if (!cur.IsClosed)
                        {
                            next.Add(cur);
                            continue;
                        }

                        Curve[] pieces = null;

                        try
                        {
                            pieces = Curve.CreateBooleanDifference(cur, slot, tol);
                        }
                        catch
                        {
                            pieces = null;
                        }

                        if (pieces != null && pieces.Length > 0)
                        {
                            for (int p = 0; p < pieces.Length; p++)
                            {
                                Curve part = pieces[p];
                                if (part == null || !part.IsValid)
                                    continue;
                                // Slivers no longer than 10 times the tolerance left by a slot
                                // that grazes an edge are discarded.
                                if (part.GetLength() <= tol * 10.0)
                                    continue;

                                next.Add(part);
                            }
                        }
                        else
                        {
                            next.Add(cur);
                        }
                    }

                    current = next;

                    // Stops early if every piece was discarded, since later slots would have
                    // nothing to cut.
                    if (current.Count == 0)
                        break;
                }

                for (int c = 0; c < current.Count; c++)
                {
                    Curve cur = current[c];
                    if (cur == null || !cur.IsValid)
                        continue;
                    if (cur.GetLength() <= tol * 10.0)
                        continue;

                    result.Add(cur);
                }
            }

            return result;
        }

        /// <summary>
        /// Compares only X and Y, widened by the tolerance, because every curve tested here lies
        /// flat at z = 0.
        /// </summary>
        private bool BoxesOverlap(BoundingBox a, BoundingBox b, double tol)
        {
            if (!a.IsValid || !b.IsValid)
                return false;

            if (a.Max.X < b.Min.X - tol)
                return false;
            if (a.Min.X > b.Max.X + tol)
                return false;
            if (a.Max.Y < b.Min.Y - tol)
                return false;
            if (a.Min.Y > b.Max.Y + tol)
                return false;

            return true;
        }

        protected override Bitmap Icon
        {
            get { return IconLoader.Load(GetType()); }
        }

        /// <summary>
        /// A fixed GUID that Grasshopper uses to find this component in saved definitions; changing
        /// it breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("A6CF86CD-2B3E-4B73-B726-3B6C2F6D6820"); }
        }

        /// <summary>
        /// The output of one section. IsValid is set true only when Curves holds at least one
        /// curve, and AddResultsToTree skips entries that are null or not valid.
        /// </summary>
        private class SectionResult
        {
            public bool IsValid;
            public List<Curve> Curves;
        }

        /// <summary>
        /// A 1D interval of inside material along a probe line. The constructor orders its ends so
        /// A &lt;= B whatever order they arrive in, and slot builders then choose outer and inner
        /// by absolute value.
        /// </summary>
        private class Span
        {
            public double A;
            public double B;

            public Span(double a, double b)
            {
                A = Math.Min(a, b);
                B = Math.Max(a, b);
            }
        }
    }
}
