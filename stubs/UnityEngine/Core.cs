// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// Behaviour/MonoBehaviour and the frame tick. A real hierarchy, no renderer or physics engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#: each GameObject registers in World, and
    /// World.Tick sends Start and update messages to enabled behaviours by reflection. Instantiate
    /// copies a hierarchy with Serializer, which points references inside the copy at their copies.
    /// Several Unity features are reduced or inert here, as noted where they differ.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The type is discarded, so AddComponent never adds the required component, unlike Unity,
        /// which adds it automatically.
        /// </summary>
        public RequireComponent(Type type) { }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        internal bool m_destroyed;
        public virtual string name { get; set; } = "";

        public Object()
        {
            // Assets (materials, meshes, clips) are found by Resources.FindObjectsOfTypeAll.
            if (!(this is GameObject) && !(this is Component)) World.Assets.Add(this);
        }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once, so the object already compares equal to null on the next line, whereas
        /// Unity defers destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay is ignored and the object is destroyed at once; Unity waits that many seconds
        /// first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyInternal();
        }
        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void OnDestroyInternal() => m_destroyed = true;

        /// <summary>Copies a plain engine asset whole; a script's object (a ScriptableObject, a state
        /// behaviour) is a new instance with its serialized fields. GameObjects and components are cloned by hierarchy.</summary>
        internal Object CloneObject()
        {
            if (!Serializer.IsEngine(GetType())) return Serializer.Clone(this);
            return (Object)MemberwiseCloneFresh();
        }

        private object MemberwiseCloneFresh()
        {
            var copy = (Object)MemberwiseClone();
            copy.SetFreshId();
            if (!(copy is Component)) World.Assets.Add(copy);
            return copy;
        }

        private void SetFreshId() => typeof(Object).GetField(nameof(_id), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++s_nextId);

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateAt(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateAt(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)InstantiateAt(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateAt(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)InstantiateAt(original, parent, true, position, rotation);

        private static Object InstantiateAt(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (source == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneHierarchy(source, parent, worldPositionStays, position, rotation);
            clone.name = source.name + "(Clone)";
            clone.AwakeTree();
            if (original is Component component)
                return clone.GetComponents<Component>().ElementAt(Array.IndexOf(source.GetComponents<Component>(), component));
            return clone;
        }

        /// <summary>
        /// This also returns registered assets such as materials or meshes when T matches them,
        /// unlike Unity's FindObjectsOfType, which skips assets.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => World.Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    /// <summary>The stand-in's registry of every live object and its frame tick.</summary>
    public static class World
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();

        internal static IEnumerable<Object> Live =>
            GameObjects.ToArray().Where(g => g).SelectMany(g => new Object[] { g }.Concat(g.GetComponents<Component>()))
                .Concat(Assets.Where(a => a));

        /// <summary>One frame: FixedUpdate, then Update, then LateUpdate on every enabled, active component.</summary>
        public static void Tick(float deltaTime)
        {
            // Time.timeScale is not applied, and FixedUpdate runs exactly once per tick with
            // fixedDeltaTime equal to deltaTime. Unity scales deltaTime and runs FixedUpdate zero
            // or more times per frame on its own fixed step.
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.fixedTime = Time.time;
            Time.frameCount++;
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                // Start runs once, before the behaviour's first update, as Unity runs it.
                foreach (var behaviour in ActiveBehaviours())
                    if (behaviour && behaviour.isActiveAndEnabled && !behaviour.m_started) { behaviour.m_started = true; behaviour.Send("Start"); }
                foreach (var behaviour in ActiveBehaviours())
                    if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send(message);
                if (message == "FixedUpdate")
                    foreach (var body in GameObjects.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody>()))
                        body.Integrate(deltaTime);
            }
        }

        public static void Reset()
        {
            foreach (var g in GameObjects.ToArray()) Object.DestroyImmediate(g);
            GameObjects.Clear();
            Assets.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
        }

        private static List<Behaviour> ActiveBehaviours() =>
            GameObjects.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.GetComponents<Behaviour>())
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        internal bool m_awake;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            World.GameObjects.Add(this);
            _components.Add(new Transform { m_gameObject = this });
            foreach (Type type in components) AddComponent(type);
            m_awake = true;
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (!was && activeInHierarchy) AwakeTree();
            foreach (var b in GetComponentsInChildren<Behaviour>(true))
                if (b.m_awoken && b.enabled && b.gameObject.activeInHierarchy != was) b.Send(activeInHierarchy ? "OnEnable" : "OnDisable");
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            _components.Add(component);
            if (activeInHierarchy) component.RunAwake();
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponent<T>() => _components.Where(c => c).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.GetComponentsInParent<T>(includeInactive);

        /// <summary>
        /// Matches only an exact name, while Unity's GameObject.Find also accepts a '/'-separated
        /// path.
        /// </summary>
        public static GameObject Find(string name) => World.GameObjects.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        internal void RemoveComponent(Component component) => _components.Remove(component);

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToArray()) if (c) c.RunAwake();
            foreach (Transform child in transform.Children) child.gameObject.AwakeTree();
        }

        internal bool m_destroying;

        internal override void OnDestroyInternal()
        {
            if (m_destroying) return;
            m_destroying = true;
            Transform own = transform;
            foreach (Transform child in own.Children) DestroyImmediate(child.gameObject);
            foreach (var c in _components.ToArray().Reverse()) if (c) c.OnDestroyInternal();
            own.SetParentRaw(null);
            World.GameObjects.Remove(this);
            m_destroyed = true;
        }

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CopyTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Value is Component copy && !(copy is Transform)) Serializer.CopyFields(pair.Key, copy, typeof(Component), map);
            if (position.HasValue)
            {
                clone.transform.SetParent(parent, false);
                clone.transform.position = position.Value;
                clone.transform.rotation = rotation.Value;
            }
            else if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, _activeSelf = source._activeSelf, m_awake = false };
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            map[st] = ct;
            foreach (var component in source._components.Skip(1))
            {
                if (!component) continue;
                // A new instance (its field initializers run); Serializer.CopyFields fills it once the whole tree is mapped.
                var c = (Component)Activator.CreateInstance(component.GetType(), true);
                c.m_gameObject = copy;
                copy._components.Add(c);
                map[component] = c;
            }
            foreach (Transform child in st.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(ct);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal void RunAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Send("Awake");
            if (this is Behaviour b && b.enabled) { Send("OnEnable"); }
        }

        internal override void OnDestroyInternal()
        {
            if (m_destroyed) return;
            if (m_awoken)
            {
                if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) Send("OnDisable");
                Send("OnDestroy");
            }
            m_destroyed = true;
            m_gameObject?.RemoveComponent(this);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>
        /// Calls the method only on this component, unlike Unity, which sends the message to every
        /// MonoBehaviour on the GameObject.
        /// </summary>
        public void SendMessage(string message) => Send(message);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        [NonSerialized] internal bool m_started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (m_awoken && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Calls the method at once and ignores delay, whereas Unity calls it after delay seconds.
        /// </summary>
        public void Invoke(string method, float delay) => Send(method);
        public void CancelInvoke() { }
        public void CancelInvoke(string method) { }
        /// <summary>
        /// Never calls the method, and IsInvoking always returns false. Unity calls it after time
        /// seconds and then every repeatRate seconds.
        /// </summary>
        public void InvokeRepeating(string method, float time, float repeatRate) { }
        public bool IsInvoking(string method) => false;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Drives the iterator to completion within this call, so every yield is passed over
            // without waiting. Unity resumes a coroutine across frames, and StopCoroutine here has
            // nothing to stop.
            while (routine.MoveNext()) { }
            return new Coroutine();
        }
        public void StopCoroutine(Coroutine routine) { }
        public void StopAllCoroutines() { }
    }

    public sealed class Coroutine { }

    /// <summary>Unity's serialization rules, for a clone: a script's serialized fields (public or [SerializeField],
    /// not [NonSerialized], readonly or static) and an engine type's whole state but its [NonSerialized] runtime
    /// state. References into the copied hierarchy point at their copies, arrays and lists are new, and
    /// [Serializable] classes are copied field by field; other classes are not serialized.</summary>
    internal static class Serializer
    {
        internal static bool IsEngine(Type type) => type.Namespace != null && type.Namespace.StartsWith("UnityEngine");

        internal static Object Clone(Object source)
        {
            var copy = (Object)Activator.CreateInstance(source.GetType(), true);
            CopyFields(source, copy, typeof(Object), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.name = source.name;
            return copy;
        }

        internal static void CopyFields(object source, object target, Type upTo, Dictionary<object, object> map)
        {
            for (Type t = source.GetType(); t != null && t != upTo; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!IsEngine(t) && (f.IsInitOnly || !f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                    if (Copy(f.GetValue(source), map, out object value)) f.SetValue(target, value);
                }
        }

        private static bool Copy(object value, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string) return true;
            if (value is Object) { if (map.TryGetValue(value, out object mapped)) copy = mapped; return true; }
            if (value is Array array)
            {
                var fresh = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (Copy(array.GetValue(i), map, out object item)) fresh.SetValue(item, i);
                copy = fresh;
                return true;
            }
            Type type = value.GetType();
            if (type.IsValueType) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var fresh = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) fresh.Add(Copy(item, map, out object c) ? c : null);
                copy = fresh;
                return true;
            }
            if (!IsEngine(type) && (!type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly)) return false;
            copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, null, map);
            return true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal List<Transform> Children => _children.ToList();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        /// <summary>
        /// Only stored: nothing sets it when the transform moves, unlike Unity.
        /// </summary>
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(position + v);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { _localPosition = p; localRotation = r; }
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) =>
            rotation = space == Space.World ? Quaternion.AngleAxis(angle, axis) * rotation : rotation * Quaternion.AngleAxis(angle, axis);
        public void Rotate(float x, float y, float z) => rotation = rotation * Quaternion.Euler(x, y, z);
        public void Translate(Vector3 t) => position += rotation * t;
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == _parent) return;
            Vector3 p = position;
            Quaternion r = rotation;
            Vector3 s = lossyScale;
            SetParentRaw(newParent);
            if (worldPositionStays)
            {
                rotation = r;
                position = p;
                Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
                _localScale = new Vector3(ps.x != 0 ? s.x / ps.x : s.x, ps.y != 0 ? s.y / ps.y : s.y, ps.z != 0 ? s.z / ps.z : s.z);
            }
            gameObject.AwakeTree();
            foreach (var c in gameObject.GetComponents<Component>()) c.Send("OnTransformParentChanged");
        }

        internal void SetParentRaw(Transform newParent)
        {
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at._children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        public void DetachChildren() { foreach (var c in _children.ToList()) c.SetParent(null); }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var child in _children.ToList())
                foreach (var t in child.SelfAndDescendants(includeInactive)) yield return t;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// includeInactive is ignored, so components on inactive parents are always included; in
        /// Unity, false excludes them.
        /// </summary>
        public new T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = this; t != null; t = t._parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        internal override void OnDestroyInternal()
        {
            if (gameObject.m_destroying) base.OnDestroyInternal();
            else DestroyImmediate(gameObject);
        }
    }

    public enum Space { World, Self }

    public static class Time
    {
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; set; }
        public static float fixedTime { get; set; }
        /// <summary>
        /// Equal to the scaled values here, since timeScale is stored but never applied.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }

    public static class Debug
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        private static void Write(string level, object message)
        {
            lock (Messages) Messages.Add($"[{level}] {message}");
            Console.Error.WriteLine($"[{level}] {message}");
        }
        /// <summary>
        /// Draws nothing; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0f) { }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed of 1 makes every run repeat the same sequence until InitState is called,
        /// whereas Unity seeds its generator differently on each start.
        /// </summary>
        private static System.Random s_random = new System.Random(1);
        public static void InitState(int seed) => s_random = new System.Random(seed);
        public static float value => (float)s_random.NextDouble();
        /// <summary>
        /// value stays below 1, so max is never returned, whereas Unity's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.magnitude > 1f);
                return v;
            }
        }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
    }
}
