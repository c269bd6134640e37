// Stand-in for Rhino's Rhino.Geometry.Interval: a parameter range.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Length => T1 - T0;
        public double Min => System.Math.Min(T0, T1);
        public double Max => System.Math.Max(T0, T1);

        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);

        public double NormalizedParameterAt(double t) => Length == 0 ? 0 : (t - T0) / (T1 - T0);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} To {1}", T0, T1);
    }
}
