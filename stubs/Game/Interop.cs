// Stand-in for the game's Il2Cpp interop layer (Il2CppInterop.Runtime, Il2CppSystem): plain, so the mod runs outside the game.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

// Every object stands for an Il2Cpp object: Pointer (a stable id), TryCast and GetIl2CppType work on any of them.
public static class Il2CppObjectExtensions
{
    private sealed class Box { public System.IntPtr Id; }
    private static readonly ConditionalWeakTable<object, Box> Ids = new();
    private static long _next = 0x10000;

    /// <summary>
    /// Ids come from a counter, not an address; in Il2CppInterop, Pointer is the native object's
    /// address.
    /// </summary>
    public static System.IntPtr PointerOf(object o) =>
        o == null ? System.IntPtr.Zero : Ids.GetValue(o, _ => new Box { Id = new System.IntPtr(Interlocked.Add(ref _next, 16)) }).Id;

    extension(object o)
    {
        public System.IntPtr Pointer => PointerOf(o);
    }

    public static T TryCast<T>(this object o) where T : class => o as T;
    public static Il2CppSystem.Type GetIl2CppType(this object o) => Il2CppSystem.Type.Of(o.GetType());
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) { Items = items ?? System.Array.Empty<T>(); }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        /// <summary>
        /// Hands out the wrapped array itself, so writes to the result change this array;
        /// Il2CppInterop's conversion copies into a new managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
}

namespace Il2CppSystem
{
    public delegate void Action<T>(T obj);

    public class Type
    {
        private static readonly ConditionalWeakTable<System.Type, Type> Known = new();
        public System.Type Managed { get; private init; }
        public string Name => Managed.Name;
        public static Type Of(System.Type t) => Known.GetValue(t, k => new Type { Managed = k });
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(int capacity) : base(capacity) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
