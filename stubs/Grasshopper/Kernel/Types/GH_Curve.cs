// Stand-in for Grasshopper's geometry goo and GH_ObjectWrapper, which holds any other object.
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_Curve : GH_Goo<Curve>
    {
        public override bool IsValid => Value != null && Value.IsValid;

        public override string TypeName => "Curve";
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public override string TypeName => "Point";
    }

    public class GH_Line : GH_Goo<Line>
    {
        public override string TypeName => "Line";
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public override string TypeName => Value == null ? "Null" : Value.GetType().Name;

        public override bool CastFrom(object source)
        {
            Value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return Value != null;
        }
    }
}
