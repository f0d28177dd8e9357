// Stand-in for Il2CppInterop's object base, arrays and native runtime calls: managed objects play
// the part of the native ones, so a cast is a managed cast and a pointer is a number unique to each
// object (a struct array's is the address of its pinned items, behind a native array's header); the
// native class and field lookups find nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;
        static readonly ConditionalWeakTable<object, object> Ids = new();

        /// <summary>A stable number per object, standing in for the native address.</summary>
        public IntPtr Pointer => (IntPtr)(long)Ids.GetValue(this, _ => Interlocked.Increment(ref _next));

        public T TryCast<T>() where T : class => this as T;

        /// <summary>The object's runtime type; managed types stand for the native ones.</summary>
        public Type GetIl2CppType() => GetType();

        public T Cast<T>() where T : class =>
            this as T ?? throw new InvalidCastException(GetType().Name + " is not a " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        /// <summary>The array's address: as in a native array, the items stand after a header of four
        /// pointer-size fields, so a block copied to Pointer + 4 * IntPtr.Size lands in them. The items
        /// are pinned from the first ask until the array is collected.</summary>
        public new IntPtr Pointer => (_pin ??= new Pin(Items)).Handle.AddrOfPinnedObject() - 4 * IntPtr.Size;
        Pin _pin;
        sealed class Pin
        {
            public GCHandle Handle;
            public Pin(T[] items) { Handle = GCHandle.Alloc(items, GCHandleType.Pinned); }
            ~Pin() { Handle.Free(); }
        }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>No native classes here: every class pointer is zero.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => IntPtr.Zero;
    }

    /// <summary>The native runtime's field calls: no native class has fields here, so lookups find
    /// none (zero) and reads give zero.</summary>
    public static class IL2CPP
    {
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName) => IntPtr.Zero;
        public static unsafe void il2cpp_field_get_value(IntPtr obj, IntPtr field, void* value) { *(IntPtr*)value = IntPtr.Zero; }
        public static unsafe void il2cpp_field_set_value(IntPtr obj, IntPtr field, void* value) { }
    }
}
