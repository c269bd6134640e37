using System;
using System.Linq;
using Rhino.Geometry;
using Xunit;
using static CncPath.Tests.PatternTests;

namespace CncPath.Tests
{
    public class PatternTwoTests
    {
        private static object[] RectangleWithHole() => new object[] { Gh.Rectangle(0, 0, 100, 60), new ArcCurve(new Circle(new Point3d(50, 30, 0), 15)) };

        [Theory]
        [InlineData("Pattern3", "Mode")]
        [InlineData("Pattern9", "Mode")]
        [InlineData("Pattern10", "Mode")]
        [InlineData("Pattern11", "Mode")]
        [InlineData("Pattern12", "Mode")]
        [InlineData("Pattern13", "Mode")]
        [InlineData("Pattern14", "Mode")]
        [InlineData("Pattern16", null)]
        public void PatternFillsARegionWithAHoleAndFollowsItsInputs(string name, string option)
        {
            var curves = Pattern(name, RectangleWithHole());
            AssertFillsRegion(curves);
            Assert.NotEqual(curves.Count, Pattern(name, RectangleWithHole(), ("Density", 0.1)).Count);
            if (option == null)
                return;
            var changed = Pattern(name, RectangleWithHole(), (option, 0.9));
            Assert.NotEqual(Points(curves).Sum(p => p.X + p.Y), Points(changed).Sum(p => p.X + p.Y), 3);
        }

        [Fact]
        public void Pattern15AppendsTheBoundaryToItsLattice()
        {
            // A lattice edge ending twice the tolerance outside keeps its piece there: its middle is on the boundary.
            var curves = Pattern("Pattern15", RectangleWithHole());
            AssertFillsRegion(curves, margin: 0.003);
            Assert.Contains(curves, c => c.IsClosed && Math.Abs(c.GetLength() - 320) < 1e-6);
            Assert.Contains(curves, c => c.IsClosed && Math.Abs(Gh.Area(c) - Math.PI * 225) < 1);
            Assert.NotEqual(curves.Count, Pattern("Pattern15", RectangleWithHole(), ("Density", 0.1)).Count);
        }

        private static double ToBoundary(Point3d p) => Math.Min(Math.Abs(new Point3d(50, 30, 0).DistanceTo(p) - 15),
            Math.Min(Math.Min(Math.Abs(p.X), Math.Abs(100 - p.X)), Math.Min(Math.Abs(p.Y), Math.Abs(60 - p.Y))));

        [Fact]
        public void Pattern13KeepsTheInsidePiecesOfSplitContours()
        {
            // Contours cut at the boundary end on it; the piece across a closed contour's seam is kept too.
            var curves = Pattern("Pattern13", RectangleWithHole());
            var open = curves.Where(c => !c.IsClosed).ToList();
            Assert.NotEmpty(open);
            Assert.All(open, c => Assert.True(ToBoundary(c.PointAtStart) < 0.01 && ToBoundary(c.PointAtEnd) < 0.01, c.PointAtStart + " " + c.PointAtEnd));
        }

        [Fact]
        public void Pattern16ClipsItsRouteSegmentBySegmentAtTheHole()
        {
            var curves = Pattern("Pattern16", RectangleWithHole());
            Assert.Contains(curves, c => Math.Abs(new Point3d(50, 30, 0).DistanceTo(c.PointAtStart) - 15) < 0.01 || Math.Abs(new Point3d(50, 30, 0).DistanceTo(c.PointAtEnd) - 15) < 0.01);
        }
    }
}
