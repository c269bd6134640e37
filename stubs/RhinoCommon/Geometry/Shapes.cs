// Stand-ins for Rhino's Box, Cone, Cylinder, Rectangle3d, Arc and Ellipse: plain shape data that turns
// into Breps and curves.
using System;
using Clipper2Lib;

namespace Rhino.Geometry
{
    internal static class Faces
    {
        // One planar cell from origin along u and v; its normal is u x v.
        public static BrepFace Quad(Point3d origin, Vector3d u, Vector3d v) =>
            new BrepFace(new[,] { { origin, origin + v }, { origin + u, origin + u + v } });

        // The closed planar curve as a trimmed planar face whose normal is the curve plane's, or the opposite.
        public static BrepFace Cap(Curve loop, bool flip)
        {
            loop.TryGetPlane(out Plane plane);
            if (flip)
                plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            return new BrepFace(plane, new PathsD { Planar.ToPath(loop, plane) });
        }

        // Columns along the bottom curve's fine polyline, rows from bottom to top.
        public static BrepFace Side(Point3d[] bottom, Func<Point3d, Point3d> top)
        {
            var grid = new Point3d[bottom.Length, 2];
            for (int i = 0; i < bottom.Length; i++)
            {
                grid[i, 0] = bottom[i];
                grid[i, 1] = top(bottom[i]);
            }
            return new BrepFace(grid);
        }
    }

    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane;
            X = xSize;
            Y = ySize;
            Z = zSize;
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }

        public bool IsValid => Plane.IsValid && X.Length > 0 && Y.Length > 0 && Z.Length > 0;

        public static Box Unset => new Box(Plane.Unset, new Interval(0, 0), new Interval(0, 0), new Interval(0, 0));

        // Six faces, normals outward.
        public Brep ToBrep()
        {
            Vector3d x = Plane.XAxis * X.Length, y = Plane.YAxis * Y.Length, z = Plane.ZAxis * Z.Length;
            Point3d o = Plane.Origin + Plane.XAxis * X.T0 + Plane.YAxis * Y.T0 + Plane.ZAxis * Z.T0;
            return new Brep(
                Faces.Quad(o, y, x), Faces.Quad(o + z, x, y),
                Faces.Quad(o, x, z), Faces.Quad(o + y, z, x),
                Faces.Quad(o, z, y), Faces.Quad(o + x, y, z));
        }
    }

    // The apex at the plane's origin, the base circle at height along its Z axis.
    public struct Cone
    {
        public Cone(Plane plane, double height, double radius)
        {
            Plane = plane;
            Height = height;
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }

        public Brep ToBrep(bool capBottom)
        {
            Plane basePlane = Plane;
            basePlane.Origin = Plane.Origin + Plane.ZAxis * Height;
            Curve rim = new Circle(basePlane, Radius).ToNurbsCurve();
            Point3d apex = Plane.Origin;
            var brep = new Brep(new BrepFace(Grid(apex, rim.SamplePoints)));
            if (capBottom)
                brep.FaceList.Add(Faces.Cap(rim, false));
            return brep;
        }

        private static Point3d[,] Grid(Point3d apex, Point3d[] rim)
        {
            var grid = new Point3d[rim.Length, 2];
            for (int i = 0; i < rim.Length; i++)
            {
                grid[i, 0] = apex;
                grid[i, 1] = rim[i];
            }
            return grid;
        }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height)
        {
            BaseCircle = baseCircle;
            Height = height;
        }

        public Circle BaseCircle { get; set; }
        public double Height { get; set; }

        public Brep ToBrep(bool capBottom, bool capTop)
        {
            Curve bottom = BaseCircle.ToNurbsCurve();
            Vector3d up = BaseCircle.Plane.ZAxis * Height;
            var brep = new Brep(Faces.Side(bottom.SamplePoints, p => p + up));
            if (capBottom)
                brep.FaceList.Add(Faces.Cap(bottom, true));
            if (capTop)
            {
                Curve top = bottom.DuplicateCurve();
                top.Transform(Transform.Translation(up));
                brep.FaceList.Add(Faces.Cap(top, false));
            }
            return brep;
        }
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            Plane = plane;
            X = width;
            Y = height;
        }

        // The corners are taken onto the plane.
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB) : this(plane, new Interval(0, 0), new Interval(0, 0))
        {
            plane.ClosestParameter(cornerA, out double ua, out double va);
            plane.ClosestParameter(cornerB, out double ub, out double vb);
            X = new Interval(ua, ub);
            Y = new Interval(va, vb);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public bool IsValid => Plane.IsValid && X.Length != 0 && Y.Length != 0;

        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, new Interval(0, 0), new Interval(0, 0));

        public Point3d Corner(int index) => Plane.PointAt(index == 0 || index == 3 ? X.T0 : X.T1, index < 2 ? Y.T0 : Y.T1);

        public NurbsCurve ToNurbsCurve() => new PolylineCurve(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) }).ToNurbsCurve();
    }

    public struct Arc
    {
        // Through the three points, from start by way of interior to end.
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) : this()
        {
            var plane = new Plane(startPoint, pointOnInterior - startPoint, endPoint - startPoint);
            if (!Planar.Circumcenter(plane, startPoint, pointOnInterior, endPoint, out Point3d center))
                return;
            plane = new Plane(center, startPoint - center, Vector3d.CrossProduct(plane.ZAxis, startPoint - center));
            double Angle(Point3d p)
            {
                plane.ClosestParameter(p, out double u, out double v);
                double a = Math.Atan2(v, u);
                return a < 0 ? a + 2 * Math.PI : a;
            }
            double interior = Angle(pointOnInterior), end = Angle(endPoint);
            if (interior > end)
            {
                plane = new Plane(center, plane.XAxis, -plane.YAxis);
                end = Angle(endPoint);
            }
            Plane = plane;
            Radius = center.DistanceTo(startPoint);
            AngleDomain = new Interval(0, end);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public bool IsValid => Plane.IsValid && Radius > 0 && AngleDomain.Length > 0;
    }

    public struct Ellipse
    {
        public Plane Plane { get; set; }
        public double Radius1 { get; set; }
        public double Radius2 { get; set; }
        public bool IsValid => Plane.IsValid && Radius1 > 0 && Radius2 > 0;

        // The unit circle's exact NURBS, stretched in the plane.
        public NurbsCurve ToNurbsCurve()
        {
            NurbsCurve c = new Circle(Plane.WorldXY, 1).ToNurbsCurve();
            Transform stretch = Transform.Identity;
            stretch.M00 = Radius1;
            stretch.M11 = Radius2;
            c.Transform(Transform.PlaneToPlane(Plane.WorldXY, Plane) * stretch);
            return c;
        }
    }
}
