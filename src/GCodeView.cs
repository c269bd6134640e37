/*
 * Reads a G-code text file line by line and turns its G0, G1, G2 and G3 moves into Rhino
 * polylines. While reading, it tracks the modal motion, plane, units, absolute or incremental
 * positioning and the IJK centre mode. Each move becomes a list of sampled machine points: lines
 * are split by rotary A steps, and arcs are sampled by angle and length. Consecutive moves with
 * the same motion are merged into one chain. After the whole file is read, each chain is mapped to
 * 3D, and the Y/Z coordinates are rotated about X by A when any A word was seen. It then outputs
 * one polyline per chain, one joined polyline for everything, the mapped points and a log.
 * SolveInstance only moves data in and out; the static Solve owns all parser state and calls the
 * pure static helpers below it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace CncPath
{
    /// <summary>
    /// Grasshopper component; all the work happens in the static Solve, so the component instance
    /// itself holds no state between solutions.
    /// </summary>
    public class GCodeView : GH_Component
    {
        public GCodeView()
            : base("GCodeView", "GView", "Reads G-code and converts G0, G1, G2, and G3 movements into Rhino curves.", "CNC.Path", "CnC")
        {
        }

        /// <summary>
        /// A machine position after unit scaling: X, Y and Z are already multiplied by the unit
        /// factor, while A stays in the file's own degrees.
        /// </summary>
        struct MachinePoint
        {
            public double X, Y, Z, A;
            public MachinePoint(double x, double y, double z, double a)
            {
                X = x; Y = y; Z = z; A = a;
            }
        }

        /// <summary>
        /// A run of consecutive moves sharing one motion, with consecutive duplicate points already
        /// removed; FinishRawPack only creates one when it has at least two points.
        /// </summary>
        struct ChainPack
        {
            /// <summary>
            /// One of "G0", "G1", "G2" or "G3", copied from the modal motion when the chain
            /// started.
            /// </summary>
            public string Motion;
            public List<MachinePoint> Points;
            public ChainPack(string motion, List<MachinePoint> points)
            {
                Motion = motion;
                Points = points;
            }
        }

        /// <summary>
        /// The words found on one line. Each Has flag separates a word that is absent from one
        /// whose value is zero, so a missing axis keeps its modal value.
        /// </summary>
        struct ParsedLine
        {
            public bool HasAny;
            public bool HasX, HasY, HasZ, HasA, HasI, HasJ, HasK, HasR;
            public double X, Y, Z, A, I, J, K, R;
            /// <summary>
            /// Number of G words stored, from 0 to 6.
            /// </summary>
            public int GCount;
            public double G0, G1, G2, G3, G4, G5;

            /// <summary>
            /// Valid indexes are 0 to GCount-1. Any index of 5 or above returns G5.
            /// </summary>
            public double GetG(int i)
            {
                if (i == 0) return G0;
                if (i == 1) return G1;
                if (i == 2) return G2;
                if (i == 3) return G3;
                if (i == 4) return G4;
                return G5;
            }

            /// <summary>
            /// Stores G words in order of appearance. Once six are stored, no branch matches, so a
            /// seventh or later G word on the same line is dropped.
            /// </summary>
            public void AddG(double v)
            {
                if (GCount == 0) G0 = v;
                else if (GCount == 1) G1 = v;
                else if (GCount == 2) G2 = v;
                else if (GCount == 3) G3 = v;
                else if (GCount == 4) G4 = v;
                else if (GCount == 5) G5 = v;
                if (GCount < 6) GCount++;
            }
        }

        /// <summary>
        /// Run defaults to false, so the file is not read until the toggle is set.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("FilePath", "P", "Full path of the G-code file.", GH_ParamAccess.item);
            p.AddBooleanParameter("Run", "R", "Set true to read and convert the file.", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// The order here fixes the output indexes 0 to 7 used by SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("AllCurves", "All", "One joined polyline curve containing the full mapped toolpath.", GH_ParamAccess.list);
            p.AddCurveParameter("RapidG0", "G0", "Rapid movement curves from G0 commands.", GH_ParamAccess.list);
            p.AddCurveParameter("LinearG1", "G1", "Linear cutting movement curves from G1 commands.", GH_ParamAccess.list);
            p.AddCurveParameter("ArcG2", "G2", "Clockwise arc movement curves from G2 commands.", GH_ParamAccess.list);
            p.AddCurveParameter("ArcG3", "G3", "Counter-clockwise arc movement curves from G3 commands.", GH_ParamAccess.list);
            p.AddCurveParameter("ToolPath", "TP", "Full toolpath curve output.", GH_ParamAccess.list);
            p.AddPointParameter("Points", "Pts", "Exact mapped toolpath points.", GH_ParamAccess.list);
            p.AddTextParameter("Log", "Log", "Parser report and warnings.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = "";
            bool run = false;

            // Without a path value the method returns before any output is set.
            if (!DA.GetData(0, ref path)) return;
            DA.GetData(1, ref run);

            List<Curve> all, g0, g1, g2, g3, tp;
            List<Point3d> pts;
            List<string> log;

            // Solve creates all eight lists before any early return, so every output is assigned
            // even when only a log message is produced.
            Solve(path, run, out all, out g0, out g1, out g2, out g3, out tp, out pts, out log);

            DA.SetDataList(0, all);
            DA.SetDataList(1, g0);
            DA.SetDataList(2, g1);
            DA.SetDataList(3, g2);
            DA.SetDataList(4, g3);
            DA.SetDataList(5, tp);
            DA.SetDataList(6, pts);
            DA.SetDataList(7, log);
        }

        /// <summary>
        /// Checks the inputs, then streams the file once to build chains. After reading, it maps
        /// each chain to curves and finally builds the combined polyline and the log; any exception
        /// ends in a two-line error log.
        /// </summary>
        private static void Solve(string path, bool run,
            out List<Curve> all,
            out List<Curve> g0,
            out List<Curve> g1,
            out List<Curve> g2,
            out List<Curve> g3,
            out List<Curve> toolPath,
            out List<Point3d> pts,
            out List<string> log)
        {
            all = new List<Curve>();
            g0 = new List<Curve>();
            g1 = new List<Curve>();
            g2 = new List<Curve>();
            g3 = new List<Curve>();
            toolPath = new List<Curve>();
            pts = new List<Point3d>();
            log = new List<string>();

            // The checks run in this order: the Run flag, an empty path, then a missing file. Each
            // one logs its reason and returns with the empty lists.
            if (!run)
            {
                log.Add("Run is False");
                return;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                log.Add("FilePath is empty");
                return;
            }

            if (!File.Exists(path))
            {
                log.Add("File not found");
                log.Add(path);
                return;
            }

            try
            {
                FileInfo fi = new FileInfo(path);
                // Used as the starting capacity of the point lists, to reduce regrowth on large
                // files.
                int cap = EstimateCapacity(fi.Length);

                // currentMotion is the modal motion from the file; currentChainMotion is the
                // motion of the chain being collected, and a difference between them starts a new
                // chain.
                string currentMotion = null;
                string currentChainMotion = null;

                // Start state: absolute coordinates, XY plane, millimetres, and IJK centre mode
                // chosen per arc.
                bool absolute = true;
                string plane = "G17";
                double unit = 1.0;
                string ijkMode = "AUTO";

                // Mapping happens only after the whole file is read, so one A word anywhere makes
                // every chain, including earlier ones, use the rotary mapping.
                bool foundA = false;

                // The first move is drawn from the origin with A at zero.
                MachinePoint last = new MachinePoint(0, 0, 0, 0);
                List<MachinePoint> rawCurrent = new List<MachinePoint>(cap);
                List<ChainPack> packs = new List<ChainPack>();

                int rawLines = 0;
                int moveCount = 0;
                int aWords = 0;
                int arcR = 0;
                int arcIjk = 0;
                int skipped = 0;

                using (StreamReader sr = new StreamReader(path))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        rawLines++;

                        ParsedLine p = ParseLineFast(line);
                        // HasAny is set by any letter followed by a number, so lines holding only
                        // N, F, S or M words pass here and are stopped further down.
                        if (!p.HasAny) continue;

                        // G words are applied in line order, so a later motion on the same line
                        // overrides an earlier one. Codes not listed below are ignored.
                        for (int i = 0; i < p.GCount; i++)
                        {
                            double code = p.GetG(i);

                            if (GEq(code, 0)) currentMotion = "G0";
                            else if (GEq(code, 1)) currentMotion = "G1";
                            else if (GEq(code, 2)) currentMotion = "G2";
                            else if (GEq(code, 3)) currentMotion = "G3";

                            else if (GEq(code, 17)) plane = "G17";
                            else if (GEq(code, 18)) plane = "G18";
                            else if (GEq(code, 19)) plane = "G19";

                            else if (GEq(code, 20)) unit = 25.4;
                            else if (GEq(code, 21)) unit = 1.0;

                            else if (GEq(code, 90)) absolute = true;
                            else if (GEq(code, 91)) absolute = false;

                            else if (GEq(code, 90.1)) ijkMode = "ABS";
                            else if (GEq(code, 91.1)) ijkMode = "INC";
                        }

                        // Coordinates that come before the first motion code are ignored entirely,
                        // and last is not moved by them.
                        if (currentMotion == null) continue;

                        // Lines without axis or arc words, such as a bare "G90" or "M3", change
                        // only modal state.
                        if (!p.HasX && !p.HasY && !p.HasZ && !p.HasA && !p.HasI && !p.HasJ && !p.HasK && !p.HasR)
                            continue;

                        if (p.HasA)
                        {
                            foundA = true;
                            aWords++;
                        }

                        // Missing axes keep their values from last; see TargetPoint.
                        MachinePoint target = TargetPoint(last, p, absolute, unit);
                        // A counts 0.001 per degree here, so a pure rotary move of one degree
                        // (0.001) is still far above the 1e-7 limit and is not treated as zero
                        // length.
                        bool same = RawDistance(last, target) <= 0.0000001;

                        List<MachinePoint> seg = null;

                        // Zero-length G0 and G1 moves add no segment, but last is still set to the
                        // target below.
                        if (currentMotion == "G0")
                        {
                            if (!same) seg = MakeLineRaw(last, target);
                        }
                        else if (currentMotion == "G1")
                        {
                            if (!same) seg = MakeLineRaw(last, target);
                        }
                        else if (currentMotion == "G2")
                        {
                            // An R arc needs distinct endpoints. If start equals end and the line
                            // also has I, J or K, the IJK branch draws it instead; with no IJK
                            // words nothing is drawn, counted or logged.
                            if (p.HasR && !same)
                            {
                                seg = MakeArcRRaw(last, target, p.R * unit, true, plane);
                                if (seg != null && seg.Count >= 2) arcR++;
                                else
                                {
                                    skipped++;
                                    log.Add("Skipped G2 R line " + rawLines);
                                }
                            }
                            else if (p.HasI || p.HasJ || p.HasK)
                            {
                                string usedMode;
                                // Passing `same` as fullCircle makes an IJK arc whose end equals
                                // its start a full 360-degree circle.
                                seg = MakeArcIJKRaw(last, target, p, true, plane, unit, ijkMode, same, out usedMode);
                                if (seg != null && seg.Count >= 2) arcIjk++;
                                else
                                {
                                    skipped++;
                                    log.Add("Skipped G2 IJK line " + rawLines);
                                }
                            }
                        }
                        else if (currentMotion == "G3")
                        {
                            if (p.HasR && !same)
                            {
                                seg = MakeArcRRaw(last, target, p.R * unit, false, plane);
                                if (seg != null && seg.Count >= 2) arcR++;
                                else
                                {
                                    skipped++;
                                    log.Add("Skipped G3 R line " + rawLines);
                                }
                            }
                            else if (p.HasI || p.HasJ || p.HasK)
                            {
                                string usedMode;
                                seg = MakeArcIJKRaw(last, target, p, false, plane, unit, ijkMode, same, out usedMode);
                                if (seg != null && seg.Count >= 2) arcIjk++;
                                else
                                {
                                    skipped++;
                                    log.Add("Skipped G3 IJK line " + rawLines);
                                }
                            }
                        }

                        // When a move yields no segment, last still advances at the end of the
                        // loop. The next segment that is appended then starts at the new position,
                        // so the chain's polyline links the gap with a straight span.
                        if (seg != null && seg.Count >= 2)
                        {
                            // A motion change closes the current chain. The new chain's first
                            // point is last, the end of the previous chain, so neighbouring chains
                            // share an endpoint.
                            if (currentChainMotion != currentMotion)
                            {
                                // On the first move currentChainMotion is null, and FinishRawPack
                                // ignores it.
                                FinishRawPack(currentChainMotion, rawCurrent, packs);
                                rawCurrent = new List<MachinePoint>(cap);
                                currentChainMotion = currentMotion;
                            }

                            AppendRaw(rawCurrent, seg);
                            moveCount++;
                        }

                        last = target;
                    }
                }

                // Flushes the chain still open at the end of the file.
                FinishRawPack(currentChainMotion, rawCurrent, packs);

                List<MachinePoint> allRaw = new List<MachinePoint>(cap);

                for (int i = 0; i < packs.Count; i++)
                {
                    ChainPack pack = packs[i];
                    // Each chain is mapped on its own, producing one polyline per chain for the
                    // per-motion outputs.
                    Point3d[] mapped = MapRawParallel(pack.Points, foundA);

                    PolylineCurve curve = new PolylineCurve(mapped);

                    if (pack.Motion == "G0") g0.Add(curve);
                    else if (pack.Motion == "G1") g1.Add(curve);
                    else if (pack.Motion == "G2") g2.Add(curve);
                    else if (pack.Motion == "G3") g3.Add(curve);

                    toolPath.Add(curve);
                    all.Add(curve);

                    // Shared endpoints between chains are dropped here because each point is
                    // compared with the last one added, so the joined path has each join point
                    // once.
                    for (int j = 0; j < pack.Points.Count; j++)
                        AddRawNoDuplicate(allRaw, pack.Points[j]);

                    // Unlike allRaw, pts takes each chain's mapped array as it is, so a point
                    // shared by two chains appears twice.
                    for (int j = 0; j < mapped.Length; j++)
                        pts.Add(mapped[j]);
                }

                // Every chain holds at least two distinct points, so this holds whenever any chain
                // exists. All and ToolPath then each hold the same single curve object instead of
                // the per-chain curves.
                if (allRaw.Count >= 2)
                {
                    Point3d[] mappedAll = MapRawParallel(allRaw, foundA);
                    all.Clear();
                    all.Add(new PolylineCurve(mappedAll));
                    toolPath.Clear();
                    toolPath.Add(all[0]);
                }

                log.Add("Done");
                log.Add("Mode: exact quality / no simplify");
                log.Add("Fast parser: enabled");
                log.Add("Parallel A mapping: enabled");
                log.Add("4Axis A detected: " + foundA);
                log.Add("A words: " + aWords);
                log.Add("Raw lines: " + rawLines);
                log.Add("Moves: " + moveCount);
                log.Add("Chains: " + packs.Count);
                log.Add("All curves: " + all.Count);
                log.Add("G0 chains: " + g0.Count);
                log.Add("G1 chains: " + g1.Count);
                log.Add("G2 chains: " + g2.Count);
                log.Add("G3 chains: " + g3.Count);
                log.Add("ToolPath curves: " + toolPath.Count);
                log.Add("Exact points: " + pts.Count);
                log.Add("R arcs: " + arcR);
                log.Add("IJK arcs: " + arcIjk);
                log.Add("Plane: " + plane);
                // Units are reported from the last G20 or G21 seen; the scale factor is either
                // 25.4 or 1.0.
                log.Add("Unit: " + (Math.Abs(unit - 25.4) < 0.0001 ? "inch" : "mm"));
                log.Add("IJK mode: " + ijkMode);
                log.Add("Skipped: " + skipped);
            }
            catch (Exception ex)
            {
                log.Add("Error");
                log.Add(ex.Message);
            }
        }

        /// <summary>
        /// Assumes about one point per 36 bytes of file, clamped between 4096 and 1,000,000. For
        /// example, a 360,000-byte file gives 10,000, while a 10,000-byte file gives 277, which is
        /// raised to 4096.
        /// </summary>
        private static int EstimateCapacity(long fileSize)
        {
            int cap = (int)(fileSize / 36);
            if (cap < 4096) cap = 4096;
            if (cap > 1000000) cap = 1000000;
            return cap;
        }

        /// <summary>
        /// Scans one line character by character without splitting strings. A ';' ends the line,
        /// and text inside parentheses is skipped, with the first ')' closing it. Letters are
        /// case-insensitive, whitespace may sit between a letter and its number, and a repeated
        /// word keeps its last value.
        /// </summary>
        private static ParsedLine ParseLineFast(string s)
        {
            ParsedLine p = new ParsedLine();

            if (string.IsNullOrEmpty(s)) return p;

            int n = s.Length;
            bool inParen = false;
            int i = 0;

            while (i < n)
            {
                char ch = s[i];

                if (ch == ';') break;

                if (ch == '(')
                {
                    inParen = true;
                    i++;
                    continue;
                }

                if (ch == ')')
                {
                    inParen = false;
                    i++;
                    continue;
                }

                if (inParen)
                {
                    i++;
                    continue;
                }

                char letter = char.ToUpperInvariant(ch);

                // Digits, spaces and symbols outside a word are skipped one character at a time.
                if (letter < 'A' || letter > 'Z')
                {
                    i++;
                    continue;
                }

                i++;

                while (i < n && char.IsWhiteSpace(s[i])) i++;

                double value;
                // If no number follows, the letter is dropped and scanning resumes where
                // ReadNumber stopped.
                if (!ReadNumber(s, ref i, out value)) continue;

                p.HasAny = true;

                if (letter == 'G') p.AddG(value);
                else if (letter == 'X') { p.HasX = true; p.X = value; }
                else if (letter == 'Y') { p.HasY = true; p.Y = value; }
                else if (letter == 'Z') { p.HasZ = true; p.Z = value; }
                else if (letter == 'A') { p.HasA = true; p.A = value; }
                else if (letter == 'I') { p.HasI = true; p.I = value; }
                else if (letter == 'J') { p.HasJ = true; p.J = value; }
                else if (letter == 'K') { p.HasK = true; p.K = value; }
                else if (letter == 'R') { p.HasR = true; p.R = value; }
            }

            return p;
        }

        /// <summary>
        /// Parses an optional sign, digits, an optional fraction and an optional exponent, without
        /// using culture settings. For example, "-1.25" gives sign -1, intPart 1, frac 25 and
        /// divisor 100, so -1.25; ".5" gives 0.5. It returns false when no digit is found on either
        /// side of the point, as in "-" or ".".
        /// </summary>
        private static bool ReadNumber(string s, ref int i, out double value)
        {
            value = 0.0;

            int n = s.Length;
            int sign = 1;

            if (i < n && s[i] == '+') i++;
            else if (i < n && s[i] == '-')
            {
                sign = -1;
                i++;
            }

            bool any = false;
            double intPart = 0.0;
            double frac = 0.0;
            double divisor = 1.0;

            while (i < n && s[i] >= '0' && s[i] <= '9')
            {
                any = true;
                intPart = intPart * 10.0 + (s[i] - '0');
                i++;
            }

            if (i < n && s[i] == '.')
            {
                i++;

                while (i < n && s[i] >= '0' && s[i] <= '9')
                {
                    any = true;
                    frac = frac * 10.0 + (s[i] - '0');
                    divisor *= 10.0;
                    i++;
                }
            }

            if (!any) return false;

            value = sign * (intPart + frac / divisor);

            // An 'E' with no digits after it is consumed but leaves the value unchanged.
            if (i < n && (s[i] == 'E' || s[i] == 'e'))
            {
                i++;

                int expSign = 1;
                if (i < n && s[i] == '+') i++;
                else if (i < n && s[i] == '-')
                {
                    expSign = -1;
                    i++;
                }

                int exp = 0;
                bool expAny = false;

                while (i < n && s[i] >= '0' && s[i] <= '9')
                {
                    expAny = true;
                    exp = exp * 10 + (s[i] - '0');
                    i++;
                }

                if (expAny)
                    value = value * Math.Pow(10.0, expSign * exp);
            }

            return true;
        }

        /// <summary>
        /// The 0.0001 tolerance absorbs parse rounding while still keeping 90.1 and 91.1 apart from
        /// 90 and 91, which differ by 0.1.
        /// </summary>
        private static bool GEq(double a, double b)
        {
            return Math.Abs(a - b) < 0.0001;
        }

        /// <summary>
        /// Starts from last, so axes missing from the line stay modal. X, Y and Z are scaled by the
        /// unit factor, while A is not. For example, in G91 with G20, X1 from X=10 gives 10 +
        /// 1×25.4 = 35.4.
        /// </summary>
        private static MachinePoint TargetPoint(MachinePoint last, ParsedLine p, bool absolute, double unit)
        {
            MachinePoint t = last;

            if (absolute)
            {
                if (p.HasX) t.X = p.X * unit;
                if (p.HasY) t.Y = p.Y * unit;
                if (p.HasZ) t.Z = p.Z * unit;
                if (p.HasA) t.A = p.A;
            }
            else
            {
                if (p.HasX) t.X = last.X + p.X * unit;
                if (p.HasY) t.Y = last.Y + p.Y * unit;
                if (p.HasZ) t.Z = last.Z + p.Z * unit;
                if (p.HasA) t.A = last.A + p.A;
            }

            return t;
        }

        /// <summary>
        /// Distance in which A is weighted 0.001 per degree. It is used both for the zero-move test
        /// and for dropping consecutive duplicates.
        /// </summary>
        private static double RawDistance(MachinePoint a, MachinePoint b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double dz = b.Z - a.Z;
            double da = (b.A - a.A) * 0.001;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz + da * da);
        }

        /// <summary>
        /// Without A this is a plain copy. With A, (Y, Z) is rotated about the X axis by A degrees;
        /// for example, A=90 maps (x, 10, 0) to (x, 0, 10). The % operator keeps the sign, so -450
        /// becomes -90.
        /// </summary>
        private static Point3d MapPoint(MachinePoint p, bool useA)
        {
            if (!useA) return new Point3d(p.X, p.Y, p.Z);

            double rad = (p.A % 360.0) * Math.PI / 180.0;
            double ca = Math.Cos(rad);
            double sa = Math.Sin(rad);

            double y2 = p.Y * ca - p.Z * sa;
            double z2 = p.Y * sa + p.Z * ca;

            return new Point3d(p.X, y2, z2);
        }

        private static Point3d[] MapRawParallel(List<MachinePoint> raw, bool useA)
        {
            Point3d[] result = new Point3d[raw.Count];

            // Above 12,000 points the work is spread with Parallel.For. Each index writes only its
            // own slot, so the result matches the serial loop.
            if (raw.Count > 12000)
            {
                Parallel.For(0, raw.Count, delegate(int i)
                {
                    result[i] = MapPoint(raw[i], useA);
                });
            }
            else
            {
                for (int i = 0; i < raw.Count; i++)
                    result[i] = MapPoint(raw[i], useA);
            }

            return result;
        }

        private static List<MachinePoint> MakeLineRaw(MachinePoint start, MachinePoint end)
        {
            // A move that turns the rotary axis wraps around it: a point every 1.5 degrees of the turn, as arcs take.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(end.A - start.A) / 1.5));
            // For example, A going from 0 to 10 gives n = ceil(6.67) = 7, so 8 points. With no A
            // change, n is 1 and only start and end are emitted.
            List<MachinePoint> seg = new List<MachinePoint>(n + 1);
            seg.Add(start);
            for (int i = 1; i < n; i++)
            {
                double t = (double)i / n;
                seg.Add(new MachinePoint(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, start.Z + (end.Z - start.Z) * t, start.A + (end.A - start.A) * t));
            }
            seg.Add(end);
            return seg;
        }

        private static void AppendRaw(List<MachinePoint> target, List<MachinePoint> source)
        {
            if (source == null || source.Count == 0) return;

            for (int i = 0; i < source.Count; i++)
                AddRawNoDuplicate(target, source[i]);
        }

        /// <summary>
        /// Compares only with the last stored point, so a repeat that is not consecutive is kept.
        /// </summary>
        private static void AddRawNoDuplicate(List<MachinePoint> target, MachinePoint p)
        {
            if (target.Count == 0)
            {
                target.Add(p);
                return;
            }

            if (RawDistance(target[target.Count - 1], p) > 0.0000001)
                target.Add(p);
        }

        /// <summary>
        /// Takes the list itself rather than a copy; the caller allocates a fresh list afterwards,
        /// so a stored pack is not changed later.
        /// </summary>
        private static void FinishRawPack(string motion, List<MachinePoint> points, List<ChainPack> packs)
        {
            if (string.IsNullOrEmpty(motion)) return;
            if (points == null || points.Count < 2) return;
            packs.Add(new ChainPack(motion, points));
        }

        /// <summary>
        /// Returns indexes into X, Y, Z as {horizontal, vertical, normal}: G18 uses X and Z with
        /// normal Y, and G19 uses Y and Z with normal X. Any other value falls back to the G17 XY
        /// plane.
        /// </summary>
        private static int[] Axes(string plane)
        {
            if (plane == "G18") return new int[] { 0, 2, 1 };
            if (plane == "G19") return new int[] { 1, 2, 0 };
            return new int[] { 0, 1, 2 };
        }

        private static double[] Arr(MachinePoint p)
        {
            return new double[] { p.X, p.Y, p.Z };
        }

        private static MachinePoint FromArr(double[] a, double axisA)
        {
            return new MachinePoint(a[0], a[1], a[2], axisA);
        }

        /// <summary>
        /// Moves the end angle by whole turns until it lies strictly on the requested side.
        /// Clockwise sweeps fall in [-2π, 0) and counter-clockwise sweeps in (0, 2π], so equal
        /// angles give a full turn. For example, going from 0 to π/2 clockwise gives -3π/2.
        /// </summary>
        private static double SweepAngle(double a0, double a1, bool clockwise)
        {
            if (clockwise)
                while (a1 >= a0) a1 -= Math.PI * 2.0;
            else
                while (a1 <= a0) a1 += Math.PI * 2.0;

            return a1 - a0;
        }

        /// <summary>
        /// Uses one segment per 1.5 degrees (π/120) or per 0.35 units of arc length, whichever
        /// needs more, with at least 32 and at most 3000. For example, radius 10 and sweep π/2 give
        /// 60 by angle and 45 by length, so 60 segments and 61 points.
        /// </summary>
        private static int SegmentCount(double radius, double sweep)
        {
            double arcLen = Math.Abs(radius * sweep);
            int bySweep = (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 120.0));
            int byLen = (int)Math.Ceiling(arcLen / 0.35);
            int n = Math.Max(32, Math.Max(bySweep, byLen));
            if (n > 3000) n = 3000;
            return n;
        }

        /// <summary>
        /// Works in the plane's two axes and interpolates the normal axis and A linearly, so a move
        /// along the normal gives a helix. A partial arc is sampled at the average of the start and
        /// end radii, so a slightly inconsistent centre spreads the error over both ends. The
        /// function returns n+1 points, or null when a radius is zero.
        /// </summary>
        private static List<MachinePoint> MakeArcRaw(MachinePoint start, MachinePoint end, MachinePoint center, bool clockwise, string plane, bool fullCircle)
        {
            int[] ax = Axes(plane);
            int h = ax[0];
            int v = ax[1];
            int o = ax[2];

            double[] s = Arr(start);
            double[] e = Arr(end);
            double[] c = Arr(center);

            double dx0 = s[h] - c[h];
            double dy0 = s[v] - c[v];
            double dx1 = e[h] - c[h];
            double dy1 = e[v] - c[v];

            double radius = Math.Sqrt(dx0 * dx0 + dy0 * dy0);
            // A centre on the start point gives no arc; the caller logs this line as skipped.
            if (radius <= 0.0000001) return null;

            double endRadius = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double startAngle = Math.Atan2(dy0, dx0);

            double sweep;
            double arcRadius;

            if (fullCircle)
            {
                sweep = clockwise ? -Math.PI * 2.0 : Math.PI * 2.0;
                arcRadius = radius;
            }
            else
            {
                if (endRadius <= 0.0000001) return null;
                double endAngle = Math.Atan2(dy1, dx1);
                sweep = SweepAngle(startAngle, endAngle, clockwise);
                arcRadius = (radius + endRadius) * 0.5;
            }

            int n = SegmentCount(arcRadius, sweep);
            List<MachinePoint> seg = new List<MachinePoint>(n + 1);

            for (int i = 0; i <= n; i++)
            {
                double t = i / (double)n;
                double ang = startAngle + sweep * t;

                double[] p = new double[3];
                p[h] = c[h] + Math.Cos(ang) * arcRadius;
                p[v] = c[v] + Math.Sin(ang) * arcRadius;
                p[o] = s[o] + (e[o] - s[o]) * t;

                double aLin = start.A + (end.A - start.A) * t;
                seg.Add(FromArr(p, aLin));
            }

            return seg;
        }

        /// <summary>
        /// I, J and K are offsets from the start. Only the two words of the active plane are used,
        /// and a missing word leaves that centre coordinate at the start's value.
        /// </summary>
        private static MachinePoint CenterIJKIncremental(MachinePoint start, ParsedLine p, string plane, double unit)
        {
            double[] s = Arr(start);
            double[] c = new double[] { s[0], s[1], s[2] };

            if (plane == "G17")
            {
                if (p.HasI) c[0] = s[0] + p.I * unit;
                if (p.HasJ) c[1] = s[1] + p.J * unit;
            }
            else if (plane == "G18")
            {
                if (p.HasI) c[0] = s[0] + p.I * unit;
                if (p.HasK) c[2] = s[2] + p.K * unit;
            }
            else if (plane == "G19")
            {
                if (p.HasJ) c[1] = s[1] + p.J * unit;
                if (p.HasK) c[2] = s[2] + p.K * unit;
            }

            return FromArr(c, start.A);
        }

        /// <summary>
        /// I, J and K are taken as absolute coordinates scaled by the unit. A missing word again
        /// keeps the start's coordinate.
        /// </summary>
        private static MachinePoint CenterIJKAbsolute(MachinePoint start, ParsedLine p, string plane, double unit)
        {
            double[] s = Arr(start);
            double[] c = new double[] { s[0], s[1], s[2] };

            if (plane == "G17")
            {
                if (p.HasI) c[0] = p.I * unit;
                if (p.HasJ) c[1] = p.J * unit;
            }
            else if (plane == "G18")
            {
                if (p.HasI) c[0] = p.I * unit;
                if (p.HasK) c[2] = p.K * unit;
            }
            else if (plane == "G19")
            {
                if (p.HasJ) c[1] = p.J * unit;
                if (p.HasK) c[2] = p.K * unit;
            }

            return FromArr(c, start.A);
        }

        /// <summary>
        /// For a consistent centre, the start and end lie at the same distance from it, so this
        /// value is zero.
        /// </summary>
        private static double RadiusError(MachinePoint start, MachinePoint end, MachinePoint center, string plane)
        {
            int[] ax = Axes(plane);
            int h = ax[0];
            int v = ax[1];

            double[] s = Arr(start);
            double[] e = Arr(end);
            double[] c = Arr(center);

            double r0 = Math.Sqrt(Math.Pow(s[h] - c[h], 2.0) + Math.Pow(s[v] - c[v], 2.0));
            double r1 = Math.Sqrt(Math.Pow(e[h] - c[h], 2.0) + Math.Pow(e[v] - c[v], 2.0));

            return Math.Abs(r0 - r1);
        }

        /// <summary>
        /// A G90.1 or G91.1 seen earlier stays in force for the rest of the file. In AUTO mode the
        /// centre with the smaller radius error wins, and ties go to incremental. For example,
        /// start (10,0), end (30,0) and I10 give an incremental centre (20,0) with error 0, and an
        /// absolute centre (10,0) with error 20, so incremental is chosen.
        /// </summary>
        private static MachinePoint ChooseIJKCenter(MachinePoint start, MachinePoint end, ParsedLine p, string plane, double unit, string mode, out string usedMode)
        {
            MachinePoint inc = CenterIJKIncremental(start, p, plane, unit);
            MachinePoint abs = CenterIJKAbsolute(start, p, plane, unit);

            if (mode == "ABS")
            {
                usedMode = "absolute";
                return abs;
            }

            if (mode == "INC")
            {
                usedMode = "incremental";
                return inc;
            }

            double errInc = RadiusError(start, end, inc, plane);
            double errAbs = RadiusError(start, end, abs, plane);

            if (errInc <= errAbs)
            {
                usedMode = "incremental-auto";
                return inc;
            }

            usedMode = "absolute-auto";
            return abs;
        }

        private static List<MachinePoint> MakeArcIJKRaw(MachinePoint start, MachinePoint end, ParsedLine p, bool clockwise, string plane, double unit, string ijkMode, bool fullCircle, out string usedMode)
        {
            MachinePoint center = ChooseIJKCenter(start, end, p, plane, unit, ijkMode, out usedMode);
            return MakeArcRaw(start, end, center, clockwise, plane, fullCircle);
        }

        /// <summary>
        /// Finds the centre from the chord: the midpoint plus or minus hh along the chord's normal,
        /// where hh = sqrt(r² - (d/2)²). A positive R takes the candidate with a sweep of at most
        /// π, a negative R one of at least π. If neither fits, the first candidate is kept. For
        /// example, from (0,0) to (6,0) with R5 clockwise, d=6 and hh=4; centre (3,4) sweeps about
        /// 286 degrees, so (3,-4), with about 74 degrees, is chosen.
        /// </summary>
        private static List<MachinePoint> MakeArcRRaw(MachinePoint start, MachinePoint end, double rValue, bool clockwise, string plane)
        {
            int[] ax = Axes(plane);
            int h = ax[0];
            int v = ax[1];

            double[] s = Arr(start);
            double[] e = Arr(end);

            double x0 = s[h];
            double y0 = s[v];
            double x1 = e[h];
            double y1 = e[v];

            double dx = x1 - x0;
            double dy = y1 - y0;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d <= 0.0000001) return null;

            // A radius shorter than half the chord cannot reach both ends, so it is raised to a
            // half-chord semicircle whose centre is the midpoint.
            double r = Math.Abs(rValue);
            if (r < d * 0.5) r = d * 0.5;

            double mx = (x0 + x1) * 0.5;
            double my = (y0 + y1) * 0.5;
            double h2 = r * r - (d * 0.5) * (d * 0.5);
            if (h2 < 0) h2 = 0;

            double hh = Math.Sqrt(h2);
            double ux = -dy / d;
            double uy = dx / d;

            double[,] cands = new double[2, 2];
            cands[0, 0] = mx + ux * hh;
            cands[0, 1] = my + uy * hh;

            cands[1, 0] = mx - ux * hh;
            cands[1, 1] = my - uy * hh;

            double cx = cands[0, 0];
            double cy = cands[0, 1];

            for (int i = 0; i < 2; i++)
            {
                double ccx = cands[i, 0];
                double ccy = cands[i, 1];

                double a0 = Math.Atan2(y0 - ccy, x0 - ccx);
                double a1 = Math.Atan2(y1 - ccy, x1 - ccx);
                double sweep = Math.Abs(SweepAngle(a0, a1, clockwise));

                bool good = rValue >= 0 ? sweep <= Math.PI + 0.000001 : sweep >= Math.PI - 0.000001;

                if (good)
                {
                    cx = ccx;
                    cy = ccy;
                    break;
                }
            }

            // The normal-axis coordinate of the centre is taken from the start; MakeArcRaw
            // interpolates that axis itself.
            double[] c = new double[] { s[0], s[1], s[2] };
            c[h] = cx;
            c[v] = cy;

            MachinePoint center = FromArr(c, start.A);
            return MakeArcRaw(start, end, center, clockwise, plane, false);
        }

        protected override Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks the link from existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9129B6A5-5F49-4F71-9DFD-A4E5E736A120");
    }
}
