// Stand-in for Grasshopper's Grasshopper.Kernel.Types.IGH_Goo and GH_Goo<T>: one item of data in a param.
namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }

        public virtual bool IsValid => Value != null;

        public virtual string TypeName => typeof(T).Name;

        // Takes a value of T, or a goo that holds one; a type adds the conversions it accepts.
        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo goo)
                source = goo.ScriptVariable();
            if (!(source is T value))
                return false;
            Value = value;
            return true;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            bool cast = Value is Q;
            target = cast ? (Q)(object)Value : default;
            return cast;
        }

        public virtual object ScriptVariable() => Value;

        public override string ToString() => Value == null ? "<null>" : Value.ToString();
    }
}
