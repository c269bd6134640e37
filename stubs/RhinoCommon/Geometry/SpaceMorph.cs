// Stand-in for Rhino's Rhino.Geometry.SpaceMorph: moves the points that define a piece of geometry through
// MorphPoint. Without PreserveStructure, curves and grid faces are first taken as their fine polylines and
// grids, and trimmed planar faces as triangles, so that the result follows the morph between the old points.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class SpaceMorph
    {
        public double Tolerance { get; set; }
        public bool PreserveStructure { get; set; }

        public abstract Point3d MorphPoint(Point3d point);

        public bool Morph(GeometryBase geometry) => geometry != null && geometry.Morph(this);
    }

    public abstract partial class GeometryBase
    {
        // False where the stand-in cannot carry the geometry through a morph (an arc stays no arc).
        internal virtual bool Morph(SpaceMorph morph) => false;
    }
}
