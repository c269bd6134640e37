// Stand-in for Rhino's Rhino.Geometry.ArcCurve: a circle or an arc of one, with a domain ([0, length] by default).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class ArcCurve : Curve
    {
        private Circle circle;
        private double angle0, angle1;
        private Interval domain;

        public ArcCurve(Circle circle) : this(circle, 0, 2 * Math.PI)
        {
        }

        public ArcCurve(Arc arc) : this(new Circle(arc.Plane, arc.Radius), arc.AngleDomain.T0, arc.AngleDomain.T1)
        {
        }

        private ArcCurve(Circle circle, double angle0, double angle1)
        {
            this.circle = circle;
            this.angle0 = angle0;
            this.angle1 = angle1;
            domain = new Interval(0, Math.Abs(circle.Radius) * (angle1 - angle0));
        }

        private bool IsCompleteCircle => Math.Abs(angle1 - angle0 - 2 * Math.PI) < 1e-12;

        public override Interval Domain
        {
            get => domain;
            set
            {
                domain = value;
                Changed();
            }
        }

        private double Angle(double t) => angle0 + domain.NormalizedParameterAt(t) * (angle1 - angle0);

        public override Point3d PointAt(double t) => circle.PointAt(Angle(t));

        internal override IEnumerable<double> SampleParameters()
        {
            // Chords within 1e-4 of the arc.
            double step = 2 * Math.Acos(Math.Max(-1, 1 - 1e-4 / Math.Abs(circle.Radius)));
            int n = Math.Max(8, Math.Min(4096, (int)Math.Ceiling((angle1 - angle0) / step)));
            return Enumerable.Range(0, n + 1).Select(i => domain.ParameterAt((double)i / n));
        }

        public override double GetLength() => Math.Abs(circle.Radius) * (angle1 - angle0);

        public override bool LengthParameter(double segmentLength, out double t)
        {
            double length = GetLength();
            t = domain.ParameterAt(segmentLength / length);
            return segmentLength >= -RhinoMath.ZeroTolerance && segmentLength <= length * (1 + 1e-9);
        }

        public override Curve DuplicateCurve() => new ArcCurve(circle, angle0, angle1) { domain = domain };

        // Rotations, moves, mirrors and uniform scales; an arc stays an arc under nothing else.
        public override bool Transform(Transform xform)
        {
            double scale = xform.SimilarityScale;
            if (scale == 0)
                return false;
            Plane plane = circle.Plane;
            plane.Transform(xform);
            circle = new Circle(plane, circle.Radius * scale);
            Changed();
            return true;
        }

        public override bool Reverse()
        {
            Plane p = circle.Plane;
            circle = new Circle(new Plane(p.Origin, p.XAxis, -p.YAxis), circle.Radius);
            double a0 = angle0;
            angle0 = -angle1;
            angle1 = -a0;
            domain = new Interval(-domain.T1, -domain.T0);
            Changed();
            return true;
        }

        public override bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = this.circle;
            return IsCompleteCircle;
        }

        public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromArc(circle, angle0, angle1, domain);

        internal override Curve TrimCore(double t0, double t1) => new ArcCurve(circle, Angle(t0), Angle(t1)) { domain = new Interval(t0, t1) };

        internal override bool ChangeSeam(double t)
        {
            double shift = Angle(t) - angle0;
            angle0 += shift;
            angle1 += shift;
            domain = new Interval(t, t + domain.Length);
            return true;
        }

        public override string ToString() => (IsCompleteCircle ? "Circle" : "Arc") + " Curve (radius " + circle.Radius + " about " + circle.Center + ")";
    }
}
