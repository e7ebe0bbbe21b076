// Stand-in for the IL2CPP copies of the base class library (Il2CppSystem); not its code. The
// collections are the managed ones under the IL2CPP names, so they really store and remove.
namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }

    /// <summary>An IL2CPP string made from a pointer that IL2CPP.ManagedStringToIl2Cpp returned.</summary>
    public sealed class String : Object
    {
        private readonly string value;

        public String(IntPtr pointer) => value = Il2CppInterop.Runtime.IL2CPP.Il2CppStringToManaged(pointer) ?? "";

        public override string ToString() => value;
    }

    public readonly struct Nullable<T> where T : struct
    {
        public Nullable(T value) { Value = value; HasValue = true; }

        public T Value { get; }

        public bool HasValue { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }

        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull
    {
    }
}
