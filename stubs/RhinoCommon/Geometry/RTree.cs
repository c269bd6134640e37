// Stand-in for Rhino's Rhino.Geometry.RTree: points kept with ids; a search calls back, in order, for each one in the box.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public class RTree
    {
        private readonly List<KeyValuePair<Point3d, int>> points = new List<KeyValuePair<Point3d, int>>();

        public bool Insert(Point3d point, int elementId)
        {
            points.Add(new KeyValuePair<Point3d, int>(point, elementId));
            return true;
        }

        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            bool found = false;
            foreach (var p in points)
            {
                if (!box.Contains(p.Key))
                    continue;
                found = true;
                callback(this, new RTreeEventArgs(p.Value));
            }
            return found;
        }
    }
}
