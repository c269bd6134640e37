// Stand-in for Rhino's Rhino.Geometry.PolyCurve: segments end to end, their domains consecutive.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class PolyCurve : Curve
    {
        private List<Curve> segments = new List<Curve>();

        public PolyCurve()
        {
        }

        // A copy of the curve joins the end; its domain follows on from the last one.
        public bool Append(Curve curve)
        {
            if (curve == null)
                return false;
            Curve c = curve.DuplicateCurve();
            // The appended copy is not moved to meet the current end, and a closed polycurve or a
            // closed new segment is not refused; Rhino's PolyCurve.Append matches the new start to
            // the end and fails in those closed cases.
            double start = segments.Count == 0 ? c.Domain.T0 : Domain.T1;
            c.Domain = new Interval(start, start + c.Domain.Length);
            segments.Add(c);
            Changed();
            return true;
        }

        public override Interval Domain
        {
            // With no segments this getter throws ArgumentOutOfRangeException from the list index;
            // Rhino returns an interval for an empty polycurve instead of throwing.
            get => new Interval(segments[0].Domain.T0, segments[segments.Count - 1].Domain.T1);
            set
            {
                Interval d = Domain;
                foreach (Curve s in segments)
                {
                    Interval sd = s.Domain;
                    s.Domain = new Interval(value.ParameterAt(d.NormalizedParameterAt(sd.T0)), value.ParameterAt(d.NormalizedParameterAt(sd.T1)));
                }
                Changed();
            }
        }

        internal IEnumerable<Curve> Segments() => segments;

        private Curve SegmentAt(double t) => segments.FirstOrDefault(s => t < s.Domain.T1) ?? segments[segments.Count - 1];

        public override Point3d PointAt(double t) => SegmentAt(t).PointAt(t);

        internal override Interval SmoothSpanAt(double t) => SegmentAt(t).SmoothSpanAt(t);

        internal override IEnumerable<double> SampleParameters() =>
            segments.SelectMany((s, i) => s.SampleParameters().Skip(i == 0 ? 0 : 1));

        public override Curve DuplicateCurve()
        {
            var copy = new PolyCurve();
            copy.segments = segments.Select(s => s.DuplicateCurve()).ToList();
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            bool ok = segments.All(s => s.Transform(xform));
            Changed();
            return ok;
        }

        public override bool Reverse()
        {
            segments.Reverse();
            foreach (Curve s in segments)
                s.Reverse();
            Changed();
            return true;
        }

        internal override bool Morph(SpaceMorph morph)
        {
            bool ok = segments.All(s => s.Morph(morph));
            Changed();
            return ok;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline();
            foreach (Curve s in segments)
            {
                if (!s.TryGetPolyline(out Polyline part))
                {
                    polyline = null;
                    return false;
                }
                polyline.AddRange(polyline.Count == 0 ? part : part.Skip(1));
            }
            return true;
        }

        internal override bool MoveEnd(Point3d point) => segments[segments.Count - 1].MoveEnd(point);

        internal override Curve TrimCore(double t0, double t1)
        {
            var piece = new PolyCurve();
            foreach (Curve s in segments)
            {
                Interval d = s.Domain;
                if (d.T1 <= t0 || d.T0 >= t1)
                    continue;
                Curve part = s.Trim(System.Math.Max(t0, d.T0), System.Math.Min(t1, d.T1));
                if (part != null)
                    piece.segments.Add(part);
            }
            return piece.segments.Count == 1 ? piece.segments[0] : piece;
        }

        internal override bool ChangeSeam(double t)
        {
            Interval d = Domain;
            Curve head = TrimCore(t, d.T1), tail = TrimCore(d.T0, t);
            tail.Domain = new Interval(d.T1, t + d.Length);
            segments = Parts(head).Concat(Parts(tail)).ToList();
            return true;
        }

        private static IEnumerable<Curve> Parts(Curve c) => c is PolyCurve p ? p.segments : new List<Curve> { c };

        public override Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            return TryGetPolyline(out Polyline polyline)
                ? new PolylineCurve(polyline).Simplify(options, distanceTolerance, angleToleranceRadians) ?? new PolylineCurve(polyline)
                : null;
        }

        public override string ToString() => "Polycurve (" + segments.Count + " segments, length " + GetLength().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
