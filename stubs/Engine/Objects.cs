// Stand-in for UnityEngine's objects, GameObject/Transform hierarchy and components: written from the callers, not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    /// <summary>An engine object. Destroyed ones compare equal to null.</summary>
    public class Object : Il2CppSystem.Object
    {
        private string _name = "";
        internal bool Dead;
        private static readonly List<(Object o, float at)> Pending = new();

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string n) => _name = n;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null || x.Dead, yn = y is null || y.Dead;
            return xn || yn ? xn && yn : x.Pointer == y.Pointer;
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>Destroys at once: the object then equals null. A GameObject takes its components and
        /// children with it.</summary>
        public static void Destroy(Object obj)
        {
            // Unity delays the real destruction until after the current frame's update. Here the
            // object, and for a GameObject its whole hierarchy, is gone as soon as this call
            // returns.
            if (obj is null || obj.Dead) return;
            obj.Kill();
        }

        /// <summary>Destroys after t seconds of game time (at the end of the frame they run out).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0) Destroy(obj);
            else Pending.Add((obj, Time.time + t));
        }

        internal static void RunPending()
        {
            var due = Pending.Where(p => p.at <= Time.time).ToList();
            Pending.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) Destroy(p.o);
        }

        internal virtual void Kill() => Dead = true;

        /// <summary>Marks a root GameObject to survive StandIn.Scene.Unload.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Only a GameObject is handled here, and the call always marks its root, whichever
            // object in the hierarchy was passed. Unity also accepts a component, acting on its
            // GameObject, and honours the call only for a root object.
            if (target is GameObject g) g.transform.root.gameObject.Persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, parent == null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Copy(original, parent, worldPositionStays, parent == null);

        /// <summary>A GameObject is copied with its whole hierarchy and its components (memberwise, no
        /// constructor runs); references to objects inside the copied hierarchy are pointed at their
        /// copies. Any other object is copied memberwise.</summary>
        private static Object Copy(Object original, Transform parent, bool stays, bool atRoot)
        {
            if (original is GameObject go)
            {
                var map = new Dictionary<Object, Object>();
                var root = CloneTree(go, map);
                root.name = go.name + "(Clone)";
                var t = root.transform;
                if (atRoot) { t.localPosition = go.transform.position; t.localRotation = go.transform.rotation; }
                else if (stays) { t.SetParent(parent, false); t.position = go.transform.position; t.rotation = go.transform.rotation; }
                else t.SetParent(parent, false);
                foreach (var c in map.Values.OfType<Component>().Where(c => c is not Transform))
                    for (var k = c.GetType(); k != typeof(Object); k = k.BaseType)
                        foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            object v = f.GetValue(c), r = Remap(v, map);
                            if (!ReferenceEquals(v, r)) f.SetValue(c, r);
                        }
                return root;
            }
            var copy = original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            g.ActiveSelf = src.activeSelf;
            map[src] = g;
            map[src.transform] = g.transform;
            var st = src.transform;
            g.transform.SetLocal(st.localPosition, st.localRotation, st.localScale);
            foreach (var c in src.Components.Where(c => c is not Transform))
            {
                // The clone is a plain field copy and no callbacks run. Unity would call Awake and
                // OnEnable on the copied scripts of an active object.
                var k = (Component)c.Clone();
                k.Owner = g;
                g.Components.Add(k);
                map[c] = k;
            }
            for (int i = 0; i < st.childCount; i++) CloneTree(st.GetChild(i).gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : v;
            var t = v?.GetType();
            if (v is Array a && typeof(Object).IsAssignableFrom(t.GetElementType()))
            {
                var b = (Array)a.Clone();
                for (int i = 0; i < b.Length; i++) b.SetValue(Remap(b.GetValue(i), map), i);
                return b;
            }
            if (v is IList l && t.IsGenericType && typeof(Object).IsAssignableFrom(t.GetGenericArguments()[0]) && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var x in l) n.Add(Remap(x, map));
                return n;
            }
            return v;
        }

        /// <summary>A memberwise copy with its own pointer.</summary>
        internal virtual Object Clone()
        {
            var c = (Object)MemberwiseClone();
            c.Register(NewPointer());
            c.Dead = false;
            return c;
        }

        /// <summary>Components of T on active objects that are not destroyed.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        internal bool ActiveSelf = true, Persistent;
        private readonly Transform _t;

        public GameObject(string name)
        {
            this.name = name;
            _t = new Transform { Owner = this };
            Components.Add(_t);
            All.Add(this);
        }

        public Transform transform => _t;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => ActiveSelf;
        public bool activeInHierarchy => ActiveSelf && !Dead && (_t.parent is null || _t.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => ActiveSelf = value;

        public T AddComponent<T>() where T : Component
        {
            // The component is created without calling Awake or OnEnable, which Unity would call
            // for a script added to an active object.
            var c = Activator.CreateInstance<T>();
            c.Owner = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object and its descendants, depth first, parents before children.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.Components.OfType<T>());
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
            }
            Walk(_t);
            return list.ToArray();
        }

        /// <summary>This object first, then up the parents.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive objects on the way up are searched too. Unity's GetComponentInParent
            // without an includeInactive argument skips components on inactive objects.
            for (var t = _t; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }

        /// <summary>An active object of that name, or null.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>A primitive with a MeshFilter (a box mesh of the primitive's size), a MeshRenderer
        /// and a BoxCollider around it. Cylinder and Capsule are 2 tall and 1 wide; the Quad is flat.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Every primitive here is an eight-vertex box with a BoxCollider. Unity builds the
            // real shape and gives the Sphere a SphereCollider, the Capsule and Cylinder a
            // CapsuleCollider, and the Plane and Quad a MeshCollider. Unity's Plane is also 10
            // units across, not 1.
            Vector3 size = type switch
            {
                PrimitiveType.Cylinder or PrimitiveType.Capsule => new Vector3(1, 2, 1),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                _ => Vector3.one
            };
            var mesh = new Mesh { name = type.ToString() };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Bounds(Vector3.zero, size).Corner(i);
            mesh.vertices = v;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        internal override void Kill()
        {
            base.Kill();
            foreach (var c in Components) c.Dead = true;
            for (int i = _t.childCount - 1; i >= 0; i--) _t.GetChild(i).gameObject.Kill();
            _t.SetParent(null, false);
            All.RemoveAll(g => ReferenceEquals(g, this));
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        internal override string GetName() => Owner?.name ?? base.GetName();
        internal override void SetName(string n) { if (Owner is null) base.SetName(n); else Owner.name = n; }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        /// <summary>Removes just this component (a Transform stays).</summary>
        internal override void Kill()
        {
            // A Transform is silently kept. Unity refuses to destroy a Transform and logs an
            // error.
            if (this is Transform) return;
            base.Kill();
            Owner?.Components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Position, rotation and scale, local to the parent.</summary>
    public class Transform : Component
    {
        private Vector3 _p, _s = Vector3.one;
        private Quaternion _r = Quaternion.identity;
        private Transform _parent;
        private readonly List<Transform> _children = new();

        internal void SetLocal(Vector3 p, Quaternion r, Vector3 s) { _p = p; _r = r; _s = s; }

        public Vector3 localPosition { get => _p; set => _p = value; }
        public Quaternion localRotation { get => _r; set => _r = value; }
        public Vector3 localScale { get => _s; set => _s = value; }

        public Vector3 position
        {
            get => _parent is null ? _p : _parent.TransformPoint(_p);
            set => _p = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _r : _parent.rotation * _r;
            set => _r = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? _s : Vector3.Scale(_parent.lossyScale, _s);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Transform parent => _parent;
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        /// <summary>worldPositionStays false keeps the local values under the new parent.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.RemoveAll(c => ReferenceEquals(c, this));
            _parent = p is null || p.Dead ? null : p;
            _parent?._children.Add(this);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            if (_parent is not null) { var ps = _parent.lossyScale; _s = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
            else _s = ws;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        private static float Div(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>Local to world: scale, rotation and position, up through the parents.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var q = _p + _r * Vector3.Scale(_s, p);
            return _parent is null ? q : _parent.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(_r) * ((_parent is null ? p : _parent.InverseTransformPoint(p)) - _p);
            return new Vector3(Div(q.x, _s.x), Div(q.y, _s.y), Div(q.z, _s.z));
        }
        /// <summary>Rotation only.</summary>
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>A direct child by name, or a "child/grandchild" path; null when not found.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        /// <summary>True for p itself and its descendants.</summary>
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t._parent) if (t == p) return true;
            return false;
        }

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, Vector3.up);
        }
    }
}
