// Stand-in for Rhino's view table, RhinoView and RhinoViewport: one plain top view, 800 x 600 pixels on screen at
// (0, 0), one model unit a pixel, the pixel at its bottom left over the world origin.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoViewport
    {
        internal RhinoViewport(Size size)
        {
            this.size = size;
        }

        private readonly Size size;

        public bool IsPerspectiveProjection => false;

        public Point3d CameraLocation => new Point3d(size.Width / 2.0, size.Height / 2.0, 1000);

        // The line through the model under a pixel, from above to below.
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            double x = screenX, y = size.Height - screenY;
            worldLine = new Line(new Point3d(x, y, 1000), new Point3d(x, y, -1000));
            return true;
        }
    }

    public class RhinoView
    {
        internal RhinoView()
        {
            ScreenRectangle = new Rectangle(0, 0, 800, 600);
            ActiveViewport = new RhinoViewport(ScreenRectangle.Size);
        }

        public Rectangle ScreenRectangle { get; }
        public RhinoViewport ActiveViewport { get; }

        internal int Redraws;

        public void Redraw() => Redraws++;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        public Display.RhinoView ActiveView { get; } = new Display.RhinoView();

        public void Redraw() => ActiveView.Redraw();
    }
}
