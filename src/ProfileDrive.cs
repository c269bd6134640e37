/*
 * Builds a Grasshopper component that sweeps a series of cross-section curves along a rail,
 * blending each neighbouring pair of profiles, and draws a marker line for each section. Each
 * profile is first copied, laid flat into world XY and shifted so the bottom centre of its
 * bounding box sits at the origin. The profiles then get distances along the rail, and the rail is
 * cut into evenly spaced stations. At each station the two profiles that bracket it are blended
 * point by point, and the result is mapped onto a frame perpendicular to the rail. Stations run in
 * parallel, and each one writes only its own array slot; the slots are then gathered in station
 * order.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component: SolveInstance reads the inputs and hands them to the static Solve,
    /// which holds all the geometry logic and returns the two output lists.
    /// </summary>
    public class ProfileDrive : GH_Component
    {
        /// <summary>
        /// Right-handed local frame at a rail station: O is the rail point, Z is the rail tangent
        /// and Y is the side facing the up reference. Profile XY coordinates are mapped onto X and
        /// Y.
        /// </summary>
        private struct Frame
        {
            public Point3d O;
            public Vector3d X;
            public Vector3d Y;
            public Vector3d Z;
        }

        /// <summary>
        /// Pairs a profile with its rail distance, so that sorting by distance keeps each curve
        /// matched to its slot.
        /// </summary>
        private struct ProfileSlot
        {
            public Curve Crv;
            public double Dist;
        }

        public ProfileDrive()
          : base("ProfileDrive", "PDrive",
                 "Places and blends profile curves along a rail curve with optional marker lines.",
                 "CNC.Path", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // Input 0 is a list; at least two valid curves must reach Solve, or it outputs
            // nothing.
            p.AddCurveParameter("ProfileCurves", "P",
                                "Profile curves to blend and place along the rail.",
                                GH_ParamAccess.list);
            p.AddCurveParameter("RailCurve", "R",
                                "Rail curve used to place profile sections.",
                                GH_ParamAccess.item);
            p.AddNumberParameter("ProfileShiftT", "T",
                                 "Shifts profile influence positions along the rail. Value is clamped between 0 and 1.",
                                 GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("SectionSpacing", "S",
                                 "Distance between generated section profiles along the rail.",
                                 GH_ParamAccess.item, 10.0);
            p.AddIntegerParameter("InterpSampleCount", "N",
                                  "Sample count used when interpolating between profile curves.",
                                  GH_ParamAccess.item, 80);
            p.AddNumberParameter("MarkerPerpOffsetDist", "O",
                                 "Perpendicular offset distance for marker line placement.",
                                 GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("SmoothBlend", "B",
                                  "Use smoothstep blending between profile curves.",
                                  GH_ParamAccess.item, true);
            p.AddBooleanParameter("FlipMarkerDir", "F",
                                  "Flip marker direction and section frame X/Y axes.",
                                  GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Sections", "S", "Generated section curves placed along the rail.", GH_ParamAccess.list);
            p.AddLineParameter("SectionMarkerLines", "M", "Marker lines generated from each section.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The profile list and the rail are required, and the component returns with no output if
        /// either is missing. The other six inputs fall back to the defaults set in the locals
        /// below.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> profileCurves = new List<Curve>();
            Curve railCurve = null;
            double profileShiftT = 0.5;
            double sectionSpacing = 10.0;
            int interpSampleCount = 80;
            double markerPerpOffsetDist = 0.0;
            bool smoothBlend = true;
            bool flipMarkerDir = false;

            if (!DA.GetDataList(0, profileCurves)) return;
            if (!DA.GetData(1, ref railCurve)) return;
            DA.GetData(2, ref profileShiftT);
            DA.GetData(3, ref sectionSpacing);
            DA.GetData(4, ref interpSampleCount);
            DA.GetData(5, ref markerPerpOffsetDist);
            DA.GetData(6, ref smoothBlend);
            DA.GetData(7, ref flipMarkerDir);

            Solve(profileCurves, railCurve, profileShiftT, sectionSpacing, interpSampleCount,
                  markerPerpOffsetDist, smoothBlend, flipMarkerDir,
                  out List<Curve> sections, out List<Line> markerLines);

            DA.SetDataList(0, sections);
            DA.SetDataList(1, markerLines);
        }

        /// <summary>
        /// Both out lists are created first, so every early return still yields empty lists rather
        /// than null. Any input that fails a check ends the run with no output.
        /// </summary>
        private static void Solve(List<Curve> profileCurves,
                                  Curve railCurve,
                                  double profileShiftT,
                                  double sectionSpacing,
                                  int interpSampleCount,
                                  double markerPerpOffsetDist,
                                  bool smoothBlend,
                                  bool flipMarkerDir,
                                  out List<Curve> sections,
                                  out List<Line> markerLines)
        {
            sections = new List<Curve>();
            markerLines = new List<Line>();

            if (railCurve == null || !railCurve.IsValid) return;
            if (profileCurves == null || profileCurves.Count < 2) return;

            // Falls back to 0.001 when the document tolerance is zero or negative, so the
            // tolerance tests below never compare against zero.
            double tol = ModelTol();
            if (tol <= RhinoMath.ZeroTolerance) tol = 0.001;

            // A spacing at or below tolerance would create a huge number of stations, so it
            // produces no output instead.
            if (sectionSpacing <= tol) return;

            int sampleCount = interpSampleCount;
            // The interpolation resolution is held between 16 and 500 points per blended section,
            // whatever the input says.
            if (sampleCount < 16) sampleCount = 16;
            if (sampleCount > 500) sampleCount = 500;

            // Works on a copy, so reparameterising the rail or moving its seam never alters the
            // input curve.
            Curve rail = railCurve.DuplicateCurve();
            if (rail == null || !rail.IsValid) return;

            // A closed rail is replaced by its NURBS form before its seam is moved further down.
            if (rail.IsClosed) rail = rail.ToNurbsCurve();
            if (rail == null || !rail.IsValid) return;

            // Sets the rail domain to 0..1; the fallback parameter mapping in FrameAtDistance
            // interpolates across this domain.
            rail.Domain = new Interval(0.0, 1.0);

            double totalLength = rail.GetLength();
            if (totalLength <= tol) return;

            Plane railPlane;
            bool hasPlane = rail.TryGetPlane(out railPlane, tol);
            // A planar rail uses its plane normal as the up reference; otherwise world Z is used.
            // The frames use it to decide which side of the section is up.
            Vector3d upRef = hasPlane ? railPlane.Normal : Vector3d.ZAxis;
            if (!upRef.IsValid || upRef.IsTiny(tol)) upRef = Vector3d.ZAxis;
            upRef.Unitize();

            List<Curve> baseCurves = new List<Curve>();
            for (int i = 0; i < profileCurves.Count; i++)
            {
                Curve c = profileCurves[i];
                if (c == null || !c.IsValid) continue;

                Curve d = c.DuplicateCurve();
                if (d == null || !d.IsValid) continue;

                // A profile drawn in an upright or tilted plane is laid into XY: its level direction along X, its up along Y.
                Plane p;
                if (d.TryGetPlane(out p, tol))
                {
                    Vector3d px = Vector3d.CrossProduct(Vector3d.ZAxis, p.ZAxis);
                    if (Math.Abs(px.X) > tol ? px.X < 0.0 : px.Y < 0.0) px = -px;
                    if (!px.IsTiny(tol))
                        d.Transform(Transform.PlaneToPlane(new Plane(p.Origin, px, Vector3d.ZAxis - p.ZAxis * p.ZAxis.Z), Plane.WorldXY));
                }

                BoundingBox bb = d.GetBoundingBox(true);
                if (!bb.IsValid) continue;

                // Anchor is the bottom centre of the flattened profile's bounding box, with Z set
                // to 0. After translation this point lands on the rail at each station.
                Point3d anchor = new Point3d(0.5 * (bb.Min.X + bb.Max.X), bb.Min.Y, 0.0);

                // Must run before the translation, because the anchor is still given in the
                // untranslated coordinates. It gives every profile a matching start point and
                // direction, so that equal normalised lengths correspond when blending.
                NormalizeCurveForAnchor(ref d, anchor, tol);

                d.Transform(Transform.Translation(-anchor.X, -anchor.Y, -anchor.Z));

                baseCurves.Add(d);
            }

            // Invalid profiles are dropped, so the count is checked again against the surviving
            // curves.
            if (baseCurves.Count < 2) return;

            int n = baseCurves.Count;
            bool closedRail = rail.IsClosed;

            if (closedRail)
            {
                // Moving the seam changes the parameterisation, so the domain is reset to 0..1 and
                // the length is measured again before any distances are taken.
                MoveClosedRailSeamBetweenProfiles(rail, totalLength, n);
                rail.Domain = new Interval(0.0, 1.0);
                totalLength = rail.GetLength();
                if (totalLength <= tol) return;
            }

            List<double> baseDistances = BuildBaseDistances(totalLength, n, profileShiftT, closedRail);
            // FindSpanClosed assumes ascending distances. Wrapping in BuildBaseDistances can break
            // that order, for example with a shift of 1 where the last slot wraps to 0.
            if (closedRail) SortClosedProfileSlots(baseCurves, baseDistances);

            double step;
            int stationCount;
            BuildStations(totalLength, sectionSpacing, closedRail, out step, out stationCount);

            if (stationCount < 2) return;

            Curve[] sectionArray = new Curve[stationCount];
            Line[] markerArray = new Line[stationCount];
            bool[] markerOk = new bool[stationCount];

            // Each iteration writes only sectionArray, markerArray and markerOk at its own index.
            // The rail and baseCurves are only read, and PlaceOnFrame works on a duplicate.
            System.Threading.Tasks.Parallel.For(0, stationCount, delegate (int index)
            {
                double s = index * step;
                Frame fr;

                if (!FrameAtDistance(rail, totalLength, s, closedRail, upRef, tol, out fr))
                    return;

                // Negating X and Y together turns the frame 180° about the tangent while keeping
                // it right-handed. The section is placed upside down, and the marker points the
                // other way.
                if (flipMarkerDir)
                {
                    fr.X = -fr.X;
                    fr.Y = -fr.Y;
                }

                Curve placed = null;

                if (!closedRail)
                {
                    // On an open rail the first and last stations always take the first and last
                    // profile unblended.
                    if (index == 0)
                    {
                        placed = PlaceOnFrame(baseCurves[0], fr);
                    }
                    else if (index == stationCount - 1)
                    {
                        placed = PlaceOnFrame(baseCurves[n - 1], fr);
                    }
                    else
                    {
                        int iA;
                        int iB;
                        double dA;
                        double dB;

                        // u is the station's fraction of the way through its span. For example,
                        // with span 25..100 and s = 40, u = 15/75 = 0.2.
                        FindSpanOpen(baseDistances, s, tol, out iA, out iB, out dA, out dB);

                        double span = dB - dA;
                        double u = (span <= tol) ? 0.0 : (s - dA) / span;
                        u = Clamp01(u);

                        if (smoothBlend) u = SmoothStepBlend(u);

                        Curve S0;
                        // When the blend weight is at either end, the stored profile is reused
                        // directly instead of being resampled, which avoids interpolation error at
                        // the profile stations.
                        if (u <= 1e-9)
                        {
                            S0 = baseCurves[iA];
                        }
                        else if (u >= 1.0 - 1e-9)
                        {
                            S0 = baseCurves[iB];
                        }
                        else
                        {
                            S0 = InterpSection2D(baseCurves[iA], baseCurves[iB], u, sampleCount, tol);
                            if (S0 == null) return;
                        }

                        placed = PlaceOnFrame(S0, fr);
                    }
                }
                else
                {
                    int iA;
                    int iB;
                    double dA;
                    double dB;

                    // FindSpanClosed may return a dA below 0 or a dB above totalLength for the
                    // span across the seam, so the same u formula works there too.
                    FindSpanClosed(baseDistances, s, totalLength, tol, out iA, out iB, out dA, out dB);

                    double span = dB - dA;
                    double u = (span <= tol) ? 0.0 : (s - dA) / span;
                    u = Clamp01(u);

                    if (smoothBlend) u = SmoothStepBlend(u);

                    Curve S0;
                    if (u <= 1e-9)
                    {
                        S0 = baseCurves[iA];
                    }
                    else if (u >= 1.0 - 1e-9)
                    {
                        S0 = baseCurves[iB];
                    }
                    else
                    {
                        S0 = InterpSection2D(baseCurves[iA], baseCurves[iB], u, sampleCount, tol);
                        if (S0 == null) return;
                    }

                    placed = PlaceOnFrame(S0, fr);
                }

                // A station that fails at any step leaves a null slot and is skipped when
                // collecting. The sections and markers lists can therefore differ in length and
                // may not line up by index.
                if (placed == null || !placed.IsValid) return;

                sectionArray[index] = placed;

                Line ml;
                if (TryMakeSectionMarkerLine(fr, markerPerpOffsetDist, placed, tol, out ml))
                {
                    markerArray[index] = ml;
                    markerOk[index] = true;
                }
            });

            // Collecting in index order keeps the output in rail order, however the parallel
            // iterations finished.
            for (int i = 0; i < stationCount; i++)
            {
                if (sectionArray[i] != null && sectionArray[i].IsValid)
                    sections.Add(sectionArray[i]);

                if (markerOk[i])
                    markerLines.Add(markerArray[i]);
            }
        }

        // ---------------------------
        // TOLERANCE / STATIONS
        // ---------------------------

        private static double ModelTol()
        {
            // Falls back to 0.01 when no document is active.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null) return doc.ModelAbsoluteTolerance;
            return 0.01;
        }

        /// <summary>
        /// For L = 103 and spacing 10, an open rail gets m = 11 stations with step 10.3, ending
        /// exactly at 103. A closed rail gets 10 stations with step 10.3, and the last one stops
        /// one step short of the start, so no station is repeated. Each case has at least two
        /// stations.
        /// </summary>
        private static void BuildStations(double totalLen, double spacing, bool closedRail, out double step, out int count)
        {
            if (closedRail)
            {
                int nn = (int)Math.Round(totalLen / spacing);
                if (nn < 2) nn = 2;

                step = totalLen / nn;
                count = nn;
                return;
            }

            int m = (int)Math.Round(totalLen / spacing) + 1;
            if (m < 2) m = 2;

            step = totalLen / (m - 1);
            count = m;
        }

        // ---------------------------
        // DISTANCES / SLOTS
        // ---------------------------

        private static List<double> BuildBaseDistances(double totalLen, int n, double tValue, bool closedRail)
        {
            List<double> dists = new List<double>(n);
            double t = Clamp01(tValue);

            if (closedRail)
            {
                double slot = totalLen / n;
                // The shift t moves every slot by up to one slot width: t = 0.5 gives no offset,
                // and t = 0 or t = 1 gives minus or plus one slot. For L = 100, n = 4 and t =
                // 0.75, the distances are 12.5, 37.5, 62.5 and 87.5.
                double off = (t - 0.5) * 2.0 * slot;

                for (int i = 0; i < n; i++)
                {
                    double d = (i * slot) + off;
                    dists.Add(WrapDistance(d, totalLen));
                }

                return dists;
            }

            double[] baseX = new double[n];
            for (int i = 0; i < n; i++)
                baseX[i] = (double)i / (n - 1);

            double[] x = new double[n];

            // The end profiles stay fixed at the rail ends; only the interior ones move.
            x[0] = baseX[0];
            x[n - 1] = baseX[n - 1];

            // Each interior position slides between its two neighbours' uniform positions, and t =
            // 0.5 gives the uniform spacing exactly. For n = 3, t = 0.25 and L = 100, the
            // distances are 0, 25 and 100.
            for (int i = 1; i < n - 1; i++)
                x[i] = baseX[i - 1] + t * (baseX[i + 1] - baseX[i - 1]);

            double eps = 1e-8;
            // Clamps each interior value strictly between its neighbours, so the distances stay
            // strictly ascending even at t = 0 or t = 1, where they would otherwise collide. For n
            // = 4 and t = 0, x1 becomes eps instead of 0.
            for (int i = 1; i < n - 1; i++)
                x[i] = Clamp(x[i], x[i - 1] + eps, x[i + 1] - eps);

            for (int i = 0; i < n; i++)
                dists.Add(x[i] * totalLen);

            return dists;
        }

        // Keep the closed-rail profile list sorted to match the rail starting at 0.0.
        private static void SortClosedProfileSlots(List<Curve> curves, List<double> distances)
        {
            int n = curves.Count;

            List<ProfileSlot> slots = new List<ProfileSlot>(n);
            for (int i = 0; i < n; i++)
            {
                ProfileSlot slot;
                slot.Crv = curves[i];
                slot.Dist = distances[i];
                slots.Add(slot);
            }

            // Sorts ascending by distance only; the curve simply travels with its distance.
            slots.Sort(delegate (ProfileSlot a, ProfileSlot b)
            {
                return a.Dist.CompareTo(b.Dist);
            });

            curves.Clear();
            distances.Clear();

            for (int i = 0; i < slots.Count; i++)
            {
                curves.Add(slots[i].Crv);
                distances.Add(slots[i].Dist);
            }
        }
        // ---------------------------
        // SPAN FINDING
        // ---------------------------

        private static void FindSpanOpen(List<double> distances, double s, double tol, out int iA, out int iB, out double dA, out double dB)
        {
            int n = distances.Count;

            int lo = 0;
            int hi = n - 1;

            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;

                if (distances[mid] < s - tol)
                    lo = mid + 1;
                else
                    hi = mid - 1;
            }

            int a = lo - 1;
            if (a < 0) a = 0;
            // The clamp to [0, n−2] keeps iB valid at both ends of the list. It needs at least two
            // distances.
            if (a > n - 2) a = n - 2;

            iA = a;
            iB = a + 1;
            dA = distances[iA];
            dB = distances[iB];
        }

        private static void FindSpanClosed(List<double> distances, double s, double totalLen, double tol, out int iA, out int iB, out double dA, out double dB)
        {
            int n = distances.Count;

            if (n < 2)
            {
                iA = 0;
                iB = 0;
                dA = 0.0;
                dB = totalLen;
                return;
            }

            double d0 = distances[0];
            double dLast = distances[n - 1];

            // Before the first profile, the span runs from the last profile, shifted back one rail
            // length, to the first. For distances 12.5 … 87.5 on L = 100 and s = 5, dA = −12.5, dB
            // = 12.5 and u = 0.7.
            if (s < d0 - tol)
            {
                iA = n - 1;
                iB = 0;
                dA = dLast - totalLen;
                dB = d0;
                return;
            }

            if (s <= d0 + tol)
            {
                iA = 0;
                iB = 1;
                dA = distances[0];
                dB = distances[1];
                return;
            }

            // At or past the last profile, the span runs to the first profile shifted forward one
            // rail length. For s = 95, that gives 87.5..112.5 and u = 0.3.
            if (s >= dLast - tol)
            {
                iA = n - 1;
                iB = 0;
                dA = dLast;
                dB = d0 + totalLen;
                return;
            }

            int lo = 0;
            int hi = n - 1;

            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;

                if (distances[mid] < s - tol)
                    lo = mid + 1;
                else
                    hi = mid - 1;
            }

            int a = lo - 1;
            if (a < 0) a = 0;
            if (a > n - 2) a = n - 2;

            iA = a;
            iB = a + 1;
            dA = distances[iA];
            dB = distances[iB];
        }

        // ---------------------------
        // CLOSED RAIL SEAM
        // ---------------------------

        private static void MoveClosedRailSeamBetweenProfiles(Curve rail, double totalLen, int n)
        {
            if (rail == null || !rail.IsValid) return;
            if (!rail.IsClosed) return;
            if (n < 2) return;

            double slot = totalLen / n;
            double mid = 0.5 * slot;

            double t;
            // If the arc length cannot be converted, the parameter is estimated in proportion to
            // the domain.
            if (!rail.LengthParameter(mid, out t))
            {
                double u = mid / totalLen;
                t = rail.Domain.T0 + u * (rail.Domain.T1 - rail.Domain.T0);
            }

            rail.ChangeClosedCurveSeam(t);
        }

        // ---------------------------
        // CURVE NORMALIZING
        // ---------------------------

        private static void NormalizeCurveForAnchor(ref Curve curve, Point3d anchor, double tol)
        {
            if (curve == null || !curve.IsValid) return;

            if (curve.IsClosed)
            {
                double t;
                if (curve.ClosestPoint(anchor, out t))
                    curve.ChangeClosedCurveSeam(t);

                Plane wp = Plane.WorldXY;
                CurveOrientation o = curve.ClosedCurveOrientation(wp);
                if (o == CurveOrientation.Clockwise)
                    curve.Reverse();
            }
            else
            {
                double ds = curve.PointAtStart.DistanceTo(anchor);
                double de = curve.PointAtEnd.DistanceTo(anchor);
                if (de < ds)
                    curve.Reverse();
            }
        }

        // ---------------------------
        // RAIL FRAME
        // ---------------------------

        private static bool FrameAtDistance(Curve rail, double totalLen, double dist, bool closedRail, Vector3d upRef, double tol, out Frame frame)
        {
            frame = new Frame();

            double s = dist;

            if (closedRail)
                s = WrapDistance(s, totalLen);
            else
            {
                if (s < 0.0) s = 0.0;
                if (s > totalLen) s = totalLen;
            }

            double t;
            if (!rail.LengthParameter(s, out t))
            {
                double u = (totalLen <= tol) ? 0.0 : (s / totalLen);
                t = rail.Domain.T0 + u * (rail.Domain.T1 - rail.Domain.T0);
            }

            Point3d P = rail.PointAt(t);

            Plane rp;
            if (rail.PerpendicularFrameAt(t, out rp))
            {
                Vector3d X = rp.XAxis;
                Vector3d Y = rp.YAxis;

                Vector3d Z = rail.TangentAt(t);
                if (!Z.IsValid || Z.IsTiny(tol)) Z = Vector3d.XAxis;
                Z.Unitize();

                Vector3d Up = upRef;
                if (!Up.IsValid || Up.IsTiny(tol)) Up = Vector3d.ZAxis;
                Up.Unitize();

                // Flipping X and Y together keeps the frame right-handed while turning Y to the up
                // side. Without this, sections could appear upside down at some stations.
                if (Vector3d.Multiply(Y, Up) < 0.0)
                {
                    X = -X;
                    Y = -Y;
                }

                frame.O = P;
                frame.X = X;
                frame.Y = Y;
                frame.Z = Z;

                if (!frame.X.IsTiny(tol)) frame.X.Unitize(); else frame.X = Vector3d.XAxis;
                if (!frame.Y.IsTiny(tol)) frame.Y.Unitize(); else frame.Y = Vector3d.YAxis;
                if (!frame.Z.IsTiny(tol)) frame.Z.Unitize(); else frame.Z = Vector3d.ZAxis;

                return true;
            }

            Vector3d T = rail.TangentAt(t);
            if (!T.IsValid || T.IsTiny(tol)) T = Vector3d.XAxis;
            T.Unitize();

            Vector3d U = upRef;
            if (!U.IsValid || U.IsTiny(tol)) U = Vector3d.ZAxis;
            U.Unitize();

            // X2 = Up × T and Y2 = T × X2, so Y2 is Up with its component along the tangent
            // removed. Other axes are tried when Up is parallel to the tangent.
            Vector3d X2 = Vector3d.CrossProduct(U, T);
            if (X2.IsTiny(tol)) X2 = Vector3d.CrossProduct(Vector3d.XAxis, T);
            if (X2.IsTiny(tol)) X2 = Vector3d.CrossProduct(Vector3d.YAxis, T);
            if (X2.IsTiny(tol)) X2 = Vector3d.XAxis;
            X2.Unitize();

            Vector3d Y2 = Vector3d.CrossProduct(T, X2);
            if (Y2.IsTiny(tol)) Y2 = Vector3d.YAxis;
            Y2.Unitize();

            if (Vector3d.Multiply(Y2, U) < 0.0)
            {
                X2 = -X2;
                Y2 = -Y2;
            }

            frame.O = P;
            frame.X = X2;
            frame.Y = Y2;
            frame.Z = T;

            return true;
        }

        /// <summary>
        /// Maps any distance into [0, length). For example, −12.5 on a length of 100 becomes 87.5,
        /// and 100 becomes 0.
        /// </summary>
        private static double WrapDistance(double d, double length)
        {
            if (length <= 0.0) return 0.0;

            double v = d % length;
            if (v < 0.0) v += length;

            return v;
        }

        // ---------------------------
        // PLACEMENT
        // ---------------------------

        private static Curve PlaceOnFrame(Curve baseXY, Frame fr)
        {
            Curve c = baseXY.DuplicateCurve();
            if (c == null) return null;

            c.Transform(XYToFrameTransform(fr));
            return c;
        }

        /// <summary>
        /// The frame axes become the matrix columns, so a local point (x, y, z) goes to O + xX + yY
        /// + zZ. For example, (2, 5, 0) maps to O + 2X + 5Y.
        /// </summary>
        private static Transform XYToFrameTransform(Frame fr)
        {
            Vector3d x = fr.X;
            Vector3d y = fr.Y;
            Vector3d z = fr.Z;

            Transform basis = Transform.Identity;

            basis.M00 = x.X; basis.M01 = y.X; basis.M02 = z.X; basis.M03 = 0.0;
            basis.M10 = x.Y; basis.M11 = y.Y; basis.M12 = z.Y; basis.M13 = 0.0;
            basis.M20 = x.Z; basis.M21 = y.Z; basis.M22 = z.Z; basis.M23 = 0.0;
            basis.M30 = 0.0; basis.M31 = 0.0; basis.M32 = 0.0; basis.M33 = 1.0;

            return Transform.Translation(fr.O.X, fr.O.Y, fr.O.Z) * basis;
        }

        // ---------------------------
        // MARKER LINE
        // ---------------------------

        private static bool TryMakeSectionMarkerLine(Frame frame, double perpOffset, Curve placedSection, double tol, out Line line)
        {
            line = Line.Unset;
            if (placedSection == null || !placedSection.IsValid) return false;

            Point3d anchor = frame.O + frame.X * perpOffset;

            const int sampleCount = 240;
            double[] ts = placedSection.DivideByCount(sampleCount, true);
            if (ts == null || ts.Length < 2) return false;

            double maxProj = double.NegativeInfinity;

            for (int i = 0; i < ts.Length; i++)
            {
                Point3d p = placedSection.PointAt(ts[i]);
                double proj = (p - anchor) * frame.Y;
                if (proj > maxProj) maxProj = proj;
            }

            // Fails when no sampled point lies more than tol above the anchor along Y.
            if (maxProj <= tol) return false;

            Point3d to = anchor + (frame.Y * maxProj);
            line = new Line(anchor, to);

            if (!line.IsValid || line.Length <= tol) return false;

            return true;
        }

        // ---------------------------
        // INTERPOLATION
        // ---------------------------

        private static Curve InterpSection2D(Curve A, Curve B, double alpha, int sampleCount, double tol)
        {
            if (A == null || B == null) return null;
            if (!A.IsValid || !B.IsValid) return null;

            bool aClosed = A.IsClosed;
            bool bClosed = B.IsClosed;
            if (aClosed != bClosed) return null;

            int n = sampleCount;
            if (n < 8) n = 8;

            List<Point3d> pts = new List<Point3d>(aClosed ? n + 1 : n);

            if (!aClosed)
            {
                for (int i = 0; i < n; i++)
                {
                    // Open curves are sampled from 0 to 1 inclusive, so the blend keeps both
                    // endpoints.
                    double nt = (n == 1) ? 0.0 : (double)i / (n - 1);

                    Point3d pa = A.PointAtNormalizedLength(nt);
                    Point3d pb = B.PointAtNormalizedLength(nt);

                    pts.Add(LerpXY(pa, pb, alpha));
                }

                Curve c = Curve.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.Chord);
                if (c == null || !c.IsValid) return null;

                Plane p;
                if (!c.IsPlanar(tol) && c.TryGetPlane(out p, tol))
                    c.Transform(Transform.PlaneToPlane(p, Plane.WorldXY));

                return c;
            }

            // Closed curves are sampled on 0..(n-1), then closed by adding the first point at the end.
            for (int i = 0; i < n; i++)
            {
                // Dividing by n rather than n−1 stops the seam point from being sampled twice
                // before it is appended below.
                double nt = (double)i / n;

                Point3d pa = A.PointAtNormalizedLength(nt);
                Point3d pb = B.PointAtNormalizedLength(nt);

                pts.Add(LerpXY(pa, pb, alpha));
            }

            pts.Add(pts[0]);

            Curve c2 = Curve.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.Chord);
            if (c2 == null || !c2.IsValid) return null;

            c2.MakeClosed(tol);

            Plane wp = Plane.WorldXY;
            // Makes the blended closed curve counterclockwise, matching the orientation
            // NormalizeCurveForAnchor gives the base profiles.
            CurveOrientation o = c2.ClosedCurveOrientation(wp);
            if (o == CurveOrientation.Clockwise)
                c2.Reverse();

            return c2;
        }

        /// <summary>
        /// Linear mix in X and Y; Z is always set to 0, so blended sections stay in world XY.
        /// </summary>
        private static Point3d LerpXY(Point3d a, Point3d b, double t)
        {
            return new Point3d(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                0.0
            );
        }

        /// <summary>
        /// Quintic smoothstep 6t⁵ − 15t⁴ + 10t³. Its first and second derivatives are zero at both
        /// ends, so the blend eases into each profile. For example, t = 0.25 gives about 0.1035.
        /// </summary>
        private static double SmoothStepBlend(double t)
        {
            t = Clamp01(t);
            return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
        }

        // ---------------------------
        // MATH HELPERS
        // ---------------------------

        private static double Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// Assumes a ≤ b; if not, a low value returns a before b is checked.
        /// </summary>
        private static double Clamp(double x, double a, double b)
        {
            if (x < a) return a;
            if (x > b) return b;
            return x;
        }

        protected override System.Drawing.Bitmap Icon
        { get { return IconLoader.Load(GetType()); } }
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID.
        /// </summary>
        public override Guid ComponentGuid
        { get { return new Guid("A9F9E86D-92D0-4D35-B404-591F2C7862AE"); } }
    }
}
