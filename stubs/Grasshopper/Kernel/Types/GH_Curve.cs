// Stand-in for Grasshopper's geometry goo and GH_ObjectWrapper, which holds any other object.
using System;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    // Also takes a circle, arc, line, polyline or rectangle as that curve, as Grasshopper casts them.
    public class GH_Curve : GH_Goo<Curve>
    {
        public override bool IsValid => Value != null && Value.IsValid;

        public override string TypeName => "Curve";

        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo)
                source = goo.ScriptVariable();
            Value = source switch
            {
                Curve curve => curve,
                Circle circle => new ArcCurve(circle),
                Arc arc => new ArcCurve(arc),
                Line line => new LineCurve(line),
                Polyline polyline => new PolylineCurve(polyline),
                Rectangle3d rectangle => rectangle.ToNurbsCurve(),
                _ => null
            };
            return Value != null;
        }
    }

    /// <summary>
    /// This stub uses the base cast, so it takes only a Point3d or goo holding one. Grasshopper's
    /// point goo also converts text such as "1,2,3".
    /// </summary>
    public class GH_Point : GH_Goo<Point3d>
    {
        public override string TypeName => "Point";
    }

    /// <summary>
    /// This stub takes only a Line or goo holding one. Grasshopper also converts a straight curve
    /// to its line.
    /// </summary>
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

    /// <summary>
    /// This stub takes only a Vector3d or goo holding one. Grasshopper also casts a point to the
    /// vector from the origin.
    /// </summary>
    public class GH_Vector : GH_Goo<Vector3d>
    {
        public override string TypeName => "Vector";
    }

    // Also takes a box as its Brep.
    public class GH_Brep : GH_Goo<Brep>
    {
        public override string TypeName => "Brep";

        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo)
                source = goo.ScriptVariable();
            Value = source is Box box ? box.ToBrep() : source as Brep;
            return Value != null;
        }
    }

    /// <summary>
    /// This stub takes only a Mesh or goo holding one. Grasshopper also meshes a Brep given to a
    /// mesh input.
    /// </summary>
    public class GH_Mesh : GH_Goo<Mesh>
    {
        public override string TypeName => "Mesh";
    }

    // Also takes a closed curve of four straight sides at right angles, as Grasshopper casts one.
    public class GH_Rectangle : GH_Goo<Rectangle3d>
    {
        public override string TypeName => "Rectangle";

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source))
                return true;
            if (source is IGH_Goo goo)
                source = goo.ScriptVariable();
            if (!(source is Curve curve) || !curve.IsClosed || !curve.TryGetPolyline(out Polyline pl) || pl.Count != 5)
                return false;
            Vector3d x = pl[1] - pl[0], y = pl[3] - pl[0];
            if (Math.Abs(x * y) > 1e-9 * x.Length * y.Length || pl[2].DistanceTo(pl[1] + y) > 1e-9 * (x.Length + y.Length))
                return false;
            Value = new Rectangle3d(new Plane(pl[0], x, y), new Interval(0, x.Length), new Interval(0, y.Length));
            return true;
        }
    }

    public class GH_Circle : GH_Goo<Circle>
    {
        public override string TypeName => "Circle";
    }

    // Casts to its Brep.
    public class GH_Box : GH_Goo<Box>
    {
        public override string TypeName => "Box";

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Brep) || typeof(Q) == typeof(GeometryBase))
            {
                target = (Q)(object)Value.ToBrep();
                return true;
            }
            return base.CastTo(out target);
        }
    }

    public class GH_Surface : GH_Goo<Surface>
    {
        public override string TypeName => "Surface";
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public override string TypeName => "Plane";
    }
}
