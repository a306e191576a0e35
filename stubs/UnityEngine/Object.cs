// Stand-in for Unity's core objects (Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines, ScriptableObject, Transform, RectTransform): plain, with Unity's hierarchy, cloning, lifecycle and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && c.gameObject != null) c.gameObject.name = value;
                else objectName = value;
            }
        }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Spawn(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Spawn(original, parent, true, position, rotation);

        public static void Destroy(Object obj)
        {
            if (obj) Host.pendingDestroy.Add(obj);
        }

        public static T FindObjectOfType<T>() => Find<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) => Find<T>(includeInactive).ToArray();

        static IEnumerable<T> Find<T>(bool includeInactive)
        {
            foreach (GameObject go in Host.gameObjects.ToArray())
            {
                if (go.destroyed || go.InAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray())
                {
                    if (c is T t) yield return t;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, isAsset, dying;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Host.gameObjects.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (GameObject g = this; ; g = g.transform.parentTransform.gameObject)
                {
                    if (!g.active || g.dying) return false;
                    if (g.transform.parentTransform == null) return !g.isAsset;
                }
            }
        }

        internal bool InAsset
        {
            get
            {
                Transform t = transform;
                while (t.parentTransform != null) t = t.parentTransform;
                return t.gameObject.isAsset;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Host.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) UseRectTransform();
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) Host.UpdateState(mb);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.messages = Host.Messages.For(mb.GetType());
                Host.behaviours.Add(mb);
            }
        }

        internal void UseRectTransform()
        {
            Transform old = transform;
            RectTransform rt = new RectTransform { gameObject = this, lp = old.lp, lr = old.lr, ls = old.ls, parentTransform = old.parentTransform };
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rt;
            foreach (Transform child in old.children)
            {
                child.parentTransform = rt;
                rt.children.Add(child);
            }
            components[0] = transform = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        internal List<GameObject> Tree(List<GameObject> list = null)
        {
            list ??= new List<GameObject>();
            list.Add(this);
            foreach (Transform child in transform.children) child.gameObject.Tree(list);
            return list;
        }
    }

    public class Component : Object
    {
        internal bool dying;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                if (t.gameObject.activeInHierarchy && t.gameObject.TryGetComponent(out T found)) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb) Host.UpdateState(mb);
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, running, started;
        internal Host.Messages messages;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            Host.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Host.coroutines)
            {
                if (ReferenceEquals(c.owner, this) && c.routine == routine) c.done = true;
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Host.coroutines)
            {
                if (ReferenceEquals(c.owner, this)) c.done = true;
            }
        }

        public static void print(object message) => Debug.Log(message);

        internal static void SendMessageToAll(GameObject go, string method, object arg)
        {
            foreach (Component c in go.components.ToArray())
            {
                MethodInfo m = c is MonoBehaviour mb && mb ? Host.Messages.Find(mb.GetType(), method) : null;
                if (m != null) Host.Call((MonoBehaviour)c, m, m.GetParameters().Length == 1 ? new[] { arg } : null);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        int frame;
        float until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (wait is Coroutine other) return other.done;
            return Time.frameCount > frame && (!(wait is WaitForSeconds) || Time.time >= until);
        }

        internal void Step()
        {
            while (!done)
            {
                bool more;
                try
                {
                    more = stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    done = stack.Count == 0;
                    continue;
                }
                object current = stack.Peek().Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is Coroutine c && c.done) continue;
                wait = current;
                frame = Time.frameCount;
                if (current is WaitForSeconds w) until = Time.time + w.seconds;
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and then OnEnable on a new ScriptableObject before returning it; this
        /// stub only runs the type's constructor, so neither message is sent.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal bool onScreen;

        // What places this transform in the world: its parent, or nothing for an overlay canvas, which the screen places.
        Transform Up => onScreen ? null : parentTransform;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => Up == null ? lp : Up.TransformPoint(lp);
            set => lp = Up == null ? value : Up.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => Up == null ? lr : Up.rotation * lr;
            set => lr = Normalize(Up == null ? value : Quaternion.Inverse(Up.rotation) * value);
        }

        public Vector3 lossyScale => Up == null ? ls : Vector3.Scale(Up.lossyScale, ls);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (Transform t = p; t != null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, this)) return;
            }
            if (ReferenceEquals(p, parentTransform)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Attach(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                ls = p == null ? scale : Divide(scale, p.lossyScale);
            }
            if (wasActive != gameObject.activeInHierarchy) Host.Refresh(gameObject);
        }

        internal void Attach(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 v = lp + lr * Vector3.Scale(ls, point);
            return Up == null ? v : Up.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (Up != null) point = Up.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(lr) * (point - lp), ls);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = lr * Quaternion.Euler(xAngle, yAngle, zAngle);

        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => (Vector2)lp - AnchorPoint();
            set
            {
                Vector2 p = value + AnchorPoint();
                lp = new Vector3(p.x, p.y, lp.z);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = parentTransform is RectTransform p ? p.rect.size * (anchorMax - anchorMin) + sizeDelta : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorPoint()
        {
            if (!(parentTransform is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            Vector2 a = anchorMin + (anchorMax - anchorMin) * pivot;
            return new Vector2(r.x + r.width * a.x, r.y + r.height * a.y);
        }
    }

    static class Cloner
    {
        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject), typeof(object) };
        static readonly Dictionary<Type, List<(FieldInfo field, bool engine)>> fieldCache = new Dictionary<Type, List<(FieldInfo, bool)>>();
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static T Spawn<T>(T original, Transform parent, bool setPose, Vector3 position, Quaternion rotation) where T : Object
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is Material material) return (T)(Object)new Material(material);
            if (!(original is GameObject) && !(original is Component))
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject go = CloneTree(source, map, pairs);
            foreach ((Component from, Component to) in pairs)
            {
                CopyFields(from, to, map);
                if (from is Behaviour b) ((Behaviour)to).isEnabled = b.isEnabled;
            }
            go.name = source.name + "(Clone)";
            if (parent == null && !setPose)
            {
                setPose = true;
                position = source.transform.position;
                rotation = source.transform.rotation;
            }
            go.transform.Attach(parent);
            if (setPose)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            Host.Refresh(go);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject go = new GameObject(source.name) { active = source.active, layer = source.layer };
            if (source.transform is RectTransform) go.UseRectTransform();
            Transform st = source.transform, t = go.transform;
            t.lp = st.lp;
            t.lr = st.lr;
            t.ls = st.ls;
            t.onScreen = st.onScreen;
            map[source] = go;
            map[st] = t;
            pairs.Add((st, t));
            foreach (Component c in source.components.Skip(1))
            {
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.children)
            {
                CloneTree(child.gameObject, map, pairs).transform.Attach(t);
            }
            return go;
        }

        static List<(FieldInfo field, bool engine)> Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var list)) return list;
            list = new List<(FieldInfo, bool)>();
            for (Type t = type; t != null && !engineBases.Contains(t); t = t.BaseType)
            {
                bool inEngine = t.Assembly == engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (inEngine || ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))) list.Add((f, inEngine));
                }
            }
            return fieldCache[type] = list;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            return t.Assembly == engine || (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"));
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach ((FieldInfo f, bool _) in Fields(from.GetType()))
            {
                f.SetValue(to, Copy(f.GetValue(from), map));
            }
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = value.GetType();
            if (value is Delegate d) return d.Target is Object target && map.TryGetValue(target, out object clone) ? Delegate.CreateDelegate(t, clone, d.Method) : d;
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return map[value] = copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(Copy(item, map));
                return copy;
            }
            if (t.Assembly != engine && !(t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))) return value;
            if (t.IsValueType && t.Assembly == engine) return value;
            object plain = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
                ? RuntimeHelpers.GetUninitializedObject(t) : Activator.CreateInstance(t, true);
            if (!t.IsValueType) map[value] = plain;
            CopyFields(value, plain, map);
            return plain;
        }
    }
}
