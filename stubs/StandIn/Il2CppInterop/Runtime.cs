// Stand-in for the Il2CppInterop runtime that IL2CPP mods compile against. It is not Il2CppInterop's
// code: every object gets a unique fake native pointer, casts are managed type checks, and IL2CPP
// strings live in a managed table keyed by their pointer.
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static readonly ConcurrentDictionary<IntPtr, string> strings = new();

        public static IntPtr ManagedStringToIl2Cpp(string value)
        {
            var pointer = InteropTypes.Il2CppObjectBase.NewPointer();
            strings[pointer] = value ?? "";
            return pointer;
        }

        public static string Il2CppStringToManaged(IntPtr pointer) =>
            strings.TryGetValue(pointer, out var value) ? value : null;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Every wrapper carries a unique Pointer; a copy made by Instantiate gets its own.</summary>
    public class Il2CppObjectBase
    {
        private static long next = 0x10000;

        public Il2CppObjectBase() => Pointer = NewPointer();

        public IntPtr Pointer { get; internal set; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref next, 16);

        /// <summary>A field-by-field copy with a pointer of its own.</summary>
        internal Il2CppObjectBase ShallowCopyPlain()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = NewPointer();
            return copy;
        }

        public T TryCast<T>() where T : class => this as T;

        /// <summary>A failed Cast throws, as the interop layer does.</summary>
        public T Cast<T>() where T : class =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} cannot be cast to {typeof(T).Name}.");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        internal readonly T[] items;

        protected Il2CppArrayBase(T[] items) => this.items = items;

        public int Length => items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}
