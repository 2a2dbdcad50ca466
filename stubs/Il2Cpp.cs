// Stand-in for Il2CppInterop and Il2CppSystem: type handles, managed arrays in place of IL2CPP
// arrays, casts between wrapped objects and the IL2CPP delegate that wraps a managed one.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public class Object { }

    public sealed class Type : Object
    {
        public System.Type Managed { get; }
        public Type(System.Type managed) => Managed = managed;
    }

    public sealed class Action<T1, T2> : Object
    {
        readonly System.Action<T1, T2> handler;
        Action(System.Action<T1, T2> handler) => this.handler = handler;
        public void Invoke(T1 first, T2 second) => handler(first, second);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> handler) => handler == null ? null : new(handler);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) =>
            (System.Action<T1, T2>)Delegate.Combine(a?.handler, b?.handler);
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) =>
            (System.Action<T1, T2>)Delegate.Remove(a?.handler, b?.handler);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase : Il2CppSystem.Object
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        /// <summary>
        /// Keeps the caller's array itself, so later writes to it show through the wrapper, unlike
        /// Il2CppInterop, which copies the items into a new IL2CPP array.
        /// </summary>
        protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
        public T[] ToArray() => (T[])items.Clone();
    }
}
