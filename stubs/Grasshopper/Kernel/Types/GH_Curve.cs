// Stand-in for Grasshopper's geometry goo.
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }

        public override bool IsValid => Value != null && Value.IsValid;

        public override string TypeName => "Curve";

        public override IGH_Goo Duplicate() => new GH_Curve(Value);
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }

        public override string TypeName => "Point";

        public override IGH_Goo Duplicate() => new GH_Point(Value);
    }
}
