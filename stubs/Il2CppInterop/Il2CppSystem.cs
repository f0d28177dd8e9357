// Stand-in for the interop mscorlib (Il2CppSystem): the few types the mods name, backed by the
// managed collections.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
    }

    /// <summary>An interop delegate: it holds the managed delegate it was made from.</summary>
    public class Delegate : Object
    {
        internal System.Delegate Managed;
        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null || b == null) return a ?? b;
            var d = (Delegate)System.Activator.CreateInstance(a.GetType());
            d.Managed = System.Delegate.Combine(a.Managed, b.Managed);
            return d;
        }
    }

    public class Action<T> : Delegate
    {
    }

    public class Tuple<T1, T2> : Object
    {
        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public Tuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
    }

    public enum DateTimeKind { Unspecified, Utc, Local }

    /// <summary>A point in time as ticks and their kind, like System.DateTime.</summary>
    public struct DateTime
    {
        public DateTime(long ticks, DateTimeKind kind) { Ticks = ticks; Kind = kind; }
        public long Ticks { get; }
        public DateTimeKind Kind { get; }
    }

    /// <summary>A GUID, like System.Guid.</summary>
    public struct Guid
    {
        readonly System.Guid _g;
        public Guid(string g) { _g = System.Guid.Parse(g); }
        public override string ToString() => _g.ToString();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
    }
}
