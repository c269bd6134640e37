// Stand-in for Grasshopper's Grasshopper.Kernel.Data.GH_Path: the address of a branch, such as {0;1}.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(params int[] indices)
        {
            Indices = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone();
        }

        public GH_Path(GH_Path other) : this(other.Indices)
        {
        }

        public int[] Indices { get; }

        public GH_Path AppendElement(int index) => new GH_Path(Indices.Concat(new[] { index }).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Indices.Length, other.Indices.Length); i++)
                if (Indices[i] != other.Indices[i])
                    return Indices[i].CompareTo(other.Indices[i]);
            return Indices.Length.CompareTo(other.Indices.Length);
        }

        public override bool Equals(object obj) => obj is GH_Path other && CompareTo(other) == 0;

        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);

        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }
}
