// Stand-in for Unity's object model: Object with its null semantics, GameObject, Component,
// Behaviour, MonoBehaviour, Transform and ScriptableObject. The frame loop that drives the
// behaviours lives in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Quad = 5 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        private string nameField = "";
        public virtual string name { get => nameField; set => nameField = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Equals is plain reference identity here, so a destroyed object's Equals(null) is false,
        /// whereas Unity's Equals uses the same null-aware comparison as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// Empty body: the call does nothing in this stub, while Unity moves the root object into
        /// its DontDestroyOnLoad scene so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)ObjectCloner.CloneGameObject(go, parent, worldPositionStays);
                case Component component:
                    var copy = ObjectCloner.CloneGameObject(component.gameObject, parent, worldPositionStays);
                    return (T)(Object)copy.GetComponent(component.GetType());
                default:
                    return (T)ObjectCloner.CloneAsset(original);
            }
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var copy = ObjectCloner.CloneGameObject(go, null, false, position, rotation);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => Engine.AllObjects()
                .Where(go => inactive == FindObjectsInactive.Include || go.activeInHierarchy)
                .SelectMany(go => go.ComponentList.OfType<T>())
                .Where(c => c && (inactive == FindObjectsInactive.Include || c is not Behaviour b || b.enabled))
                .ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.CallMessage(instance, "Awake");
            Engine.CallMessage(instance, "OnEnable");
            return instance;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses,
            // logging an error that a Transform cannot be destroyed and leaving the object in
            // place.
            if (this is Transform) { owner?.DestroyNow(); return; }
            if (this is Behaviour b && b.awoken && b.enabled && owner != null && owner.activeInHierarchy)
                Engine.CallMessage(this, "OnDisable");
            if (this is Behaviour awake && awake.awoken) Engine.CallMessage(this, "OnDestroy");
            destroyed = true;
            owner?.ComponentList.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;
        [NonSerialized] internal bool awoken, started;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (!awoken || owner == null || !owner.activeInHierarchy) return;
                Engine.CallMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledField && owner != null && owner.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object waiting;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this };
            coroutine.stack.Push(routine);
            Engine.StartCoroutine(coroutine);
            return coroutine;
        }
        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.done = true;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> ComponentList = new();
        [NonSerialized] private bool activeSelfField = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { owner = this };
            ComponentList.Add(transform);
            Engine.Register(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            ComponentList.Add(component);
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null)
                AddComponent<ParticleSystemRenderer>();
            if (component is Behaviour behaviour && activeInHierarchy) Engine.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => ComponentList.OfType<T>().FirstOrDefault(c => c is not Object o || o);
        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => ComponentList.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.ComponentList.OfType<T>());
                foreach (Transform child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        /// <summary>
        /// Every ancestor is checked whether it is active or not, while Unity's
        /// GetComponentInParent without includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        internal void SetActiveRaw(bool value) => activeSelfField = value;
        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfField = value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive) Engine.Activate(this);
            else if (wasActive && !isActive) Engine.Deactivate(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The Mesh holds only its name and no geometry, unlike the built-in meshes Unity
            // assigns to primitives.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // Cylinder falls into this case and gets a BoxCollider, whereas Unity gives a
                // cylinder primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }


        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var component in ComponentList.ToArray())
            {
                if (component is Transform) continue;
                if (active && component is Behaviour b && b.awoken && b.enabled) Engine.CallMessage(b, "OnDisable");
            }
            foreach (var component in ComponentList.ToArray())
            {
                if (component is Transform) continue;
                if (component is Behaviour b && b.awoken) Engine.CallMessage(b, "OnDestroy");
                component.destroyed = true;
            }
            transform.destroyed = true;
            transform.SetParentRaw(null);
            destroyed = true;
            Engine.Unregister(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentField;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => parentField == null
            ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : parentField.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.localToWorldMatrix.MultiplyPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.worldToLocalMatrix.MultiplyPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = owner.activeInHierarchy;
            SetParentRaw(newParent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            bool isActive = owner.activeInHierarchy;
            if (!wasActive && isActive) Engine.Activate(owner);
            else if (wasActive && !isActive) Engine.Deactivate(owner);
        }
        internal void SetParentRaw(Transform newParent)
        {
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentField)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    /// <summary>
    /// Copies GameObject hierarchies the way Unity's Instantiate does: every component with its
    /// serialized fields (public or [SerializeField]; for stand-in types every field but
    /// [NonSerialized] ones), references inside the copied hierarchy pointing to the copies.
    /// </summary>
    internal static class ObjectCloner
    {
        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays,
            Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copies = new List<(Component from, Component to)>();
            GameObject Copy(GameObject source, Transform newParent)
            {
                var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
                go.SetActiveRaw(source.activeSelf);
                map[source] = go;
                map[source.transform] = go.transform;
                go.transform.SetParentRaw(newParent);
                go.transform.localPosition = source.transform.localPosition;
                go.transform.localRotation = source.transform.localRotation;
                go.transform.localScale = source.transform.localScale;
                foreach (var component in source.ComponentList)
                {
                    if (component is Transform || !component) continue;
                    var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                    clone.owner = go;
                    go.ComponentList.Add(clone);
                    map[component] = clone;
                    copies.Add((component, clone));
                }
                foreach (Transform child in source.transform.children.ToArray()) Copy(child.gameObject, go.transform);
                return go;
            }

            var root = Copy(original, null);
            root.name = original.name + "(Clone)";
            if (position.HasValue) root.transform.localPosition = position.Value;
            if (rotation.HasValue) root.transform.localRotation = rotation.Value;
            foreach (var (from, to) in copies) CopyFields(from, to, map);
            if (parent != null) root.transform.SetParentRaw(parent);
            if (parent != null && worldPositionStays)
            {
                root.transform.position = original.transform.position;
                root.transform.rotation = original.transform.rotation;
            }
            if (root.activeInHierarchy) Engine.Activate(root);
            return root;
        }

        internal static Object CloneAsset(Object original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static bool IsStandIn(Type type) => type.Assembly == typeof(Object).Assembly;

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly && !IsStandIn(t)) continue;
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (IsStandIn(t) || field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        yield return field;
                }
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var field in SerializedFields(from.GetType()))
                field.SetValue(to, CloneValue(field.GetValue(from), map));
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object unityObject: return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
                case string or Type: return value;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            // With one map entry per original, a plain class instance referenced from two fields
            // is cloned once and shared by both, whereas Unity's serializer, without
            // SerializeReference, gives each field its own copy.
            if (map.TryGetValue(value, out var seen)) return seen;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (var item in (IList)value) list.Add(CloneValue(item, map));
                return list;
            }
            if (type.IsValueType)
            {
                object boxed = value;
                if (IsStandIn(type)) return boxed;
                object result = Activator.CreateInstance(type);
                CopyFields(boxed, result, map);
                return result;
            }
            // Any class with a parameterless constructor outside a System namespace is deep-copied
            // here even without [Serializable], which Unity requires, and System types such as
            // Dictionary come back as the same instance, so clone and original share them, while
            // Unity does not serialize a Dictionary and leaves the clone's field as its
            // initializer set it.
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null
                || typeof(Delegate).IsAssignableFrom(type) || type.Namespace?.StartsWith("System") == true)
                return value;
            object instance = Activator.CreateInstance(type, true);
            map[value] = instance;
            CopyFields(value, instance, map);
            return instance;
        }
    }

}
