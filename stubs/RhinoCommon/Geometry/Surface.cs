// Stand-ins for Rhino's Rhino.Geometry.Surface and Extrusion. A surface here is a grid of points, bilinear
// between them: a plane is one cell; lofts, cones and cylinders are the grids of their curves' fine polylines.
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        // Columns along u, rows along v.
        internal Point3d[,] Grid;

        internal Surface(Point3d[,] grid)
        {
            Grid = grid;
        }

        public bool IsValid => CountU > 1 && CountV > 1 && Grid.Cast<Point3d>().All(p => p.IsValid);

        internal int CountU => Grid.GetLength(0);
        internal int CountV => Grid.GetLength(1);

        public Brep ToBrep() => new Brep(new BrepFace((Point3d[,])Grid.Clone()));

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < CountU; i++)
                for (int j = 0; j < CountV; j++)
                    Grid[i, j] = xform * Grid[i, j];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Grid.Cast<Point3d>());
    }

    // Nothing makes an extrusion yet; the type is there for the files that test for it.
    public abstract class Extrusion : Surface
    {
        internal Extrusion(Point3d[,] grid) : base(grid)
        {
        }
    }
}
