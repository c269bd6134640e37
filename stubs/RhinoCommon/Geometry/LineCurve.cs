// Stand-in for Rhino's Rhino.Geometry.LineCurve: a line with a domain ([0, length] by default).
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class LineCurve : Curve
    {
        private Line line;
        private Interval domain;

        public LineCurve(Point3d from, Point3d to)
        {
            line = new Line(from, to);
            domain = new Interval(0, line.Length);
        }

        public LineCurve(Line line) : this(line.From, line.To)
        {
        }

        /// <summary>
        /// Only reads the line here, whereas Rhino's LineCurve.Line can also be set.
        /// </summary>
        public Line Line => line;

        public override Interval Domain
        {
            get => domain;
            set
            {
                domain = value;
                Changed();
            }
        }

        public override Point3d PointAt(double t) => line.PointAt(domain.NormalizedParameterAt(t));

        internal override IEnumerable<double> SampleParameters() => new[] { domain.T0, domain.T1 };

        public override Vector3d CurvatureAt(double t) => Vector3d.Zero;

        public override Curve DuplicateCurve() => new LineCurve(line.From, line.To) { domain = domain };

        public override bool Transform(Transform xform)
        {
            line = new Line(xform * line.From, xform * line.To);
            Changed();
            return true;
        }

        public override bool Reverse()
        {
            line = new Line(line.To, line.From);
            domain = new Interval(-domain.T1, -domain.T0);
            Changed();
            return true;
        }

        internal override bool Morph(SpaceMorph morph)
        {
            if (!morph.PreserveStructure)
                return false;
            line = new Line(morph.MorphPoint(line.From), morph.MorphPoint(line.To));
            Changed();
            return true;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(new[] { line.From, line.To });
            return true;
        }

        public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromPolyline(new List<Point3d> { line.From, line.To }, new List<double> { domain.T0, domain.T1 });

        internal override Curve TrimCore(double t0, double t1) => new LineCurve(PointAt(t0), PointAt(t1)) { domain = new Interval(t0, t1) };

        public override string ToString() => "Line Curve (" + line.From + " to " + line.To + ")";
    }
}
