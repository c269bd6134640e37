// Stand-in for Grasshopper's GH_Component.GH_InputParamManager and GH_OutputParamManager.
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        public abstract class GH_ParamManager
        {
            private readonly System.Collections.Generic.List<IGH_Param> list;

            internal GH_ParamManager(System.Collections.Generic.List<IGH_Param> list)
            {
                this.list = list;
            }

            public IGH_Param this[int index] => list[index];

            public int ParamCount => list.Count;

            protected int Add<T>(GH_Param<T> param, string name, string nickname, string description, GH_ParamAccess access)
                where T : class, Types.IGH_Goo
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                list.Add(param);
                return list.Count - 1;
            }

            protected int Add<T>(GH_Param<T> param, string name, string nickname, string description, GH_ParamAccess access, object defaultValue)
                where T : class, Types.IGH_Goo
            {
                param.SetPersistentData(defaultValue);
                return Add(param, name, nickname, description, access);
            }
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner.Params.Input) { }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add(new Param_Number(), name, nickname, description, access, defaultValue);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add(new Param_Integer(), name, nickname, description, access, defaultValue);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) => Add(new Param_Boolean(), name, nickname, description, access, defaultValue);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string defaultValue) => Add(new Param_String(), name, nickname, description, access, defaultValue);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Vector3d defaultValue) => Add(new Param_Vector(), name, nickname, description, access, defaultValue);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Point3d defaultValue) => Add(new Param_Point(), name, nickname, description, access, defaultValue);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Rectangle(), name, nickname, description, access);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner.Params.Output) { }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Line(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Surface(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
        }
    }
}
