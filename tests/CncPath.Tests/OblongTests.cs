using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using CncPath.Example;
using Xunit;

namespace CncPath.Tests
{
    public class OblongTests
    {
        [Fact]
        public void DarkShapesGiveClosedBarsWithYUp()
        {
            string path = Gh.TempFile(".png");
            using (var bmp = new Bitmap(200, 100))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 120, 10, 60, 20);
                g.FillEllipse(Brushes.Black, 20, 40, 50, 50);
                bmp.Save(path, ImageFormat.Png);
            }

            var oblong = Gh.Create("Oblong", out Host host);
            Host.Set(oblong, "ImgPath", path);
            Host.Set(oblong, "Level", 0.0);
            host.Solve(oblong);

            var bars = Gh.Polylines(oblong, "Curves");
            Assert.NotEmpty(bars);
            Assert.All(bars, b => Assert.True(b.IsClosed && b.Count == 5));
            // Image rows 10..29 are model Y 70..89 with Y up; the disc lies below Y 60.
            var rectBars = bars.Where(b => b[0].X > 115).ToList();
            Assert.NotEmpty(rectBars);
            Assert.All(rectBars, b => Assert.Equal((70.0, 89.0), (b.Min(p => p.Y), b.Max(p => p.Y))));
            Assert.All(bars.Except(rectBars), b => Assert.True(b.Max(p => p.Y) < 61 && b[0].X < 75));
        }

        [Fact]
        public void EmptyOrMissingPathGivesNoCurves()
        {
            foreach (string path in new[] { "", "/nonexistent/image.png" })
            {
                var oblong = Gh.Create("Oblong", out Host host);
                Host.Set(oblong, "ImgPath", path);
                host.Solve(oblong);
                Assert.Empty(Gh.Out(oblong, "Curves"));
                Assert.Empty(oblong.RuntimeMessages(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error));
            }
        }
    }
}
