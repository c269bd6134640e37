// Stand-in for Rhino's Rhino.RhinoMath: the constants and helpers src/ reads.
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }
}
