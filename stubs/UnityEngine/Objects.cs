// Stand-in for Unity's object model: objects live in one managed registry that the finders search,
// a destroyed object compares equal to null as in Unity, and a Transform keeps a real hierarchy
// with local and world positions, rotations and scales.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new();

        int _id = ++_nextId;
        internal bool Destroyed;
        internal bool KeepOnLoad;

        string _name = "";
        /// <summary>A component's name is its GameObject's, as in Unity.</summary>
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && Destroyed;
        public override int GetHashCode() => _id;

        static bool Dead(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Destroy acts at once here, like DestroyImmediate. Unity instead marks the object and
        /// destroys it at the end of the current frame, so within that frame the object still
        /// compares as alive there.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// The delay argument is ignored and the object is destroyed at once. Unity waits that many
        /// seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float delay) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.KeepOnLoad = true;
            else if (o != null) o.KeepOnLoad = true;
        }

        /// <summary>
        /// Copies keep the original's name here. Unity names an instantiated copy after the
        /// original with "(Clone)" appended.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent);
        /// <summary>Copies this object; a GameObject copies its components and children.</summary>
        internal virtual Object CloneObject(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        /// <summary>A copy made field by field gets its own id and joins the live objects.</summary>
        internal void Register()
        {
            _id = ++_nextId;
            Destroyed = false;
            Live.Add(this);
        }

        static bool Active(Object o) => o is not Component c || c.gameObject.activeInHierarchy;

        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(Active);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().FirstOrDefault(o => includeInactive || Active(o));
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(Active).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => includeInactive || Active(o)).ToArray();
        /// <summary>
        /// The sort mode is ignored, so results come in registry order. Unity sorts them by
        /// instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsOfType<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        bool _active = true;

        public SceneManagement.Scene scene => new() { Of = this };
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.Attach(this);
            Components.Add(t);
        }
        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. Unity also sends OnEnable or OnDisable to the object's
        /// enabled behaviours when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>A primitive: the engine's shared mesh for it, a renderer and a fitting collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var m) && m != null) return m;
            var size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            return Primitives[type] = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // A RectTransform takes the place of the plain Transform, keeping its place in the hierarchy.
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var old = transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.Attach(this);
                nt.TakePlaceOf(old);
                Components[0] = nt;
                old.OnDestroyed();
                return nt;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in r.Types)
                    if (GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
        /// <summary>An active object by name, or by a path of names from a root.</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var root in Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy))
                {
                    var t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroyed();
            foreach (var c in Components.ToArray()) c.OnDestroyed();
            transform.SetParent(null);
            base.OnDestroyed();
        }

        internal override Object CloneObject(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(parent, map);
            // As in Unity, the copies' references to objects inside the copied hierarchy point at their copies.
            foreach (var c in map.Values.OfType<Component>())
                for (var type = c.GetType(); type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
                    foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
            return copy;
        }

        GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            copy._active = _active;
            var t = transform.GetType() == typeof(Transform) ? copy.transform : (Transform)copy.AddComponent(transform.GetType());
            map[this] = copy; map[transform] = t;
            t.SetParent(parent, false);
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            foreach (var c in Components.Skip(1).Where(c => !c.Destroyed))
            {
                var cc = (Component)c.CloneComponent();
                cc.Attach(copy);
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.Children.ToArray()) child.gameObject.CloneTree(t, map);
            return copy;
        }
    }

    public class Component : Object
    {
        GameObject _go;
        internal void Attach(GameObject go) { _go = go; }
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public bool CompareTag(string t) => _go.CompareTag(t);

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();

        internal override Object CloneObject(Transform parent)
        {
            var go = (GameObject)_go.CloneObject(parent);
            return go.Components[_go.Components.IndexOf(this)];
        }

        /// <summary>A field-by-field copy for Instantiate; a component holding lists copies them itself.</summary>
        internal virtual Object CloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            copy.Register();
            return copy;
        }
    }

    /// <summary>Components that AddComponent adds first, when the object lacks them.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type type) { Types = new[] { type }; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag. Unity also sends OnEnable or OnDisable when the value
        /// changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        Transform _parent;
        internal readonly List<Transform> Children = new();
        Vector3 _pos;
        Quaternion _rot = Quaternion.identity;
        Vector3 _scale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _scale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
        }
        /// <summary>Takes another transform's parent, children and local values (AddComponent of a RectTransform).</summary>
        internal void TakePlaceOf(Transform old)
        {
            _parent = old._parent; _pos = old._pos; _rot = old._rot; _scale = old._scale;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
            old._parent = null;
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(i, 0, _parent.Children.Count), this);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        /// <summary>A child by name, or by a path of names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => _pos; set => _pos = value; }
        public Quaternion localRotation { get => _rot; set => _rot = value.normalized; }
        public Vector3 localScale { get => _scale; set => _scale = value; }
        public Vector3 localEulerAngles { get => _rot.eulerAngles; set => _rot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _pos : _parent.TransformPoint(_pos);
            set => _pos = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _rot : _parent.rotation * _rot;
            set => _rot = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _scale : Vector3.Scale(_parent.lossyScale, _scale);
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_pos, _rot, _scale) : _parent.localToWorldMatrix * Matrix4x4.TRS(_pos, _rot, _scale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = rotation * Vector3.Scale(lossyScale, p);
            return position + v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);

        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up)
        {
            var d = target - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, up);
        }
        public void Rotate(Vector3 axis, float angle) => localRotation = _rot * Quaternion.AngleAxis(angle, axis);
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            if (space == Space.Self) Rotate(axis, angle);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public IEnumerator<Transform> GetEnumerator() => Children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum Space { World, Self }

    /// <summary>The engine's clock. The host advances it a frame at a time.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
