// Stand-in for Il2CppInterop and the IL2CPP runtime: every engine and game object is a managed
// wrapper with a unique native pointer, written for this project's callers. There is no native
// side; a "pointer" is a number handed out once per object, and wrappers made from a pointer
// (new T(ptr)) stand for the object that owns it.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> Owners = new();

        public IntPtr Pointer { get; private set; }
        private bool _collected;

        protected Il2CppObjectBase()
        {
            Pointer = Allocate();
            Owners[Pointer] = this;
        }

        /// <summary>A wrapper over an existing object's pointer, or a new object when the pointer is unknown.</summary>
        protected Il2CppObjectBase(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) pointer = Allocate();
            Pointer = pointer;
            Owners.TryAdd(pointer, this);
        }

        private static IntPtr Allocate() => new IntPtr(_next += 8);

        /// <summary>A fresh pointer for a cloned object.</summary>
        protected void Reallocate()
        {
            Pointer = Allocate();
            _collected = false;
            Owners[Pointer] = this;
        }

        /// <summary>True once the object behind the pointer was destroyed.</summary>
        public bool WasCollected => _collected || (Owners.TryGetValue(Pointer, out var o) && o != this && o._collected);

        protected void MarkCollected()
        {
            _collected = true;
            Owners.Remove(Pointer);
        }

        public T? TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            return Owners.TryGetValue(Pointer, out var owner) && owner is T o ? o : null;
        }

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) => _items = new T[size];
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the IL2CPP delegate type.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppSystem.Delegate, new()
            => new() { Inner = @delegate };
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => Registered.Contains(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The runtime's own class-pointer store for injected and wrapped types.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => new(typeof(T).TypeHandle.Value);
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        private readonly System.Type _type;
        public Type(System.Type type) => _type = type;
        public string Name => _type.Name;
    }

    /// <summary>An IL2CPP delegate: a wrapper around a managed (possibly combined) delegate.</summary>
    public abstract class Delegate
    {
        internal System.Delegate? Inner;
        protected void Call(params object?[] args) => Inner?.DynamicInvoke(args);

        protected static T? Combine<T>(T? a, T? b) where T : Delegate, new()
        {
            if (a?.Inner == null) return b;
            if (b?.Inner == null) return a;
            return new T { Inner = System.Delegate.Combine(a.Inner, b.Inner) };
        }

        protected static T? Remove<T>(T? a, T? b) where T : Delegate, new()
        {
            if (a?.Inner == null || b?.Inner == null) return a;
            var left = System.Delegate.Remove(a.Inner, b.Inner);
            return left == null ? null : new T { Inner = left };
        }
    }

    public sealed class Action : Delegate
    {
        public void Invoke() => Call();
        public static implicit operator Action(System.Action a) => new() { Inner = a };
        public static Action? operator +(Action? a, Action? b) => Combine(a, b);
        public static Action? operator -(Action? a, Action? b) => Remove(a, b);
    }

    public sealed class Action<T> : Delegate
    {
        public void Invoke(T arg) => Call(arg);
        public static implicit operator Action<T>(System.Action<T> a) => new() { Inner = a };
        public static Action<T>? operator +(Action<T>? a, Action<T>? b) => Combine(a, b);
        public static Action<T>? operator -(Action<T>? a, Action<T>? b) => Remove(a, b);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
