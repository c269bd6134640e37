// Stand-ins for Rhino's TextEntity, TextDot and Point. A text's outline curves come from System.Drawing's
// GraphicsPath.AddString (sans serif, TextHeight as the em size), flattened into closed polylines on its plane.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Only two of Rhino's TextJustification members are defined here; Rhino's enum also names the
    /// other horizontal and vertical alignments and their combinations.
    /// </summary>
    public enum TextJustification
    {
        None = 0,
        MiddleCenter = 131074
    }

    public class TextEntity : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = string.Empty;

        // No formatting is kept: the same text as PlainText.
        public string RichText
        {
            get => PlainText;
            set => PlainText = value;
        }
        public double TextHeight { get; set; } = 1.0;
        public TextJustification Justification { get; set; }

        public override bool IsValid => Plane.IsValid && !string.IsNullOrEmpty(PlainText) && TextHeight > 0;

        // Closed outlines; the text's box starts at the plane's origin, or is centred on it for MiddleCenter.
        public Curve[] Explode()
        {
            var outlines = new List<List<Point3d>>();
            using (var path = new GraphicsPath())
            {
                path.AddString(PlainText, FontFamily.GenericSansSerif, (int)FontStyle.Regular, (float)TextHeight, new PointF(0, 0), StringFormat.GenericTypographic);
                path.Flatten(new Matrix(), (float)(TextHeight / 200));
                if (path.PointCount == 0)
                    return new Curve[0];
                PointF[] pts = path.PathPoints;
                byte[] types = path.PathTypes;
                for (int i = 0; i < pts.Length; i++)
                {
                    if ((types[i] & (byte)PathPointType.PathTypeMask) == (byte)PathPointType.Start)
                        outlines.Add(new List<Point3d>());
                    outlines[outlines.Count - 1].Add(new Point3d(pts[i].X, -pts[i].Y, 0));
                }
            }
            var box = new BoundingBox(outlines.SelectMany(o => o));
            Vector3d shift = Justification == TextJustification.MiddleCenter ? Point3d.Origin - box.Center : Point3d.Origin - box.Min;
            Geometry.Transform place = Geometry.Transform.PlaneToPlane(Plane.WorldXY, Plane) * Geometry.Transform.Translation(shift.X, shift.Y, 0);
            return outlines.Where(o => o.Count > 2).Select(o =>
            {
                var curve = new PolylineCurve(o.Append(o[0]));
                curve.Transform(place);
                return (Curve)curve;
            }).ToArray();
        }

        public override bool Transform(Transform xform)
        {
            Plane p = Plane;
            // Only the plane moves, and the Plane constructor makes its axes unit length, so a
            // scaling transform leaves TextHeight and the text's size unchanged here, whereas
            // Rhino scales the text height along with the entity.
            bool ok = p.Transform(xform);
            Plane = p;
            return ok;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Explode().SelectMany(c => c.SamplePoints));

        public override GeometryBase Duplicate() => (TextEntity)MemberwiseClone();
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; set; }
        public Point3d Point { get; set; }

        public override bool IsValid => Point.IsValid;

        public override bool Transform(Transform xform)
        {
            Point = xform * Point;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Point });

        public override GeometryBase Duplicate() => new TextDot(Text, Point);

        public override string ToString() => "TextDot \"" + Text + "\" at " + Point;
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }

        public override bool IsValid => Location.IsValid;

        internal override bool Morph(SpaceMorph morph)
        {
            Location = morph.MorphPoint(Location);
            return true;
        }

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Location });

        public override GeometryBase Duplicate() => new Point(Location);
    }
}
