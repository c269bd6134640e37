// Stand-in for Grasshopper's IGH_DataAccess: what SolveInstance reads and writes in one iteration.
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetData(string paramName, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataList(string paramName, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component owner;
        private readonly List<List<IGH_Goo>> branches;
        private readonly int item;
        private readonly GH_Path path;

        private readonly List<GH_Structure<IGH_Goo>> trees;

        internal GH_DataAccess(GH_Component owner, List<GH_Structure<IGH_Goo>> trees, List<List<IGH_Goo>> branches, int item, int iteration, GH_Path path)
        {
            this.owner = owner;
            this.trees = trees;
            this.branches = branches;
            this.item = item;
            this.path = path;
            Iteration = iteration;
        }

        public int Iteration { get; }

        public bool GetData<T>(int index, ref T destination)
        {
            List<IGH_Goo> branch = branches[index];
            return branch.Count > 0 && Cast(branch[System.Math.Min(item, branch.Count - 1)], ref destination);
        }

        public bool GetData<T>(string name, ref T destination) => GetData(owner.Params.Input.FindIndex(p => p.Name == name), ref destination);

        public bool SetData(string paramName, object data) => SetData(owner.Params.Output.FindIndex(p => p.Name == paramName), data);

        public bool SetDataList(string paramName, IEnumerable data) => SetDataList(owner.Params.Output.FindIndex(p => p.Name == paramName), data);

        // The input's whole structure; goo that is not a T is left out.
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            foreach (GH_Path path in trees[index].Paths)
                foreach (IGH_Goo goo in trees[index].get_Branch(path))
                    if (goo is T t)
                        tree.Append(t, path);
            return !trees[index].IsEmpty;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            List<IGH_Goo> branch = branches[index];
            foreach (IGH_Goo goo in branch)
            {
                T value = default;
                if (Cast(goo, ref value))
                    list.Add(value);
            }
            return branch.Count > 0;
        }

        public bool SetData(int paramIndex, object data)
        {
            IGH_Param param = owner.Params.Output[paramIndex];
            List<IGH_Goo> branch = param.VolatileData.EnsurePath(path);
            param.AddVolatileData(path, branch.Count, data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (data != null)
                foreach (object value in data)
                    SetData(paramIndex, value);
            return true;
        }

        // The tree's own paths, whatever the iteration.
        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            IGH_Param param = owner.Params.Output[paramIndex];
            foreach (GH_Path treePath in tree.Paths)
                foreach (object value in tree.get_Branch(treePath))
                    param.AddVolatileData(treePath, param.VolatileData.EnsurePath(treePath).Count, value);
            return true;
        }

        // The goo itself where T takes it (object, IGH_Goo), else the goo's own cast.
        private bool Cast<T>(IGH_Goo goo, ref T destination)
        {
            if (goo == null)
                return false;
            if (goo is T same)
            {
                destination = same;
                return true;
            }
            if (goo.CastTo(out T cast))
            {
                destination = cast;
                return true;
            }
            owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid cast: " + goo.TypeName + " » " + typeof(T).Name);
            return false;
        }
    }
}
