// Stand-in for Rhino's object table and Rhino.DocObjects.RhinoObject: geometry kept in the document under an id.
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry)
        {
            Id = id;
            Geometry = geometry;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
    }

    public class ObjectTable
    {
        private readonly Dictionary<Guid, RhinoObject> objects = new Dictionary<Guid, RhinoObject>();

        public Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(Guid.NewGuid(), geometry.Duplicate());
            objects[obj.Id] = obj;
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => objects.TryGetValue(id, out RhinoObject obj) ? obj : null;
    }
}
