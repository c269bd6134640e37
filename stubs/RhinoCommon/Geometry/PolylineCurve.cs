// Stand-in for Rhino's Rhino.Geometry.PolylineCurve: vertices with a parameter each (0, 1, 2, ... by default).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public class PolylineCurve : Curve
    {
        private List<Point3d> points;
        private List<double> parameters;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            this.points = points.ToList();
            parameters = Enumerable.Range(0, this.points.Count).Select(i => (double)i).ToList();
        }

        private PolylineCurve(List<Point3d> points, List<double> parameters)
        {
            this.points = points;
            this.parameters = parameters;
        }

        public override Interval Domain
        {
            get => new Interval(parameters[0], parameters[parameters.Count - 1]);
            set
            {
                Interval d = Domain;
                parameters = parameters.Select(t => value.ParameterAt(d.NormalizedParameterAt(t))).ToList();
                Changed();
            }
        }

        public override Point3d PointAt(double t)
        {
            if (points.Count == 1)
                return points[0];
            int i = parameters.BinarySearch(t);
            if (i >= 0)
                return points[i];
            i = Math.Max(1, Math.Min(~i, points.Count - 1));
            double f = (t - parameters[i - 1]) / (parameters[i] - parameters[i - 1]);
            return points[i - 1] + (points[i] - points[i - 1]) * f;
        }

        internal override IEnumerable<double> SampleParameters() => parameters;

        public override Vector3d CurvatureAt(double t) => Vector3d.Zero;

        internal override Interval SmoothSpanAt(double t)
        {
            int i = parameters.FindLastIndex(p => p <= t);
            i = Math.Max(0, Math.Min(parameters.Count - 2, i));
            return new Interval(parameters[i], parameters[i + 1]);
        }

        public override Curve DuplicateCurve() => new PolylineCurve(points.ToList(), parameters.ToList());

        public override bool Transform(Transform xform)
        {
            points = points.Select(p => xform * p).ToList();
            Changed();
            return true;
        }

        public override bool Reverse()
        {
            points.Reverse();
            parameters = parameters.Select(t => -t).Reverse().ToList();
            Changed();
            return true;
        }

        internal override bool Morph(SpaceMorph morph)
        {
            if (!morph.PreserveStructure)
            {
                // Each segment in sixteen.
                var pts = new List<Point3d>();
                var par = new List<double>();
                for (int i = 0; i + 1 < points.Count; i++)
                    for (int k = 0; k < 16; k++)
                    {
                        pts.Add(points[i] + (points[i + 1] - points[i]) * (k / 16.0));
                        par.Add(parameters[i] + (parameters[i + 1] - parameters[i]) * (k / 16.0));
                    }
                pts.Add(points[points.Count - 1]);
                par.Add(parameters[parameters.Count - 1]);
                points = pts;
                parameters = par;
            }
            points = points.Select(morph.MorphPoint).ToList();
            Changed();
            return true;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(points);
            return true;
        }

        public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromPolyline(points, parameters);

        internal override Curve TrimCore(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) };
            var par = new List<double> { t0 };
            for (int i = 0; i < points.Count; i++)
            {
                if (parameters[i] > t0 && parameters[i] < t1)
                {
                    pts.Add(points[i]);
                    par.Add(parameters[i]);
                }
            }
            pts.Add(PointAt(t1));
            par.Add(t1);
            return new PolylineCurve(pts, par);
        }

        internal override bool MoveEnd(Point3d point)
        {
            if (points.Count < 4)
                return false;
            points[points.Count - 1] = point;
            return true;
        }

        internal override bool ChangeSeam(double t)
        {
            Interval d = Domain;
            var head = (PolylineCurve)TrimCore(t, d.T1);
            var tail = (PolylineCurve)TrimCore(d.T0, t);
            points = head.points.Concat(tail.points.Skip(1)).ToList();
            parameters = head.parameters.Concat(tail.parameters.Skip(1).Select(p => p + d.Length)).ToList();
            return true;
        }

        public override Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            var kept = new List<Point3d> { points[0] };
            for (int i = 1; i < points.Count - 1; i++)
            {
                Vector3d a = points[i] - kept[kept.Count - 1], b = points[i + 1] - points[i];
                if (a.Length <= distanceTolerance)
                    continue;
                double angle = Vector3d.VectorAngle(a, b);
                if (b.Length > distanceTolerance && angle > angleToleranceRadians)
                    kept.Add(points[i]);
            }
            kept.Add(points[points.Count - 1]);
            if (IsClosed && kept.Count > 3)
            {
                Vector3d a = kept[0] - kept[kept.Count - 2], b = kept[1] - kept[0];
                if (Vector3d.VectorAngle(a, b) <= angleToleranceRadians)
                {
                    kept.RemoveAt(0);
                    kept[kept.Count - 1] = kept[0];
                }
            }
            return kept.Count < points.Count ? new PolylineCurve(kept) : null;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Polyline Curve ({0} points, length {1:0.###}, {2} to {3})",
                points.Count, GetLength(), PointAtStart, PointAtEnd);
        }
    }
}
