/*
 * Stand-in for the engine's object model: Object (with the engine's "destroyed equals null"
 * rule), GameObject with its components, Component, MonoBehaviour with coroutines, and the
 * Transform hierarchy (RectTransform for UI objects).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return o is Object other ? this == other : o is null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
        /// <summary>
        /// Returns the bare name, while the engine's Object.ToString adds the type in parentheses,
        /// as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() { return name; }

        // Takes effect at the end of the frame, as in the engine.
        public static void Destroy(Object obj)
        {
            if (obj is not null)
                PlayerLoop.DestroyAtEndOfFrame(obj);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        // Copies a game object with its components and children (the project copies prefabs).
        public static T Instantiate<T>(T original) where T : Object { return (T)(Object)((GameObject)(Object)original).Clone(null); }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return PlayerLoop.AllObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            PlayerLoop.Register(this);
            bool rect = componentTypes.Contains(typeof(RectTransform));
            AttachTransform(rect ? new RectTransform() : new Transform());
            foreach (var t in componentTypes)
                if (t != typeof(RectTransform) && t != typeof(Transform))
                    AddComponent(t);
        }

        void AttachTransform(Transform t)
        {
            t.gameObject = this;
            t.name = name;
            components.Insert(0, t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return activeSelf_; } }
        public bool activeInHierarchy { get { return !destroyed && activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Deactivating only clears the flag, so no OnDisable is sent, unlike the engine.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf_ == value)
                return;
            activeSelf_ = value;
            if (value)
                PlayerLoop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt)
                    return rt;
                var old = transform;
                var replacement = new RectTransform();
                replacement.CopyFrom(old);
                components.RemoveAt(0);
                AttachTransform(replacement);
                return replacement;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy && !PlayerLoop.Loading)
                PlayerLoop.Awake(mb);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            result.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform)
                Collect(child.gameObject, includeInactive, result);
        }

        // Active objects only, as in the engine.
        public static GameObject Find(string name)
        {
            // Matches the whole name only, while the engine also treats a name containing '/' as a
            // path through the hierarchy.
            return PlayerLoop.AllObjects().FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        internal GameObject Clone(Transform parent)
        {
            bool loading = PlayerLoop.Loading;
            PlayerLoop.Loading = true;
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.activeSelf_ = activeSelf_;
            copy.transform.CopyFrom(transform);
            copy.transform.SetParent(parent, false);
            var map = new Dictionary<object, object> { [this] = copy, [transform] = copy.transform };
            var pairs = new List<(Component, Component)>();
            foreach (var c in components.Skip(1))
            {
                var cc = (Component)c.CloneComponent();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in transform)
            {
                var childCopy = child.gameObject.Clone(copy.transform);
                map[child.gameObject] = childCopy;
                foreach (var pair in child.gameObject.AllComponentsInTree().Zip(childCopy.AllComponentsInTree()))
                    map[pair.First] = pair.Second;
            }
            // References inside the copied tree point at the copies, as the engine remaps them.
            foreach (var pair in pairs)
                pair.Item2.RemapReferences(map);
            PlayerLoop.Loading = loading;
            if (!loading && copy.activeInHierarchy && parent == null)
                PlayerLoop.AwakeTree(copy);
            return copy;
        }

        internal IEnumerable<object> AllComponentsInTree()
        {
            yield return this;
            foreach (var c in components)
                yield return c;
            foreach (Transform child in transform)
                foreach (var o in child.gameObject.AllComponentsInTree())
                    yield return o;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            destroyed = true;
            foreach (Transform child in transform.Children.ToArray())
                child.gameObject.DestroyNow();
            foreach (var c in components.Skip(1).ToArray())
                c.DestroyNow();
            transform.SetParent(null, false);
            transform.destroyed = true;
            PlayerLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal virtual object CloneComponent() { return MemberwiseClone(); }

        // After a clone, fields that pointed into the original tree are pointed at the copies.
        internal virtual void RemapReferences(Dictionary<object, object> map)
        {
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this);
                    if (v != null && !f.FieldType.IsValueType && map.TryGetValue(v, out var mapped))
                        f.SetValue(this, mapped);
                }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            // Only OnDestroy is sent in this stub, while the engine first sends OnDisable to an
            // enabled behaviour on an active object.
            if (this is MonoBehaviour mb)
                PlayerLoop.Send(mb, "OnDestroy");
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub, so switching it sends no OnEnable or OnDisable, unlike the
        /// engine's property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoop.StartCoroutine(this, routine); }

        internal override object CloneComponent()
        {
            var copy = (MonoBehaviour)base.CloneComponent();
            copy.awoken = copy.started = false;
            copy.destroyed = false;
            return copy;
        }
    }

    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitingFor;
        internal bool endOfFrame;
        internal bool done;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal virtual void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (other.gameObject == gameObject || gameObject == null)
            {
                parent_ = other.parent_;
                Children.AddRange(other.Children);
                if (parent_ != null)
                    parent_.Children[parent_.Children.IndexOf(other)] = this;
                foreach (var c in Children)
                    c.parent_ = this;
            }
        }

        public Transform parent
        {
            get { return parent_; }
            set { SetParent(value); }
        }

        public Transform root { get { return parent_ == null ? this : parent_.root; } }
        public int childCount { get { return Children.Count; } }
        public Transform GetChild(int index) { return Children[index]; }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }

        public void SetSiblingIndex(int index)
        {
            if (parent_ == null)
                return;
            parent_.Children.Remove(this);
            parent_.Children.Insert(Math.Clamp(index, 0, parent_.Children.Count), this);
        }


        /// <summary>
        /// Looks only at direct children by name, while the engine's Transform.Find also follows
        /// '/'-separated paths to deeper descendants.
        /// </summary>
        public Transform Find(string n) { return Children.FirstOrDefault(c => c.gameObject.name == n); }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Matrix4x4 world = localToWorldMatrix;
            parent_?.Children.Remove(this);
            parent_ = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                Matrix4x4 local = (newParent == null ? Matrix4x4.identity : newParent.worldToLocalMatrix) * world;
                localPosition = local.GetColumn(3);
                localRotation = local.rotation;
                localScale = local.lossyScale;
            }
            if (newParent != null && !PlayerLoop.Loading && gameObject.activeInHierarchy)
                PlayerLoop.AwakeTree(gameObject);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent_ == null ? local : parent_.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return localToWorldMatrix.GetColumn(3); }
            set { localPosition = parent_ == null ? value : parent_.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parent_ == null ? localRotation : parent_.rotation * localRotation; }
            set { localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value; }
        }

        public Vector3 lossyScale { get { return localToWorldMatrix.lossyScale; } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
                localRotation = localRotation * q;
            else
                rotation = q * rotation;
        }


        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        // Rotation only, as in the engine.
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        /// <summary>
        /// Destroying a Transform in this stub destroys its whole game object, while the engine
        /// refuses and logs an error instead.
        /// </summary>
        internal override void DestroyNow()
        {
            gameObject?.DestroyNow();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100, 100);

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform rt)
            {
                anchorMin = rt.anchorMin;
                anchorMax = rt.anchorMax;
                pivot = rt.pivot;
                anchoredPosition = rt.anchoredPosition;
                sizeDelta = rt.sizeDelta;
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y)); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        /// <summary>
        /// The text is dropped in this stub, while the engine's attribute keeps it in its tooltip
        /// field.
        /// </summary>
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
