// Stand-in for the IL2CPP bridge (Il2CppInterop, Il2CppSystem): written from the callers, not the library.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>The runtime's namespace; the callers import it and use nothing from it.</summary>
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed object standing for a native one, known by its Pointer.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0xFFF;
        internal static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new();

        public IntPtr Pointer { get; private set; }

        /// <summary>A new native object: registers this behind a fresh pointer.</summary>
        public Il2CppObjectBase() => Register(NewPointer());

        /// <summary>A wrapper: only remembers the pointer.</summary>
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        internal static IntPtr NewPointer() => (IntPtr)System.Threading.Interlocked.Increment(ref _next);

        internal void Register(IntPtr p) { Pointer = p; lock (Live) Live[p] = new WeakReference<Il2CppObjectBase>(this); }

        internal static Il2CppObjectBase Find(IntPtr p)
        {
            lock (Live) return Live.TryGetValue(p, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        /// <summary>This object as a T, or null when the native object is no T.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            var target = Find(Pointer);
            if (target is T u) return u;
            for (var k = (target ?? this).GetType(); k != null; k = k.BaseType)
                if (Injection.ClassInjector.Interfaces.TryGetValue(k, out var list) && list.Contains(typeof(T)))
                    return (T)Activator.CreateInstance(typeof(T), Pointer);
            return null;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array: length, indexer, enumeration and conversion to a managed array.</summary>
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    /// <summary>A native array of values; the constructor copies the managed array.</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] arr) : base((T[])arr.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    /// <summary>A native array of object references; the constructor copies the managed array.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] arr) : base((T[])arr.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed classes as native ones, with the interfaces they implement.</summary>
    public static class ClassInjector
    {
        internal static readonly Dictionary<Type, List<Type>> Interfaces = new();

        public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) where T : class
            => Interfaces[typeof(T)] = new List<Type>(options?.Interfaces ?? (IEnumerable<Type>)Array.Empty<Type>());

        /// <summary>A fresh native object for a managed subclass under construction.</summary>
        public static IntPtr DerivedConstructorPointer<T>() => Il2CppObjectBase.NewPointer();

        /// <summary>Ties the managed object to the native one made for it.</summary>
        public static void DerivedConstructorBody(Il2CppObjectBase objectBase) => objectBase.Register(objectBase.Pointer);
    }

    public class RegisterTypeOptions
    {
        public Il2CppInterfaceCollection Interfaces { get; set; }
    }

    public class Il2CppInterfaceCollection : List<Type>
    {
        public Il2CppInterfaceCollection(IEnumerable<Type> types) : base(types) { }
    }
}

namespace Il2CppSystem
{
    /// <summary>The native base object.</summary>
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>The runtime class of the native object.</summary>
        public Type GetIl2CppType() => new((Find(Pointer) ?? this).GetType());
    }

    public class Type
    {
        private readonly System.Type _t;
        internal Type(System.Type t) => _t = t;
        public string Name => _t.Name;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The native list: Count, indexer, Add, Contains (and the rest of a managed list).</summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}

namespace StandIn
{
    /// <summary>Driver access to the bridge.</summary>
    public static class Bridge
    {
        /// <summary>The object registered behind a pointer, or null.</summary>
        public static object Target(IntPtr p) => Il2CppObjectBase.Find(p);
    }
}
