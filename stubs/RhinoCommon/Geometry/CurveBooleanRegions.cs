// Stand-in for Rhino's Rhino.Geometry.CurveBooleanRegions: the regions of a planar curve boolean.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// Not disposable in this stub, unlike Rhino's, which is.
    /// </summary>
    public class CurveBooleanRegions
    {
        private readonly List<Curve[]> regions;

        internal CurveBooleanRegions(List<Curve[]> regions)
        {
            this.regions = regions;
        }

        public int RegionCount => regions.Count;

        // The region's outer boundary first, then its holes.
        public Curve[] RegionCurves(int regionIndex) => regions[regionIndex];
    }
}
