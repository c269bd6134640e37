// Stand-in for Rhino's curve option enums, with the members src/ names.
using System;

namespace Rhino.Geometry
{
    public enum CurveOrientation
    {
        Undefined = 0,
        Clockwise = -1,
        CounterClockwise = 1
    }

    [Flags]
    public enum CurveSimplifyOptions
    {
        None = 0,
        /// <summary>
        /// Rhino also names the six flags that All combines; here only All.
        /// </summary>
        All = 63
    }

    public enum CurveOffsetCornerStyle
    {
        Sharp = 1
    }

    public enum PointContainment
    {
        Unset = 0,
        Inside = 1,
        Outside = 2,
        Coincident = 3
    }

    public enum PlaneFitResult
    {
        Success = 0,
        Inconclusive = 1,
        Failure = -1
    }

    public enum CurveKnotStyle
    {
        Uniform = 0,
        Chord = 1
    }

    public enum Continuity
    {
        G1_continuous = 4,
        G1_locus_continuous = 9
    }
}
