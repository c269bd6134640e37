// Stand-in for Grasshopper's IGH_Param and GH_Param<T>: a component's input or output and the data it holds.
using System;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }

        // What the host or the solution put here.
        GH_Structure<IGH_Goo> VolatileData { get; }

        // The default given at registration; the param's data while nothing is set.
        GH_Structure<IGH_Goo> PersistentData { get; }

        void AddVolatileData(GH_Path path, int index, object data);

        void ClearData();
    }

    public abstract class GH_Param<T> : IGH_Param where T : class, IGH_Goo
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public virtual string TypeName => ((T)Activator.CreateInstance(typeof(T))).TypeName;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_Structure<IGH_Goo> VolatileData { get; } = new GH_Structure<IGH_Goo>();
        public GH_Structure<IGH_Goo> PersistentData { get; } = new GH_Structure<IGH_Goo>();

        // Sets the item at index in the branch at path, wrapped in this param's goo.
        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var branch = VolatileData.EnsurePath(path);
            while (branch.Count <= index)
                branch.Add(null);
            branch[index] = Wrap(data);
        }

        public void SetPersistentData(object data)
        {
            PersistentData.Clear();
            PersistentData.Append(Wrap(data), new GH_Path(0));
        }

        public void ClearData() => VolatileData.Clear();

        protected virtual IGH_Goo Wrap(object data)
        {
            if (data == null || data is T)
                return (T)data;
            var goo = (T)Activator.CreateInstance(typeof(T));
            if (goo.CastFrom(data))
                return goo;
            // In this stub a value the goo cannot take throws, so the solution stops and SetData
            // never gets to return false. Grasshopper instead adds this conversion message to the
            // parameter as a runtime error rather than throwing.
            throw new InvalidCastException("Data conversion failed from " + data.GetType().Name + " to " + TypeName);
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    using Rhino.Geometry;

    public class Param_Number : GH_Param<GH_Number> { }
    public class Param_Integer : GH_Param<GH_Integer> { }
    public class Param_Boolean : GH_Param<GH_Boolean> { }
    public class Param_String : GH_Param<GH_String> { }
    public class Param_Curve : GH_Param<GH_Curve> { }
    public class Param_Point : GH_Param<GH_Point> { }
    public class Param_Line : GH_Param<GH_Line> { }
    public class Param_Vector : GH_Param<GH_Vector> { }
    public class Param_Brep : GH_Param<GH_Brep> { }
    public class Param_Mesh : GH_Param<GH_Mesh> { }
    public class Param_Rectangle : GH_Param<GH_Rectangle> { }
    public class Param_Surface : GH_Param<GH_Surface> { }
    public class Param_Plane : GH_Param<GH_Plane> { }

    /// <summary>
    /// This stub's geometry param derives from the generic one, so it also keeps text, numbers and
    /// any other object, wrapped as Param_GenericObject wraps them. Grasshopper's Geometry param
    /// takes only geometric goo and reports a conversion error for other data.
    /// </summary>
    public class Param_Geometry : Param_GenericObject
    {
        public override string TypeName => "Geometry";
    }

    // Keeps goo as it comes; wraps geometry, text, numbers and booleans in their goo, anything else in GH_ObjectWrapper.
    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        public override string TypeName => "Generic Data";

        protected override IGH_Goo Wrap(object data)
        {
            IGH_Goo goo = data as IGH_Goo;
            if (goo == null && data != null)
            {
                goo = data is Curve ? new GH_Curve() : data is Brep ? new GH_Brep() : data is Mesh ? new GH_Mesh() : data is Surface ? new GH_Surface()
                    : data is Point3d ? new GH_Point() : data is Vector3d ? new GH_Vector() : data is Line ? new GH_Line() : data is Box ? new GH_Box()
                    : data is string ? new GH_String() : data is double ? new GH_Number() : data is int ? new GH_Integer()
                    : data is bool ? new GH_Boolean() : (IGH_Goo)new GH_ObjectWrapper();
                goo.CastFrom(data);
            }
            return goo;
        }
    }
}
